/*
 * Builds URLs by joining path segments with exactly one slash at each seam and by appending
 * key=value query pairs after a "?" or "&". The overloads with more segments fold left through the
 * two-argument AppendPath.
 */
using System.Text;

namespace KRDownloader;

public class UrlUtils
{
    public static string AppendPath(string baseUrl, string path)
    {
        if (path == null) return baseUrl;
        if (baseUrl.EndsWith("/")) baseUrl = baseUrl[..(baseUrl.Length - 1)];
        if (path.StartsWith("/")) path = path[1..];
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


    public static string BuildUrl(string url, Dictionary<string, string> queries)
    {
        var builder = new StringBuilder();
        if (!url.Contains("?"))
            builder.Append(url).Append("?");
        else if (url.EndsWith("&"))
            builder.Append(url);
        else
            builder.Append(url).Append("&");

        foreach (var kv in queries) builder.Append(kv.Key).Append("=").Append(kv.Value).Append("&");

        var tempUrl = builder.ToString();
        if (tempUrl.EndsWith("?") || tempUrl.EndsWith("&")) tempUrl = tempUrl.Substring(0, tempUrl.Length - 1);

        return tempUrl;
    }
}
