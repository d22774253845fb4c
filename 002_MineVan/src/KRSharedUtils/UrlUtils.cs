/*
 * Builds URL strings: AppendPath joins segments with one slash at each join, and the longer
 * overloads chain the two-argument form; BuildUrl appends query pairs after a '?' or '&'.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;

namespace KRSharedUtils
{
    public class UrlUtils
    {
        public static string AppendPath(string baseUrl, string path)
        {
            // A null segment leaves the URL unchanged, so chained calls skip missing parts.
            if (path == null)
            {
                return baseUrl;
            }

            // Only one slash is trimmed from each side: "a/" and "/b" give "a/b", but "a//" and
            // "b" give "a//b".
            if (baseUrl.EndsWith("/"))
            {
                baseUrl = baseUrl.Substring(0, baseUrl.Length - 1);
            }

            if (path.StartsWith("/"))
            {
                path = path.Substring(1);
            }

            return baseUrl + "/" + path;
        }

        public static string AppendPath(string baseUrl, string path1, string path2)
        {
            return AppendPath(AppendPath(baseUrl, path1), path2);
        }

        public static string AppendPath(string baseUrl, string path1, string path2, string path3)
        {
            return AppendPath(AppendPath(baseUrl, path1, path2), path3);
        }

        public static string BuildUrl(string url, Dictionary<string,string> queries)
        {
            var builder = new StringBuilder();
            // Uses '?' when there is no query yet, or '&' when there is one that doesn't already
            // end with '&'.
            if (!url.Contains("?"))
            {
                builder.Append(url).Append("?");
            }
            else
            {
                if (url.EndsWith("&"))
                {
                    builder.Append(url);
                }
                else
                {
                    builder.Append(url).Append("&");
                }
            }

            foreach (var entry in queries)
            {
                // Keys and values are written as given, without encoding.
                builder.Append(entry.Key).Append("=").Append(entry.Value).Append("&");
            }

            var ret = builder.ToString();
            // Drops the trailing separator; with no queries "x" becomes "x?" and then "x" again.
            if (ret.EndsWith("?") || ret.EndsWith("&"))
            {
                ret = ret.Substring(0, ret.Length - 1);
            }
            return ret;
        }

    }
}
