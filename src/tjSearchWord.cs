/*
 * Counts how often each search word is used per day in T_SearchWord, using one locked transaction
 * that inserts a new row or adds 1 to the existing one.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Data.SqlClient;

namespace GARTETEC.Statistics.Biz
{
    public class TjSearchWord
    {
        public TjSearchWord()
        {

        }
        /// <summary>
        /// 统计搜索词
        /// </summary>
        /// <param name="strWord">搜索词</param>
        public void TJSearchword(string strWord)
        {
            using (SqlConnection conn = DBConnection.GetConnection())
            {
                conn.Open();
                using (SqlTransaction tran = conn.BeginTransaction())
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = conn;
                    cmd.Transaction = tran;
                    // updlock with holdlock keeps today's row, or the range where it would go,
                    // locked until the commit, so two concurrent calls for the same word do not
                    // both insert.
                    cmd.CommandText = "select SwDateTime from T_SearchWord with (updlock, holdlock) where SwDateTime='" + DateTime.Now.ToShortDateString() + "'and SwName=@SwName";
                    // A null word is stored and counted as an empty string.
                    cmd.Parameters.AddWithValue("@SwName", strWord ?? string.Empty);
                    // ExecuteScalar returns null when no row matches; that converts to an empty
                    // string and takes the insert branch.
                    if (String.IsNullOrEmpty(Convert.ToString(cmd.ExecuteScalar())))
                    {
                        cmd.CommandText = string.Format("insert into T_SearchWord (SwName,SwNum,SwDateTime) values (@SwName,'{0}','{1}')",
                            1, DateTime.Now.ToShortDateString());
                        cmd.ExecuteNonQuery();
                    }
                    else
                    {
                        cmd.CommandText = "Update T_SearchWord set SwNum=SwNum+1 where SwDateTime='" + DateTime.Now.ToShortDateString() + "'and SwName=@SwName";
                        cmd.ExecuteNonQuery();
                    }
                    tran.Commit();

                }
            }
        }




    }
}
