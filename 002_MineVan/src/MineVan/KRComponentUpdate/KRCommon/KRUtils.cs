/*
 * Stateless helpers for component update code: byte-size text, MD5 hashing, opening files with
 * their folder created, re-pointing shortcut icons, reading assembly metadata and measuring free
 * disk space.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Windows.Win32.System.Com;
using Windows.Win32.UI.Shell;

namespace MineVan.KRComponentUpdate.KRCommon;

internal static class KRUtils
{
    /// <summary>
    /// Uses 1024-based units with one decimal: 1,572,864 bytes gives "1.5 MB", 512 gives "0.5 KB",
    /// and 0 returns "0KB" with no space; negative values fall through to KB.
    /// </summary>
    public static string ByteConvert(long bytes)
    {
        const long KB = 1024;
        const long MB = KB * KB; // 1,048,576
        const long GB = KB * KB * KB; // 1,073,741,824

        if (bytes == 0L)
        {
            return "0KB";
        }

        if (bytes >= GB)
        {
            return $"{bytes / (double)GB:F1} GB"; // 保留1位小数
        }

        if (bytes >= MB)
        {
            return $"{bytes / (double)MB:F1} MB";
        }

        return $"{bytes / (double)KB:F1} KB";
    }

    public static string GetFileMD5(string filePath)
    {
        using var md5 = MD5.Create();
        using var stream = File.OpenRead(filePath);
        var hash = md5.ComputeHash(stream);
        // BitConverter yields pairs like "AB-CD"; removing dashes and uppercasing leaves 32 hex
        // characters.
        return BitConverter.ToString(hash).Replace("-", "").ToUpperInvariant();
    }

    public static FileStream OpenFile(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize,
        bool useAsync)
    {
        var dir = Path.GetDirectoryName(path);
        // An empty directory name means a bare file name, so nothing is created; CreateDirectory
        // also builds any absent intermediate folders.
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }
        return new FileStream(path, mode, access, share, bufferSize, useAsync);
    }

    /// <summary>
    /// Scans only the top level of dirPath for .lnk files, reusing one shell link object, and
    /// resaves those whose target equals targetFile with that file's icon at index 0.
    /// </summary>
    public static unsafe void UpdateShortcutIcon(string dirPath, string targetFile)
    {
        IShellLinkW shellLink = (IShellLinkW)new ShellLink();
        IPersistFile persistFile = (IPersistFile)shellLink;
        var lnks = Directory.GetFiles(dirPath, "*.lnk");
        foreach (var lnk in lnks)
        {
            fixed (char* p = lnk)
            {
                var pcwszLnk = new Windows.Win32.Foundation.PCWSTR(p);
                persistFile.Load(pcwszLnk, Windows.Win32.System.Com.STGM.STGM_DIRECT);
                // The target path is read into a 260-character buffer and rebuilt up to the first
                // null character.
                var buffer = new char[260];
                fixed (char* pBuffer = buffer)
                {
                    var pszFile = new Windows.Win32.Foundation.PWSTR(pBuffer);
                    shellLink.GetPath(pszFile, 260, null, 0);
                }
                var target = string.Empty;
                foreach (var c in buffer)
                { 
                    if(c == '\0') break;
                    target += c;
                }
                // The comparison is ordinal and case-sensitive, so a target differing only in case
                // is skipped.
                if (target != targetFile)
                {
                    continue;
                }
                fixed (char* pTarget = targetFile)
                {
                    var pTargetFile = new Windows.Win32.Foundation.PCWSTR(pTarget);
                    shellLink.SetIconLocation(pTargetFile, 0);
                    persistFile.Save(pcwszLnk, true);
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

    public static string? GetExeMetadata(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        // Searches AssemblyMetadataAttribute entries of the assembly containing this class and
        // returns the first exact key match, or null if none.
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        var attrs = assembly.GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>();
        foreach (var attr in attrs)
        {
            if (attr.Key == key)
            {
                return attr.Value;
            }
        }
        return null;
    }

    public static DriveInfo? GetDriveInfo(string path)
    {
        // For "C:\Games\a.exe" the root is "C:\"; a relative path has an empty root and yields
        // null.
        var root = Path.GetPathRoot(path);
        if (string.IsNullOrEmpty(root))
        {
            return null;
        }

        return new DriveInfo(root);
    }

    public static long GetDiskFreeSpace(string path)
    {
        var drive = GetDriveInfo(path);
        // A path without a root reports 0 free bytes, the same value as a full disk.
        if (drive == null)
        {
            return 0;
        }

        return drive.AvailableFreeSpace;
    }
}
