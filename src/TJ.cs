/*
 * Counts page views per URL per day in T_PageVisitNum. One transaction first locks and looks up
 * today's row for the request URL. It then inserts that row with a count of 1 if it is absent, or
 * adds 1 to it otherwise, and commits.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Data.SqlClient;

namespace GARTETEC.Statistics.Biz
{
    public class TJ
    {
        public TJ()
        {

        }
        /// <summary>
        /// 页面统计
        /// </summary>
        public void TJUrl(HttpContext context)
        {
            string url = context.Request.Url.ToString();
            using (SqlConnection conn = DBConnection.GetConnection())
            {
                conn.Open();
                using (SqlTransaction tran = conn.BeginTransaction())
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = conn;
                    cmd.Transaction = tran;
                    cmd.CommandText = "select PvDateTime from T_PageVisitNum with (updlock, holdlock) where PvDateTime='" + DateTime.Now.ToShortDateString() + "'and PvUrl=@PvUrl";
                    // The key is the full request URL, query string included, so each repeat visit
                    // to that exact URL on the same day adds to one row.
                    cmd.Parameters.AddWithValue("@PvUrl", url ?? string.Empty);
                    // The select locks the day's row, or the gap for it, until the commit, so a second
                    // request at the same moment waits and then finds the row.
                    if (String.IsNullOrEmpty(Convert.ToString(cmd.ExecuteScalar())))
                    {
                        // The same command object is reused here, so @PvUrl stays bound for the
                        // insert and the update without being added again.
                        cmd.CommandText = string.Format("insert into T_PageVisitNum (PvUrl,PvNum,PvDateTime) values(@PvUrl,'{0}','{1}')",
                            1, DateTime.Now.ToShortDateString());
                        cmd.ExecuteNonQuery();
                    }
                    else
                    {
                        cmd.CommandText = string.Format("update T_PageVisitNum set PvNum=PvNum+1 where PvDateTime ='{0}' and PvUrl=@PvUrl", DateTime.Now.ToShortDateString());
                        cmd.ExecuteNonQuery();
                    }
                    // If any statement throws first, the using blocks dispose the transaction
                    // without committing it, which rolls it back and leaves the count unchanged.
                    tran.Commit();
                }
            }
        }
    }
}
