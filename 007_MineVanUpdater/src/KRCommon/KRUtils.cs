/*
 * File and system helpers: size formatting, MD5 hashing, opening files with their parent folders
 * created, rewriting shortcut icons through the Shell link COM interfaces, reading assembly
 * metadata, and free-space lookup. The methods are independent and keep no state between calls.
 */
using Windows.Win32.UI.Shell;
using Windows.Win32.System.Com;
using System.Reflection;
using System.Security.Cryptography;
using Windows.Win32.Foundation;


namespace MineVanUpdater.KRCommon;

internal static class KRUtils
{
    /// <summary>
    /// Picks the largest unit the value reaches: 1536 gives "1.5 KB" and 1572864 gives "1.5 MB".
    /// Values under 1024 still use KB, so 512 gives "0.5 KB"; zero alone gives "0KB" without a
    /// space.
    /// </summary>
    public static string ByteConvert(long bytes)
    {
        if (bytes == 0) return "0KB";
        else if (bytes >= 1073741824) return $"{(double)bytes / 1073741824:F1} GB";
        else if (bytes >= 1048576) return $"{(double)bytes / 1048576:F1} MB";
        else return $"{(double)bytes / 1024:F1} KB";
    }

    /// <summary>
    /// Hashes the whole file and returns 32 uppercase hex characters without dashes.
    /// </summary>
    public static string GetFileMD5(string filePath)
    {
        using var md5 = MD5.Create();

        using var fs = File.OpenRead(filePath);

        return BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "").ToUpperInvariant();
    }

    /// <summary>
    /// A path with no folder part skips folder creation and opens relative to the working
    /// directory.
    /// </summary>
    public static FileStream OpenFile(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize, bool useAsync)
    {
        var dir = Path.GetDirectoryName(path);
        if (!String.IsNullOrEmpty(dir) && !Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        return new FileStream(path, mode, access, share, bufferSize, useAsync);
    }

    /// <summary>
    /// Scans only the top level of dirPath, reusing one link object to load each .lnk file. When a
    /// shortcut's target equals targetFile exactly, its icon is set to icon index 0 of targetFile
    /// and the shortcut is saved.
    /// </summary>
    public static unsafe void UpdateShortcutIcon(string dirPath, string targetFile)
    {
        var link = (IShellLinkW)new ShellLink();
        var file = (IPersistFile)link;

        foreach (var lnkFile in Directory.GetFiles(dirPath, "*.lnk"))
        {
            fixed (char* pszLnkFile = lnkFile)
            {
                PCWSTR lnkPath = new PCWSTR(pszLnkFile);
                file.Load(lnkPath, STGM.STGM_DIRECT);

                int MAX_PATH = 260;
                Span<char> buffer = stackalloc char[MAX_PATH];

                fixed (char* pszBuffer = buffer)
                {
                    PWSTR pathBuffer = new PWSTR(pszBuffer);
                    link.GetPath(pathBuffer, MAX_PATH, null, 0);
                }

                var pathName = string.Empty;
                // The buffer is null-terminated, so the target path is read up to the first zero
                // character.
                foreach (var ch in buffer)
                {
                    if (ch == 0) break;
                    pathName += ch;
                }

                // Plain string equality, so the comparison is case-sensitive.
                if (pathName != targetFile)
                    continue;

                fixed (char* pszTargetFile = targetFile)
                {
                    PCWSTR name = new PCWSTR(pszTargetFile);
                    link.SetIconLocation(name, 0);
                    file.Save(lnkPath, true);
                }
            }
        }
    }

    public static void DeleteFile(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Returns the value of the first AssemblyMetadata attribute with this key on the running
    /// assembly, or null if none matches; a blank key throws.
    /// </summary>
    public static string? GetExeMetadata(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key, nameof(key));

        var attributes = Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>();
        foreach (AssemblyMetadataAttribute attr in attributes)
        {
            if (attr.Key == key)
                return attr.Value;
        }

        return null;
    }

    /// <summary>
    /// Relative paths have no root, so they give null.
    /// </summary>
    public static DriveInfo? GetDriveInfo(string path)
    {
        var driveRoot = System.IO.Path.GetPathRoot(path);
        if (string.IsNullOrEmpty(driveRoot))
        {
            return null;
        }

        return new DriveInfo(driveRoot);
    }

    /// <summary>
    /// Returns 0 when there is no drive root, the same value as a full disk.
    /// </summary>
    public static long GetDiskFreeSpace(string path)
    {
        var driveInfo = GetDriveInfo(path);
        if (driveInfo is null)
        {
            return 0;
        }

        return driveInfo.AvailableFreeSpace;
    }
}
