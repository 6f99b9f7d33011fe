using System;
using System.IO;
using System.Web;
using GARTETEC.Statistics.Biz;

namespace GARTETEC.Statistics.Example
{
    /// <summary>
    /// Plays a web page's part.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Arguments: page url, search word, ad id.
        /// </summary>
        public static void Main(string[] args)
        {
            string[] url = args[0].Split(new[] { '?' }, 2);
            HttpRequest request = new HttpRequest("", url[0], url.Length > 1 ? url[1] : "");
            new TJ().TJUrl(new HttpContext(request, new HttpResponse(TextWriter.Null)));
            new TjSearchWord().TJSearchword(args[1]);
            int id = int.Parse(args[2]);
            new tongjiGG().TjAd(id);
            Console.WriteLine(new tongjiGG().FanHuiUrl(id));
        }
    }
}
