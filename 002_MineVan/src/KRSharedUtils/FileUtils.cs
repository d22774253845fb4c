using System.Diagnostics;

namespace KRSharedUtils;

public static class FileUtils
{
    /// <summary>
    /// Deletes the file; a missing file is no error.
    /// </summary>
    public static void DeleteFile(string filePath)
    {
        if (File.Exists(filePath))
        {
            File.Delete(filePath);
        }
    }

    public static void EnsureDir(string dirPath)
    {
        if (!string.IsNullOrEmpty(dirPath))
        {
            Directory.CreateDirectory(dirPath);
        }
    }

    /// <summary>
    /// Deletes the folder and all it holds; a missing folder is no error. Throws on the first failure.
    /// </summary>
    public static void DeleteDirectory(string dirPath)
    {
        if (Directory.Exists(dirPath))
        {
            Directory.Delete(dirPath, true);
        }
    }

    /// <summary>
    /// Deletes all it can of the folder and returns each file or folder that could not be deleted,
    /// with the error message.
    /// </summary>
    public static List<(string FilePath, string ErrorMessage)> TryDeleteDirectory(string dirPath)
    {
        var failed = new List<(string FilePath, string ErrorMessage)>();
        if (!Directory.Exists(dirPath))
        {
            return failed;
        }

        foreach (var filePath in Directory.EnumerateFiles(dirPath, "*", SearchOption.AllDirectories))
        {
            try
            {
                File.Delete(filePath);
            }
            catch (Exception e)
            {
                failed.Add((filePath, e.Message));
            }
        }

        // Deepest folders first, so each is empty when its turn comes.
        var dirs = Directory.EnumerateDirectories(dirPath, "*", SearchOption.AllDirectories)
            .OrderByDescending(dir => dir.Length).Append(dirPath);
        foreach (var dir in dirs)
        {
            try
            {
                if (!Directory.EnumerateFileSystemEntries(dir).Any())
                {
                    Directory.Delete(dir);
                }
            }
            catch (Exception e)
            {
                failed.Add((dir, e.Message));
            }
        }

        return failed;
    }

    /// <summary>
    /// Moves the file, creating the destination's folder and replacing a file already there.
    /// </summary>
    public static void Move(string sourceFilePath, string destFilePath)
    {
        EnsureDir(Path.GetDirectoryName(destFilePath) ?? "");
        File.Move(sourceFilePath, destFilePath, true);
    }

    public static void MoveDirectory(string sourceDirPath, string destDirPath)
    {
        EnsureDir(Path.GetDirectoryName(destDirPath.TrimEnd('/', '\\')) ?? "");
        Directory.Move(sourceDirPath, destDirPath);
    }

    public static void Write(string content, string filePath)
    {
        EnsureDir(Path.GetDirectoryName(filePath) ?? "");
        File.WriteAllText(filePath, content);
    }

    /// <summary>
    /// Writes a temporary file beside the target, then moves it over the target, so a reader never
    /// sees a half-written file. The target's folder must exist.
    /// </summary>
    public static void WriteAtomic(string content, string filePath)
    {
        var tempFilePath = filePath + ".tmp";
        File.WriteAllText(tempFilePath, content);
        File.Move(tempFilePath, filePath, true);
    }

    public static FileVersionInfo? SafeGetFileVersionInfo(string filePath)
    {
        try
        {
            return FileVersionInfo.GetVersionInfo(filePath);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
