/*
 * Deletes launcher version folders from disk. It removes either every folder whose name is a
 * version older than the running launcher, or one folder named by version. Both public entry
 * points get the launcher root from MineVanAppInfo and pass each folder to RemoveResource.
 * RemoveResource deletes the files listed in that folder's filechecklist.json, then the list
 * itself, then removes empty directories from the bottom up. Files the list does not name stay, so
 * a folder that still holds them is kept. Errors are logged and caught at every level and never
 * reach callers.
 */
using KRLogModule;
using MineVan.KRConfig;

using KRVersionUtils = KRSharedUtils.VersionUtils;
using KRTrackReport = KRTrackReportModule.KRTrackReport;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using MineVan.KRTrack;

namespace MineVan.KRSelfUpdate;

public static class MineVanResourceCleaner
{
    private static readonly KRLogger Logger = KRLog.Factory.CreateLogger(nameof(MineVanResourceCleaner));

    /// <summary>
    /// 移除小于当前版本的冗余文件夹
    /// 1、在删除前,确认当前版本可用
    /// 2、可能因权限问题全部删除或部分删除,影响切换下个版本时开发的磁盘空间
    /// 清理启动器包
    /// </summary>
    public static void RemoveOldVersionResource()
    {
        MineVanAppInfo launcherAppInfo = MineVanAppInfo.Get();
        string launcherRootPath = launcherAppInfo.LauncherRootDirPath;
        if (string.IsNullOrEmpty(launcherRootPath))
        {
            Logger.LogError("Failed to get launcher root path");
            return;
        }

        var currentVersion = launcherAppInfo.Version;
        try
        {
            // Only direct children of the root are examined. An exception here, or from the
            // version helpers, ends the whole sweep through the catch below.
            var launcherVersionDirPaths = Directory.GetDirectories(launcherRootPath);
            foreach (var launcherVersionDirPath in launcherVersionDirPaths)
            {
                var version = Path.GetFileName(launcherVersionDirPath);
                // A folder qualifies only if its name passes the version format check and sorts
                // strictly below the running version. With current 2.1.0, folder 2.0.5 is removed,
                // while folder 2.1.0 compares equal and stays.
                if (KRVersionUtils.Verify(version) && KRVersionUtils.Compare(currentVersion, version) > 0)
                {
                    Logger.LogInformation($"Remove dir: {launcherVersionDirPath}");
                    RemoveResource(launcherVersionDirPath);
                }
            }
        }
        catch (Exception e)
        {
            Logger.LogError("Failed to remove old version", e);
        }
    }

    /// <summary>
    /// 移除更新过程中目标版本的垃圾资源
    /// </summary>
    /// <param name="version"></param>
    public static void RemoveSpecifyVersionResource(string version)
    {
        // A string that fails the version check never reaches Path.Join, so only a version-named
        // child of the launcher root is targeted.
        if(!KRVersionUtils.Verify(version))
        {
            Logger.LogWarning($"{version} is not version format");
            return;
        }
        
        var launcherRootPath = MineVanAppInfo.Get().LauncherRootDirPath;
        if (string.IsNullOrEmpty(launcherRootPath))
        {
            Logger.LogError("Failed to get launcher root path");
            return;
        }
        
        string specifyLauncherPath = Path.Join(launcherRootPath, version);
        Logger.LogInformation($"Remove dir: {specifyLauncherPath}");
        // Event 40106 is reported before deletion starts, whether or not the folder exists.
        KRTrackReport.Report(new KRTrackReportEvent(40106, "starter_init_deleteHistoricalVersionFiles",
            new Dictionary<string, object> { {"delete_targetVersion", version} }));
        RemoveResource(specifyLauncherPath);
    }

    private static void RemoveResource(string resourcePath)
    {
        var checkListPath = Path.Join(resourcePath, "filechecklist.json");
        // Becomes false after any read or delete failure, which keeps the check list on disk so it
        // still names the files that remain.
        var canDelResourcesDir = true;
        if (File.Exists(checkListPath))
        {
            try
            {
                var jsonDoc = JsonDocument.Parse(File.ReadAllText(checkListPath));
                JsonElement fileChecksum = jsonDoc.RootElement;
                // The root must be a JSON object, and its property names are treated as paths
                // relative to the folder; the values are not read. A root of another JSON kind
                // throws, and the outer catch handles it.
                foreach (JsonProperty item in fileChecksum.EnumerateObject())
                {
                    try
                    {
                        // A failure on one entry clears the flag but does not stop the loop, so
                        // the other listed files are still attempted.
                        var fileFullPath = Path.GetFullPath(Path.Join(resourcePath, item.Name));
                        if (File.Exists(fileFullPath))
                        {
                            Logger.LogInformation($"delete file: {fileFullPath}");
                            File.Delete(fileFullPath);
                        }
                    }
                    catch (Exception e)
                    {
                        canDelResourcesDir = false;
                        Logger.LogError("Failed to delete file: " + Path.Join(resourcePath, item.Name), e);
                    }
                }
            }
            catch (Exception e)
            {
                canDelResourcesDir = false;
                Logger.LogWarning("Failed to read check list file'" + Path.Join(resourcePath, "filechecklist.json")+ "'", e);
            }
        }

        try
        {
            // The check list is deleted only when no error happened above.
            if (canDelResourcesDir && File.Exists(checkListPath))
            {
                File.Delete(checkListPath);
            }

            // This runs even when there is no check list or deletions failed, because it removes
            // nothing but directories that are already empty.
            DeleteEmptyDirectoryRecursive(resourcePath);
        }
        catch (Exception e)
        {
            Logger.LogError("Failed to remove file: " + resourcePath, e);
        }
    }

    /// <summary>
    /// Post-order: children are handled first, so a parent emptied by removing its subfolders can
    /// be deleted in the same pass. A failure in one subtree is caught inside that call, so its
    /// siblings are still processed.
    /// </summary>
    private static void DeleteEmptyDirectoryRecursive(string path)
    {
        try
        {
            string[] subdirectories = Directory.GetDirectories(path);
            foreach (string subdirectory in subdirectories)
            {
                DeleteEmptyDirectoryRecursive(subdirectory);
            }

            if (IsDirectoryEmpty(path))
            {
                Directory.Delete(path);
            }
        }
        catch (Exception e)
        {
            Logger.LogError("Failed to remove directory: " + path, e);
        }
    }

    private static bool IsDirectoryEmpty(string path)
    {
        // Counts both files and subdirectories, so a folder holding only an empty subfolder that
        // could not be deleted is not empty.
        return Directory.GetFileSystemEntries(path).Length == 0;
    }
}
