/*
 * Uninstalls one bundle of a game and reports the outcome in a KRUninstallResult instead of
 * throwing. Execute first finds other installed bundles that share the same install directory
 * (referrers). With no referrers, the whole directory is deleted. Otherwise only the packs this
 * bundle alone uses are removed, and files that any referrer's pack index also lists are spared.
 * Bundle records are then dropped. For the last bundle, the third-party cleaner runs and then
 * every install directory, the game cache and the game profile are deleted. Everything that blocks
 * a safe delete is checked before the first file is touched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MineVan.KRConfig;
using KRLogModule;
using KRSharedUtils;

namespace KRResources;

/// <summary>
/// 单个客户端卸载器。传入目标 game + bundleName，清理该 bundle 的所有可删资源。
/// </summary>
public class KRGameUninstaller
{
    private static readonly KRLogger s_logger = KRLog.Factory.CreateLogger<KRGameUninstaller>();
    /// <summary>
    /// A null or empty bundle name maps to this value, so an unnamed bundle and the default bundle
    /// are treated as the same one.
    /// </summary>
    private const string DEFAULT_BUNDLE_NAME = "default";

    // 下载器 / 本地索引的固定文件名与目录名（pack 版本配置文件名 = {pack}.json，位于 launcherDownloadConfig 目录）。
    private const string LAUNCHER_DOWNLOAD = "launcherDownload";
    private const string PACK_VERSION_DIR = "launcherDownloadConfig";
    /// <summary>
    /// The same file name is read in two places: directly under an install dir through
    /// KRInstalledConfig, and under launcherDownload through MineVanDownloadConfig.
    /// </summary>
    private const string INSTALLED_CONFIG_FILE = "launcherDownloadConfig.json";
    private const string LOCAL_INDEX_FILE = "LocalGameResources.json";

    private readonly KRGameConfig _game;
    private readonly string _bundleName;
    /// <summary>
    /// May be null; pack resolution then skips the server step, and server index fetching returns
    /// null.
    /// </summary>
    private readonly KRGameServerConfig _serverConfig;

    public KRGameUninstaller(KRGameConfig game, string bundleName, KRGameServerConfig serverConfig)
    {
        _game = game;
        _bundleName = string.IsNullOrEmpty(bundleName) ? DEFAULT_BUNDLE_NAME : bundleName;
        _serverConfig = serverConfig;
    }

    /// <param name="isLastBundle">是否本客户端唯一 bundle（决定要不要顺带删游戏级目录）</param>
    public KRUninstallResult Execute(bool isLastBundle)
    {
        var result = new KRUninstallResult { IsLastBundle = isLastBundle };
        try
        {
            var resolvedGameProfile = "";
            // The profile path is validated before anything is deleted, so a bad path aborts a
            // last-bundle uninstall with ConfigMissing and leaves every file in place. For other
            // bundles it is not checked and stays empty.
            if (isLastBundle && !KRGameProfileCleaner.TryResolve(_game.GameProfilePath, out resolvedGameProfile, out var profileErr))
            {
                result.ErrorType = KRUninstallErrorType.ConfigMissing;
                result.ErrorMessage = $"invalid gameProfilePath: {profileErr}";
                s_logger.LogWarning(result.ErrorMessage);
                return result;
            }

            // Normalized so that PathEquals can compare it with each referrer's normalized install
            // dir.
            var dir = PathUtils.Normalize(KRGameInstallLocator.GetBundleInstallDir(_game, _bundleName));

            // Only bundles installed in this exact directory count. If scanning them fails,
            // BuildReferrers rethrows and the catch below reports Exception before any deletion.
            var referrers = BuildReferrers()
                .Where(r => PathEquals(r.InstallDir, dir))
                .ToList();

            var myPacks = ResolveBundlePacks(_bundleName, dir);
            // In a shared directory, both this bundle's packs and each referrer's packs must be
            // known; otherwise the exclusive/shared split below could not be computed.
            // BuildReferrers turns unresolved packs into empty lists, hence the Count == 0 test.
            if (referrers.Count > 0)
            {
                if (myPacks == null)
                {
                    result.ErrorType = KRUninstallErrorType.ConfigMissing;
                    result.ErrorMessage = $"cannot resolve packs of bundle '{_bundleName}'";
                    return result;
                }
                foreach (var r in referrers)
                {
                    if (r.Packs == null || r.Packs.Count == 0)
                    {
                        result.ErrorType = KRUninstallErrorType.ConfigMissing;
                        result.ErrorMessage = $"cannot resolve packs of referrer bundle '{r.BundleName}'";
                        return result;
                    }
                }
            }

            List<string> installDirsForGameCleanup = null;
            // The directories are gathered once and used twice. The third-party cleaner runs first
            // because its executable lives inside those directories, which UninstallGameLevel
            // later deletes.
            if (isLastBundle)
            {
                installDirsForGameCleanup = GetAllInstallDirs();
                RunClearThirdParty(installDirsForGameCleanup);
            }

            if (referrers.Count == 0)
            {
                UninstallBundleWholeDir(dir, result);
            }
            else
            {
                UninstallBundleShared(dir, myPacks, referrers, result);
            }

            // Runs after either branch. Its failures are only logged and never change the result.
            CleanupBundleRecords(dir);

            if (isLastBundle)
            {
                UninstallGameLevel(installDirsForGameCleanup, resolvedGameProfile, result);
            }

            // Only upgrades a result still marked Success. Failures from the bundle branches are
            // caught here even when UninstallGameLevel did not run.
            if (result.FailedFiles.Count > 0 && result.ErrorType == KRUninstallErrorType.Success)
            {
                result.ErrorType = KRUninstallErrorType.PartialFail;
                result.ErrorMessage = $"{result.FailedFiles.Count} file(s) failed to delete";
            }
        }
        catch (Exception ex)
        {
            // _game is accessed with ?. so that logging cannot throw again inside the handler.
            s_logger.LogError($"Uninstall exception for {_game?.GameIdentity}/{_bundleName}: {ex}");
            result.ErrorType = KRUninstallErrorType.Exception;
            result.ErrorMessage = ex.Message;
        }

        return result;
    }

    // ====================================================================
    // 卸载分支
    // ====================================================================

    /// <summary>同目录无其它 bundle：整目录删除</summary>
    private void UninstallBundleWholeDir(string dir, KRUninstallResult result)
    {
        // A directory that is already gone is not an error.
        if (!Directory.Exists(dir))
        {
            return;
        }

        // Each pair yielded is an entry that could not be deleted. Code stays 0 because no
        // exception code is available here.
        foreach (var (path, err) in FileUtils.TryDeleteDirectory(dir))
        {
            result.FailedFiles.Add(new KRUninstallFailedFile { Code = 0, Path = path });
            s_logger.LogWarning($"delete failed: {path}, {err}");
        }
    }

    /// <summary>
    /// 共享目录分支：
    /// 1. 只删本 bundle 独占的 pack 子目录（referrer 的 pack 集合之外）
    /// 2. 记录状态文件更新（移除本 bundle / 独占 pack）
    /// 3. 删除独占 pack 的文件并更新 LocalGameResources.json
    /// </summary>
    private void UninstallBundleShared(string dir, List<string> myPacks, List<KRReferrerBundle> sameDirReferrers,
        KRUninstallResult result)
    {
        // Pack names compare case-sensitively, while the file sets below compare
        // case-insensitively.
        var referrerPacks = new HashSet<string>(StringComparer.Ordinal);
        foreach (var r in sameDirReferrers)
        {
            foreach (var p in r.Packs)
            {
                referrerPacks.Add(p);
            }
        }

        // Example: myPacks {a, b} and referrer packs {b, c} give exclusivePacks {a} and
        // sharedPacks {b}.
        var exclusivePacks = myPacks.Where(p => !referrerPacks.Contains(p)).ToList();
        var sharedPacks = myPacks.Where(p => referrerPacks.Contains(p)).ToList();

        // 独占 pack 的文件集合（删除用）
        var exclusiveFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pack in exclusivePacks)
        {
            var files = FilesOfPack(dir, pack);
            // A pack whose index cannot be found locally or on the server adds no files. Only its
            // cache directory and version file are removed below.
            if (files == null)
            {
                continue;
            }

            foreach (var f in files)
            {
                exclusiveFiles.Add(f);
            }
        }

        // 共享 pack 的文件集合（保护用）
        var protectedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Every file listed by a pack another bundle here uses is protected, even if an exclusive
        // pack lists it too.
        foreach (var pack in referrerPacks.Union(sharedPacks))
        {
            var files = FilesOfPack(dir, pack);
            if (files == null)
            {
                continue;
            }

            foreach (var f in files)
            {
                protectedFiles.Add(f);
            }
        }

        // 1. 删独占 pack 目录
        foreach (var pack in exclusivePacks)
        {
            // Removing the pack cache also removes its local index. That is why both file sets
            // were built before this loop.
            var packDir = Path.Combine(dir, LAUNCHER_DOWNLOAD, pack);
            if (Directory.Exists(packDir))
            {
                foreach (var (path, err) in FileUtils.TryDeleteDirectory(packDir))
                {
                    result.FailedFiles.Add(new KRUninstallFailedFile { Code = 0, Path = path });
                    s_logger.LogWarning($"delete pack cache failed: {path}, {err}");
                }
            }

            // 删除该 pack 的版本配置文件 launcherDownloadConfig/{pack}.json
            var verCfg = Path.Combine(dir, PACK_VERSION_DIR, pack + ".json");
            TryDeleteFile(verCfg, result);
        }

        // 2. 记录状态文件：移除本 bundle 条目 + 独占 pack 的状态
        var installedCfgPath = Path.Combine(dir, LAUNCHER_DOWNLOAD, INSTALLED_CONFIG_FILE);
        try
        {
            // A failure is recorded with the exception's HResult, and the remaining steps still
            // run.
            MineVanDownloadConfig.RemoveBundleAndPacksFromFile(installedCfgPath, _bundleName, exclusivePacks);
        }
        catch (Exception e)
        {
            result.FailedFiles.Add(new KRUninstallFailedFile { Code = e.HResult, Path = installedCfgPath });
            s_logger.LogWarning($"remove bundle download state failed: {installedCfgPath}, {e.Message}");
        }

        // 3. 删除独占文件（保护集合内的跳过）
        var filesToDelete = exclusiveFiles.Where(f => !protectedFiles.Contains(f)).ToList();
        foreach (var f in filesToDelete)
        {
            var absPath = Path.Combine(dir, f);
            // Index paths are relative. A rooted path, or one that climbs out with "..", resolves
            // outside dir and is skipped.
            if (!IsPathUnderDir(dir, absPath))
            {
                s_logger.LogWarning($"skip resource outside install dir: {f}");
                continue;
            }
            TryDeleteFile(absPath, result);
        }

        // 4. 更新 LocalGameResources.json
        if (filesToDelete.Count > 0)
        {
            try
            {
                var localIndexPath = Path.Combine(dir, LOCAL_INDEX_FILE);
                var localRecord = KRGameResourceRecord.Get(localIndexPath);
                if (localRecord != null)
                {
                    localRecord.DeleteResource(filesToDelete);
                    KRGameResourceRecord.Save(localRecord, localIndexPath);
                }
            }
            catch (Exception e)
            {
                s_logger.LogWarning($"update LocalGameResources.json failed: {e.Message}");
            }
        }

        // Clears folders left empty by the deletions above. The install dir itself is kept.
        RemoveEmptyDirectories(dir);
    }

    /// <summary>移除 KRInstalledConfig 里的 bundle 条目 + packageType 偏好</summary>
    private void CleanupBundleRecords(string dir)
    {
        try
        {
            var cfgPath = Path.Combine(dir, INSTALLED_CONFIG_FILE);
            var cfg = KRInstalledConfig.Get(cfgPath);
            // The file is rewritten only when Remove reports that the bundle entry existed.
            if (cfg != null && cfg.Bundles.Remove(_bundleName))
            {
                KRInstalledConfig.Save(cfg, cfgPath);
            }
        }
        catch (Exception e)
        {
            s_logger.LogWarning($"remove bundle from KRInstalledConfig failed: {e.Message}");
        }

        try
        {
            KRPackageTypePreference.Remove(_game.ResId, _bundleName);
        }
        catch (Exception e)
        {
            s_logger.LogWarning($"remove packageType preference failed: {e.Message}");
        }
    }

    /// <summary>跑客户端提供的 clearThirdParty 进程</summary>
    private void RunClearThirdParty(List<string> installDirs)
    {
        // With no cleaner configured, nothing runs.
        if (string.IsNullOrEmpty(_game.ClearThirdParty))
        {
            return;
        }

        foreach (var installDir in installDirs)
        {
            try
            {
                // The cleaner path is relative to each install dir. A directory without it is
                // skipped, and a failure in one directory does not stop the others.
                var exePath = Path.Combine(installDir, _game.ClearThirdParty);
                if (!File.Exists(exePath))
                {
                    continue;
                }

                s_logger.LogInformation($"run clearThirdParty: {exePath}");
                // Waits up to 30 seconds, after which the process is killed.
                RunProcessAndWait(exePath, 30000);
            }
            catch (Exception e)
            {
                s_logger.LogWarning($"run clearThirdParty failed at {installDir}: {e.Message}");
            }
        }
    }

    /// <summary>最后一个 bundle 被删：清游戏级目录</summary>
    private void UninstallGameLevel(List<string> installDirs, string gameProfilePath, KRUninstallResult result)
    {
        // Each install dir is deleted whole, including directories shared with no other bundle.
        foreach (var installDir in installDirs)
        {
            if (!Directory.Exists(installDir))
            {
                continue;
            }

            foreach (var (path, err) in FileUtils.TryDeleteDirectory(installDir))
            {
                result.FailedFiles.Add(new KRUninstallFailedFile { Code = 0, Path = path });
                s_logger.LogWarning($"delete game dir failed: {path}, {err}");
            }
        }

        try
        {
            // Cache errors are only logged and are not added to FailedFiles.
            var appInfo = MineVanAppInfo.Get();
            var cacheDir = appInfo.GetGameCacheDirPath(_game.GameId);
            if (Directory.Exists(cacheDir))
            {
                foreach (var (path, err) in FileUtils.TryDeleteDirectory(cacheDir))
                {
                    result.FailedFiles.Add(new KRUninstallFailedFile { Code = 0, Path = path });
                    s_logger.LogWarning($"delete game cache failed: {path}, {err}");
                }
            }
        }
        catch (Exception e)
        {
            s_logger.LogWarning($"delete game cache exception: {e.Message}");
        }

        // Uses the path resolved in Execute. Each file the cleaner could not delete comes back as
        // a ready-made failure entry.
        var profileFails = KRGameProfileCleaner.TryDelete(gameProfilePath);
        foreach (var f in profileFails)
        {
            result.FailedFiles.Add(f);
            s_logger.LogWarning($"delete game profile failed: {f.Path}, code={f.Code}");
        }

        if (result.FailedFiles.Count > 0 && result.ErrorType == KRUninstallErrorType.Success)
        {
            result.ErrorType = KRUninstallErrorType.PartialFail;
            result.ErrorMessage = $"{result.FailedFiles.Count} file(s) failed to delete";
        }
    }

    // ====================================================================
    // 数据收集
    // ====================================================================

    /// <summary>
    /// 枚举同 game 其它已装 bundle（排除自身），解析各自的 packs 集合。
    /// 扫描已装 bundle 优先读取 launcherDownloadConfig.json（下载成功写入，含 packs）
    /// </summary>
    private List<KRReferrerBundle> BuildReferrers()
    {
        // The map is keyed by exact bundle name, so a name reported twice becomes a single
        // referrer.
        var map = new Dictionary<string, KRReferrerBundle>(StringComparer.Ordinal);

        void AddReferrer(string bundleName)
        {
            // The bundle being uninstalled is never its own referrer.
            if (string.IsNullOrEmpty(bundleName) || bundleName == _bundleName)
            {
                return;
            }

            if (map.ContainsKey(bundleName))
            {
                return;
            }

            var installDir = PathUtils.Normalize(KRGameInstallLocator.GetBundleInstallDir(_game, bundleName));
            // Unresolved packs become an empty list. Execute treats that as unresolvable for
            // referrers in the same directory.
            var packs = ResolveBundlePacks(bundleName, installDir) ?? new List<string>();
            map[bundleName] = new KRReferrerBundle { BundleName = bundleName, InstallDir = installDir, Packs = packs };
        }

        try
        {
            foreach (var name in KRGameInstallLocator.GetInstalledBundleNames(_game))
            {
                AddReferrer(name);
            }
        }
        catch (Exception e)
        {
            s_logger.LogWarning($"BuildReferrers scan installed failed: {e.Message}");
            // Rethrown because a partial referrer list could make a shared directory look
            // exclusive, which would lead to deleting it whole.
            throw;
        }
        return map.Values.ToList();
    }

    /// <summary>
    /// 按优先级解析 bundle 的 packs：
    /// 1) 本地 installed 配置（launcherDownloadConfig.json 里的 ResourcePacks）
    /// 2) 远端 server 配置里的 ResourcePacks
    /// 3) 对方 install 目录下 launcherDownload/* 实际存在的子目录（扫描）
    /// 返回 null 表示无法解析（调用方据此决定是否安全）
    /// </summary>
    private List<string> ResolveBundlePacks(string bundleName, string installDir)
    {
        // 1) installed 配置
        try
        {
            // The config is read from the root of the given install dir, which may differ from the
            // dir being uninstalled.
            var cfgPath = Path.Combine(installDir, INSTALLED_CONFIG_FILE);
            var installed = KRInstalledConfig.Get(cfgPath);
            var bundle = installed?.GetBundle(bundleName);
            if (bundle != null && bundle.ResourcePacks != null && bundle.ResourcePacks.Count > 0)
            {
                // Returns a copy, so callers cannot change the loaded config.
                return new List<string>(bundle.ResourcePacks);
            }
        }
        catch (Exception e)
        {
            s_logger.LogWarning($"ResolveBundlePacks read installed config failed: {e.Message}");
        }

        // 2) server 配置
        if (_serverConfig != null && _serverConfig.Bundles != null
            && _serverConfig.Bundles.TryGetValue(bundleName, out var bundleCfg))
        {
            // An entry that exists but has no packs falls through to the directory scan.
            if (bundleCfg?.ResourcePacks != null && bundleCfg.ResourcePacks.Count > 0)
            {
                return new List<string>(bundleCfg.ResourcePacks);
            }
        }

        // 3) 扫描 install 目录下 launcherDownload/* （内部缓存布局为 <pack>/<version>/<index>）
        try
        {
            var launcherDownload = Path.Combine(installDir, LAUNCHER_DOWNLOAD);
            if (Directory.Exists(launcherDownload))
            {
                var packs = new List<string>();
                foreach (var sub in Directory.GetDirectories(launcherDownload))
                {
                    // Each subfolder name of launcherDownload is taken as a pack name, in the
                    // order the filesystem returns them.
                    packs.Add(Path.GetFileName(sub));
                }
                if (packs.Count > 0)
                {
                    return packs;
                }
            }
        }
        catch (Exception e)
        {
            s_logger.LogWarning($"ResolveBundlePacks scan launcherDownload failed: {e.Message}");
        }

        // Null means none of the three sources produced any pack.
        return null;
    }

    /// <summary>
    /// 取某 pack 的资源相对路径集合（内部缓存布局）：优先本地已下载的
    /// launcherDownload/{pack}/*/ 下的索引文件；若本地缺失则尝试从服务器获取索引，
    /// 仍无法获取时返回 null（调用方跳过该 pack）
    /// </summary>
    private List<string> FilesOfPack(string dir, string pack)
    {
        // 1) 本地优先
        try
        {
            var packDir = Path.Combine(dir, LAUNCHER_DOWNLOAD, pack);
            if (Directory.Exists(packDir))
            {
                // The first version folder with a readable index wins. Folders are not sorted
                // here.
                foreach (var versionDir in Directory.GetDirectories(packDir))
                {
                    var indexPath = Path.Combine(versionDir, KRResourceConfig.INDEX_FILE_NAME);
                    var list = ReadIndexFilePaths(indexPath);
                    if (list != null)
                    {
                        return list;
                    }
                }
            }
        }
        catch (Exception e)
        {
            s_logger.LogWarning($"FilesOfPack read local cache index failed for {pack}: {e.Message}");
        }

        // 2) 服务器获取（best-effort）
        return FilesOfPackFromServer(dir, pack);
    }

    /// <summary>
    /// 按游戏服务器配置里该 pack 的元信息从 CDN 获取 index，存到本地缓存布局下，
    /// 最多等待 30 秒
    /// </summary>
    private List<string> FilesOfPackFromServer(string dir, string pack)
    {
        // Needs this pack's server metadata and at least one CDN entry, or gives up with null.
        if (_serverConfig == null || _serverConfig.ResourcePacks == null
            || !_serverConfig.ResourcePacks.TryGetValue(pack, out var packCfg) || packCfg == null)
        {
            return null;
        }
        if (_serverConfig.CdnList == null || _serverConfig.CdnList.Count == 0)
        {
            return null;
        }

        try
        {
            // 拼 index 的主路径与备用路径
            var mainUrl = UrlUtils.AppendPath(_serverConfig.CdnList[0].Url, packCfg.IndexFile);
            var backupUrls = new List<string>();
            for (var i = 1; i < _serverConfig.CdnList.Count; i++)
            {
                backupUrls.Add(UrlUtils.AppendPath(_serverConfig.CdnList[i].Url, packCfg.IndexFile));
            }

            // 本地去处：launcherDownload/{pack}/{version}/{index}
            var dst = Path.Combine(dir, LAUNCHER_DOWNLOAD, pack, packCfg.Version, KRResourceConfig.INDEX_FILE_NAME);

            List<string> files = null;
            // The callback may complete later or on another thread. The event lets this method
            // block until it does.
            using var done = new System.Threading.ManualResetEventSlim(false);
            KRResourceHelper.GetFileIndexInfo(
                dst,
                mainUrl,
                backupUrls,
                packCfg.IndexFileMd5,
                (succ, indexFile, errCode, errMessage) =>
                {
                    try
                    {
                        if (succ && indexFile?.normalResource != null)
                        {
                            files = indexFile.normalResource
                                .Where(f => !string.IsNullOrEmpty(f.Path))
                                .Select(f => f.Path)
                                .ToList();
                        }
                        else
                        {
                            s_logger.LogWarning($"FilesOfPackFromServer index fetch failed for {pack}: {errCode} {errMessage}");
                        }
                    }
                    finally
                    {
                        // After a timeout, using disposes the event, so a late callback's Set
                        // throws ObjectDisposedException, which is swallowed.
                        try { done.Set(); } catch (ObjectDisposedException) { /* 超时后回调到达，忽略 */ }
                    }
                }, KRApplyType.Default);

            // The return value of Wait is ignored. On timeout, files is normally still null, so
            // the caller skips the pack.
            done.Wait(TimeSpan.FromSeconds(30));
            return files;
        }
        catch (Exception e)
        {
            s_logger.LogWarning($"FilesOfPackFromServer exception for {pack}: {e.Message}");
            return null;
        }
    }

    /// <summary>读取索引文件中的资源相对路径</summary>
    private List<string> ReadIndexFilePaths(string indexPath)
    {
        if (!File.Exists(indexPath))
        {
            return null;
        }

        try
        {
            // The pack index is parsed with the same record type used for LocalGameResources.json.
            var record = KRGameResourceRecord.Get(indexPath);
            if (record?.Resource != null)
            {
                return record.Resource
                    .Where(f => !string.IsNullOrEmpty(f.Path))
                    .Select(f => f.Path)
                    .ToList();
            }
        }
        catch (Exception e)
        {
            s_logger.LogWarning($"ReadIndexFilePaths failed {indexPath}: {e.Message}");
        }

        return null;
    }

    /// <summary>
    /// Returns normalized dirs with no case-insensitive duplicates. The current bundle's directory
    /// always comes first.
    /// </summary>
    private List<string> GetAllInstallDirs()
    {
        var dirs = new List<string>();
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add(string d)
        {
            var p = PathUtils.Normalize(d);
            if (set.Add(p))
            {
                dirs.Add(p);
            }
        }

        Add(KRGameInstallLocator.GetBundleInstallDir(_game, _bundleName));
        // A failed scan is ignored, so at least the current bundle's directory is returned.
        try
        {
            foreach (var name in KRGameInstallLocator.GetInstalledBundleNames(_game))
            {
                Add(KRGameInstallLocator.GetBundleInstallDir(_game, name));
            }
        }
        catch
        {
        }
        return dirs;
    }

    // ====================================================================
    // 文件 / 进程 / 路径工具
    // ====================================================================

    private void TryDeleteFile(string absPath, KRUninstallResult result)
    {
        try
        {
            if (File.Exists(absPath))
            {
                // Clears attributes such as read-only, which would otherwise make File.Delete
                // fail.
                File.SetAttributes(absPath, FileAttributes.Normal);
                File.Delete(absPath);
            }
        }
        catch (Exception e)
        {
            // Records the exception's HResult as the failure code.
            result.FailedFiles.Add(new KRUninstallFailedFile { Code = e.HResult, Path = absPath });
            s_logger.LogWarning($"delete file failed: {absPath}, {e.Message}");
        }
    }

    /// <summary>自底向上递归删除根目录下的空子目录。用于共享目录删除后清理遗留的空 pack 目录。</summary>
    private static void RemoveEmptyDirectories(string root)
    {
        try
        {
            if (!Directory.Exists(root))
            {
                return;
            }

            foreach (var sub in Directory.GetDirectories(root))
            {
                // Children are handled first, so a parent emptied by removing its children is
                // deleted in the same pass. Example: with a/b empty, b is removed, then a. Errors
                // are swallowed.
                RemoveEmptyDirectories(sub);
                try
                {
                    if (!Directory.EnumerateFileSystemEntries(sub).Any())
                    {
                        Directory.Delete(sub);
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    private static bool IsPathUnderDir(string baseDir, string path)
    {
        try
        {
            // An empty base resolves to the current directory.
            var root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            if (!Path.EndsInDirectorySeparator(root))
            {
                // The trailing separator stops "C:\Game" from matching "C:\GameOther\x". The
                // comparison ignores case.
                root += Path.DirectorySeparatorChar;
            }
            var full = Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // An invalid path counts as outside, so the file is skipped.
            return false;
        }
    }

    private static bool PathEquals(string a, string b)
    {
        return string.Equals(PathUtils.Normalize(a), PathUtils.Normalize(b), StringComparison.OrdinalIgnoreCase);
    }

    private static void RunProcessAndWait(string exePath, int timeoutMs)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = exePath,
                WorkingDirectory = Path.GetDirectoryName(exePath) ?? "",
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var p = Process.Start(psi);
            // Process.Start may return null, for example when no new process is started. Errors
            // from Kill are ignored.
            if (p != null && !p.WaitForExit(timeoutMs))
            {
                s_logger.LogWarning($"clearThirdParty timeout, killing: {exePath}");
                try { p.Kill(); } catch { }
            }
        }
        catch (Exception e)
        {
            s_logger.LogWarning($"RunProcessAndWait failed {exePath}: {e.Message}");
        }
    }
}
