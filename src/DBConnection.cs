/*
 * Builds a new, unopened SQL Server connection from the DBTQBXConnectionString web configuration
 * entry; callers open and dispose it themselves.
 */
using System.Data.SqlClient;
using System.Web.Configuration;

namespace GARTETEC.Statistics.Biz
{
    public class DBConnection
    {
        public DBConnection()
        {
        }
        /// <summary>
        /// 获得数据库连接
        /// </summary>
        public static SqlConnection GetConnection()
        {
            return new SqlConnection(WebConfigurationManager.ConnectionStrings["DBTQBXConnectionString"].ConnectionString);
        }

    }
}
