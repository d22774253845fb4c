/*
 * Validates version strings with Version.TryParse and orders them by comparing their dot-separated
 * parts as integers.
 */
namespace KRUtils;

public class VersionUtils
{
    public static bool Verify(string? versionString)
    {
        return Version.TryParse(versionString, out _);
    }

    /// <summary>
    /// A null or empty value sorts below any other value. Every part must be an integer, or
    /// int.Parse throws. When the shared parts match, the version with more parts is greater, so
    /// "1.2" vs "1.2.0" gives -1.
    /// </summary>
    public static int Compare(string? v1, string? v2)
    {
        if (string.IsNullOrEmpty(v1) || string.IsNullOrEmpty(v2))
        {
            if (!string.IsNullOrEmpty(v1)) return 1;
            if (!string.IsNullOrEmpty(v2)) return -1;
            return 0;
        }

        var parts1 = v1.Split('.');
        var parts2 = v2.Split(".");

        var maxLength = Math.Min(parts1.Length, parts2.Length);

        for (var i = 0; i < maxLength; i++)
        {
            var num1 = int.Parse(parts1[i]);
            var num2 = int.Parse(parts2[i]);

            if (num1 != num2) return num1.CompareTo(num2);
        }

        // If the version numbers are equal up to the shorter length, compare the number of parts
        return parts1.Length.CompareTo(parts2.Length);
    }
}
