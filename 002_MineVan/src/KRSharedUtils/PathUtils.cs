/*
 * Joins and rewrites path strings. Combine produces forward-slash paths with one separator at each
 * seam, and Normalize converts either slash to the platform separator. The other helpers find a
 * parent directory or test for a root.
 */
namespace KRSharedUtils;

public class PathUtils
{
    public static string Combine(string basePath, string path)
    {
        if (string.IsNullOrEmpty(basePath)) return path.Replace("\\", "/");

        var tempBasePath = basePath.Replace("\\", "/");
        var tempPath = path.Replace("\\", "/");

        // All trailing and leading slashes are trimmed, so ("C:\a\", "/b") gives "C:/a/b".
        tempBasePath = tempBasePath.TrimEnd('/');
        tempPath = tempPath.TrimStart('/');

        return tempBasePath + "/" + tempPath;
    }

    public static string Combine(string basePath, string part1, string part2)
    {
        return Combine(Combine(basePath, part1), part2);
    }

    ///<summary>
    ///本方法旨在将/或者\替换为当前在的系统使用的路径分隔符
    /// </summary>
    public static string? Normalize(string? path, char? directorySeparatorChar = null)
    {
        if (string.IsNullOrWhiteSpace(path)) return path;

        directorySeparatorChar ??= Path.DirectorySeparatorChar;

        return path.Replace('\\', '/').Replace('/', directorySeparatorChar.Value);
    }

    ///<summary>
    ///获取指定路径的父目录,如果不存在返回null
    ///</summary>
    public static string? GetParentDir(string? path)
    {
        // Trailing separators are stripped first so that "C:/a/b/" yields the parent of b rather
        // than b itself.
        path = path?.TrimEnd('/', '\\');

        return Path.GetDirectoryName(path);
    }

    public static bool IsRootDir(string path)
    {
        // A bare drive such as "C:" passes through because of the colon check, even though it is
        // not fully qualified.
        if (!Path.IsPathFullyQualified(path) && !path.EndsWith(':'))
            return false;

        return string.Equals(Path.GetPathRoot(path)?.TrimEnd('\\'), path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
    }
}
