/*
 * Tests the page, search-word and ad counters by calling them directly and then querying the
 * database through DBConnection. Each test uses a fresh Guid-based url, word or id, so rows left
 * by earlier runs cannot affect its counts. Most tests call a counter eight times in parallel and
 * expect a count of exactly 8, which shows that every concurrent call was recorded.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Threading.Tasks;
using System.Web;
using Xunit;

namespace GARTETEC.Statistics.Biz.Tests
{
    /// <summary>
    /// Runs each job against the SQL Server stand-in and reads the day's counts back.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Computed once for the whole run, and the tests compare the date columns with this text.
        /// </summary>
        static readonly string Today = DateTime.Now.ToShortDateString();

        /// <summary>
        /// Runs SQL with the values as @p0, @p1, … and gives its scalar as text.
        /// </summary>
        static string Scalar(string sql, params object[] values)
        {
            using (SqlConnection conn = DBConnection.GetConnection())
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand(sql, conn);
                for (int i = 0; i < values.Length; i++)
                {
                    cmd.Parameters.AddWithValue("@p" + i, values[i]);
                }
                // ExecuteScalar returns null when no row matches, and Convert.ToString turns that
                // into an empty string, so an assertion shows a missing row as "" rather than
                // throwing.
                return Convert.ToString(cmd.ExecuteScalar());
            }
        }

        static void Visit(string url)
        {
            new TJ().TJUrl(new HttpContext(new HttpRequest("", url, ""), new HttpResponse(TextWriter.Null)));
        }

        [Fact]
        public void TJUrlCountsEachUrlPerDay()
        {
            string url = "http://localhost/" + Guid.NewGuid() + ".aspx";
            // Eight concurrent visits must leave a count of 8, so any visit lost between reading
            // and writing the count makes the assertion fail.
            Parallel.For(0, 8, i => Visit(url));
            // A url that differs by one character must get its own row with a count of 1, so
            // counts are kept for each exact url.
            Visit(url + "x");
            string sql = "select PvNum from T_PageVisitNum where PvUrl=@p0 and PvDateTime=@p1";
            Assert.Equal("8", Scalar(sql, url, Today));
            Assert.Equal("1", Scalar(sql, url + "x", Today));
        }

        [Fact]
        public void TJSearchwordCountsAWordPerDay()
        {
            string word = Guid.NewGuid().ToString();
            Parallel.For(0, 8, i => new TjSearchWord().TJSearchword(word));
            Assert.Equal("8", Scalar("select SwNum from T_SearchWord where SwName=@p0 and SwDateTime=@p1", word, Today));
        }

        [Fact]
        public void TjAdCountsAnAdPerDay()
        {
            // Hashing a new Guid gives an int id that is unlikely to match an existing row.
            int id = Guid.NewGuid().GetHashCode();
            Parallel.For(0, 8, i => new tongjiGG().TjAd(id));
            Assert.Equal("8", Scalar("select AdNum from T_AdViewNum where AdID=@p0 and AdDateTime=@p1", id, Today));
        }

        [Fact]
        public void FanHuiUrlGivesTheLinkOrEmpty()
        {
            int id = Guid.NewGuid().GetHashCode();
            string link = "http://localhost/ad/" + id;
            Scalar("insert into T_Advertisement (AdID, AdTransferUrl) values (@p0, @p1)", id, link);
            Assert.Equal(link, new tongjiGG().FanHuiUrl(id));
            // The id one above the inserted one is expected to have no advertisement row, so the
            // lookup must give an empty string.
            Assert.Equal("", new tongjiGG().FanHuiUrl(id + 1));
        }
    }
}
