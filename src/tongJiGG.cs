/*
 * Records advertisement statistics. TjAd counts daily displays per ad ID in T_AdViewNum with a
 * locked insert-or-increment transaction. FanHuiUrl only reads an ad's AdTransferUrl from
 * T_Advertisement and writes no count.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Data.SqlClient;

namespace GARTETEC.Statistics.Biz
{
    public class tongjiGG
    {
        public tongjiGG()
        {

        }
        /// <summary>
        /// 统计广告展示
        /// </summary>
        /// <param name="iAdID">广告ID</param>
        public void TjAd(int iAdID)
        {
            using (SqlConnection conn = DBConnection.GetConnection())
            {
                conn.Open();
                using (SqlTransaction tran = conn.BeginTransaction())
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = conn;
                    cmd.Transaction = tran;
                    // The ad ID goes into the SQL text as a quoted value, so ad 42 is matched as
                    // AdID='42' together with today's short date string.
                    cmd.CommandText = "select AdDateTime from T_AdViewNum with (updlock, holdlock) where AdDateTime ='" + DateTime.Now.ToShortDateString() + "'and AdID='" + iAdID + "'";
                    // With no row for today the result is null, which converts to an empty string,
                    // so the first display of the day inserts AdNum 1 and each later display adds
                    // 1.
                    if (String.IsNullOrEmpty(Convert.ToString(cmd.ExecuteScalar())))
                    {
                        cmd.CommandText = string.Format("insert into T_AdViewNum (AdID,AdNum,AdDateTime) values('{0}','{1}','{2}')",
                            iAdID, 1, DateTime.Now.ToShortDateString());
                        cmd.ExecuteNonQuery();
                    }
                    else
                    {
                        cmd.CommandText = string.Format("update T_AdViewNum set AdNum=AdNum+1 where AdDateTime ='{0}' and AdID='{1}'", DateTime.Now.ToShortDateString(), iAdID);
                        cmd.ExecuteNonQuery();
                    }
                    // The commit releases the row lock taken by the select.
                    tran.Commit();
                }
            }
        }

        /// <summary>
        /// 统计广告点击数
        /// </summary>
        /// <param name="iAdID">广告ID</param>
        /// <returns>返回接口链接</returns>
        public string FanHuiUrl(int iAdID)
        {
            // Opens its own connection without a transaction, since it only reads a single value.
            using (SqlConnection conn = DBConnection.GetConnection())
            {
                conn.Open();
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = conn;
                    cmd.CommandText = string.Format("select AdTransferUrl from T_Advertisement where AdID ='{0}'",
                        iAdID);
                    // No advertisement with this ID and a NULL link both come back as an empty string.
                    return Convert.ToString(cmd.ExecuteScalar());
                }
            }
        }


    }
}
