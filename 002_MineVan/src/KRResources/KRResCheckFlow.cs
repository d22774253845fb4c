/*
 * Checks installed game resources against the origin index files of their download packs and
 * reports progress and a final result through callbacks supplied by the caller. Exec first checks
 * the installed and server configuration. If the installed bundle version equals the server's
 * primary version, it reads the key-file list and the experiment switches. It then fetches each
 * pack's origin index in parallel under a 4-second timeout, merges whatever arrived, and hands the
 * merged file list to a chunk-check task. Fetch failure or timeout, missing server config, a null
 * update info and a version mismatch all end in a success result with NO_ERROR. A missing
 * installed config and any caught exception report failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MineVan.KRTrack;
using KRLogModule;
using KRSharedUtils;
using KRTrackReportModule;

namespace KRResources
{
    public class KRResCheckFlow
    {
        /// <summary>
        /// Receives a percent value; OnProgressCallback throttles these calls by time, except for
        /// 100, which is always forwarded.
        /// </summary>
        public delegate void ResCheckProgressCallback(int progressPercent);

        /// <summary>
        /// The path argument is KRResourceConfig.LAUNCHER_DOWNLOAD_CONFIG when the installed config
        /// is missing, null for every skip or exception, and whatever the chunk-check task supplies
        /// otherwise.
        /// </summary>
        public delegate void ResCheckResultCallback(bool success, int errCode, string errMessage, string path);


        /// <summary>
        /// Logger categorised under this class.
        /// </summary>
        private readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRResCheckFlow>();


        /// <summary>
        /// Supplies the directories, bundle name and server config used by every stage of the
        /// check.
        /// </summary>
        private KRResourceConfig _configManager;
        /// <summary>
        /// Read only for the progress notification interval.
        /// </summary>
        private KRResUpdateModule _resUpdateModule;

        /// <summary>
        /// Set by each Exec call and read by OnProgressCallback, so a second Exec on the same
        /// instance redirects progress from the first.
        /// </summary>
        private ResCheckProgressCallback _progressCallback;
        /// <summary>
        /// Unix milliseconds of the last forwarded progress; it starts at 0, so the first progress
        /// call always passes the interval test.
        /// </summary>
        private long _lastNotifyProgressTime;
        /// <summary>
        /// Last forwarded percent, used only to avoid logging the same value twice.
        /// </summary>
        private int _lastNotifyProgress;
        /// <summary>
        /// Set by each Exec call; every outcome of the flow is delivered through OnResultCallback
        /// into this field.
        /// </summary>
        private ResCheckResultCallback _resultCallback;

        public KRResCheckFlow(KRResourceConfig configManager, KRResUpdateModule module)
        {
            _configManager = configManager;
            _resUpdateModule = module;
        }

        /// <summary>
        /// Builds a tracking event whose game context is derived from the same resource config, so
        /// every report carries the current bundle's context.
        /// </summary>
        private KRTrackReportEvent CreateTrackEvent(int eventId, string eventName,
            Dictionary<string, object> payload)
        {
            return new KRTrackReportEvent(eventId, eventName, payload,
                KRTrackGameContextFactory.FromResourceConfig(_configManager));
        }

        /*
         * 分版本检查资源正确性
         */
        public void Exec(KRUpdateInfo updateInfo, ResCheckProgressCallback progressCallback,
            ResCheckResultCallback resultCallback)
        {
            // Stored before the try block so that the catch at the end can still report an
            // exception through the caller's callback.
            _progressCallback = progressCallback;
            _resultCallback = resultCallback;

            try
            {
                // With no update info there is nothing to compare against, so the check is skipped
                // as a success rather than blocking.
                if (updateInfo == null)
                {
                    OnResultCallback(true, KRResourceError.NO_ERROR, "Skip Res Check, Because Get Update Info Null",
                        null);
                    return;
                }

                string gameDirPath = _configManager.ResDirPath;
                KRGameServerConfig gameServerConfig = _configManager.KRGameServerConfig;
                // installedConfig may be null, hence the null-conditional when reading the bundle
                // entry.
                KRInstalledConfig installedConfig = KRInstalledConfig.Get(_configManager.InstalledConfigFilePath);
                BundleInstalledInfo bundleInstalledInfo = installedConfig?.GetBundle(_configManager.BundleName);
                // Missing installed data is the only pre-check that reports failure, pointing the
                // caller at the launcher download config.
                if (installedConfig == null || bundleInstalledInfo == null)
                {
                    _logger.LogError("Key File Not Exist, Need Repair");
                    OnResultCallback(false, KRResourceError.CHUNK_CHECK_ERROR_FILE_NOT_EXIST, "Key File Not Exist",
                        KRResourceConfig.LAUNCHER_DOWNLOAD_CONFIG);
                }
                else if (gameServerConfig == null)
                {
                    _logger.LogWarning("Skip Res Check, Because Get Server Config Fail");
                    OnResultCallback(true, KRResourceError.NO_ERROR, "Skip Res Check, Because Get Server Config Fail",
                        null);
                }
                else if (gameServerConfig.GetPrimaryVersion(_configManager.BundleName) == bundleInstalledInfo.Version)
                {
                    // Reached only when the installed version equals the server's primary version.
                    // A zero switch leaves keyFileCheckList empty, so the task gets no key files;
                    // any nonzero value copies the server list.
                    int resCheckSwitch = gameServerConfig.GetKeyFileCheckSwitch(_configManager.BundleName);
                    List<string> packInstalledFileChunkCheckList =
                        gameServerConfig.GetKeyFileCheckList(_configManager.BundleName);
                    List<string> keyFileCheckList = new List<string>();
                    if (resCheckSwitch != 0)
                    {
                        // Copies entry by entry into a new list, so the task receives a list
                        // separate from the one the server config returned.
                        for (int i = 0; i < packInstalledFileChunkCheckList.Count; i++)
                        {
                            keyFileCheckList.Add(packInstalledFileChunkCheckList[i]);
                        }
                    }

                    // The modify-time cache lives under this update's cache directory, so each
                    // update version keeps its own cache file.
                    string modifyTimeCacheFilePath = PathUtils.Combine(_configManager.ResCacheDirPath,
                        updateInfo.CacheDirName, KRResourceConfig.MODIFY_TIME_CACHE_FILE_NAME);
                    // The callback runs once, from whichever finalizes first: the timeout timer or
                    // the last completed index fetch.
                    GetAvailableOriginIndexFile(updateInfo,
                        (KRIndexFile indexFile, List<string> succeededPacks, List<string> failedPacks,
                            bool hasTimeout) =>
                        {
                            // Any merged index with resources starts the check, even when some
                            // packs failed and their files are absent from the list.
                            if (indexFile != null && indexFile.Resource != null)
                            {
                                if (failedPacks.Count > 0)
                                    _logger.LogWarning(
                                        $"ResCheck starts with partial indexes: BundleName={_configManager.BundleName}, CheckedPacks=[{string.Join(",", succeededPacks)}], SkippedPacks=[{string.Join(",", failedPacks)}], FileCount={indexFile.Resource.Count}");
                                // 校验开关配置
                                bool chunkCheckSwitch = true;
                                // These defaults apply when a key is missing or parsing throws.
                                int checkTimeout = 10;

                                bool fileSizeCheckSwitch = true;
                                string checkWhiteListConfig = "";
                                bool fileModifyTimeCheckSwitch = true;
                                // Values parsed before an exception are kept. For example, if the
                                // timeout value is not a number, chunkCheckSwitch keeps its parsed
                                // value while the size and modify-time switches stay true.
                                try
                                {
                                    Dictionary<string, string> experimentConfig =
                                        gameServerConfig
                                                .GetExperiment(_configManager.BundleName)["res_check"];
                                    if (experimentConfig != null &&
                                        experimentConfig.ContainsKey(KRGameServerConfig
                                                .EXPERIMENT_KEY_FILE_CHUNK_CHECK_SWITCH))
                                    {
                                        // Only the exact value 1 enables a switch; "0" or "2"
                                        // disable it, and a non-numeric value throws into the
                                        // catch below.
                                        chunkCheckSwitch = int.Parse(experimentConfig[
                                            KRGameServerConfig.EXPERIMENT_KEY_FILE_CHUNK_CHECK_SWITCH]) == 1;
                                    }

                                    if (experimentConfig != null &&
                                        experimentConfig.ContainsKey(KRGameServerConfig
                                                .EXPERIMENT_KEY_RES_VALID_CHECK_TIMEOUT))
                                    {
                                        // int.Parse throws on a non-numeric value, which leaves
                                        // checkTimeout at its default of 10 for this run.
                                        checkTimeout = int.Parse(
                                            experimentConfig[KRGameServerConfig
                                                .EXPERIMENT_KEY_RES_VALID_CHECK_TIMEOUT]);
                                    }

                                    if (experimentConfig != null &&
                                        experimentConfig.ContainsKey(KRGameServerConfig
                                                .EXPERIMENT_KEY_FILE_SIZE_CHECK_SWITCH))
                                    {
                                        fileSizeCheckSwitch = int.Parse(
                                            experimentConfig[KRGameServerConfig
                                                .EXPERIMENT_KEY_FILE_SIZE_CHECK_SWITCH]) == 1;
                                    }

                                    // The whitelist value is passed to the task as a raw string,
                                    // without parsing here.
                                    if (experimentConfig != null &&
                                        experimentConfig.ContainsKey(KRGameServerConfig
                                                .EXPERIMENT_KEY_FILE_CHECK_WHITE_LIST_CONFIG))
                                        checkWhiteListConfig = experimentConfig[
                                            KRGameServerConfig.EXPERIMENT_KEY_FILE_CHECK_WHITE_LIST_CONFIG];
                                    if (experimentConfig != null && experimentConfig.ContainsKey(
                                            KRGameServerConfig.EXPERIMENT_KEY_FILE_MODIFY_TIME_CHECK_SWITCH))
                                    {
                                        fileModifyTimeCheckSwitch = int.Parse(
                                            experimentConfig[KRGameServerConfig
                                                .EXPERIMENT_KEY_FILE_MODIFY_TIME_CHECK_SWITCH]) == 1;
                                    }
                                }
                                catch (Exception e)
                                {
                                    // Parse failures are only logged; the check goes on with
                                    // whatever values were set.
                                    _logger.LogWarning(
                                        $"Check Res Valid Server Config Parse Fail, ErrorCode: {e.HResult}, ErrorMessage: {e.Message}");
                                }

                                // Logs the effective configuration so a run's behaviour can be
                                // matched to its switches.
                                _logger.LogInformation(
                                    $"Res Valid Check Config: GameId={_configManager.GameExtInfo?.GameId}, BundleName={_configManager.BundleName}, FileChunkCheckSwitch: {chunkCheckSwitch}, TimeOut: {checkTimeout}, FileSizeCheckSwitch={fileSizeCheckSwitch}, FileModifyTimeCheckSwitch={fileModifyTimeCheckSwitch}, FileCheckWhiteListConfig=\"{checkWhiteListConfig}\"");
                                // Progress from the task goes through the throttle in
                                // OnProgressCallback, and its result goes straight to the caller's
                                // result callback.
                                KRFileChunkCheckTask chunkCheckTask = new KRFileChunkCheckTask(gameDirPath, modifyTimeCacheFilePath,
                                    keyFileCheckList, indexFile.Resource, checkTimeout, chunkCheckSwitch,
                                    fileSizeCheckSwitch, checkWhiteListConfig, fileModifyTimeCheckSwitch,
                                    (int progressPercent) =>
                                    {
                                        OnProgressCallback(progressPercent);
                                    }, (bool succ, int code, string msg, string path) =>
                                    {
                                        OnResultCallback(succ, code, msg, path);
                                    });
                                // Run is the last step on this path; this flow reports nothing
                                // further itself after it.
                                chunkCheckTask.Run();
                            }
                            else
                            {
                                // hasTimeout distinguishes a timer-driven finalize from one where
                                // every fetch completed without a usable index.
                                string skipMessage = hasTimeout
                                    ? "Skip Res Check, Because Get Origin File Index File Timeout"
                                    : "Skip Res Check, Because Get Origin File Index File Fail";
                                _logger.LogWarning(
                                    $"{skipMessage}, BundleName={_configManager.BundleName}, FailedPacks=[{string.Join(",", failedPacks)}]");
                                // 超时或者失败降级方案，跳过校验
                                OnResultCallback(true, KRResourceError.NO_ERROR,
                                    skipMessage, null);
                                // The same event id covers all skips; error_code 1 means timeout,
                                // 2 means fetch failure and 3 means version mismatch.
                                KRTrackReport.Report(CreateTrackEvent(40506, "starter_game_open_checkGameResources_error",
                                    new Dictionary<string, object>
                                    {
                                        ["error_code"] = hasTimeout ? 1 : 2,
                                        ["error_msg"] = hasTimeout
                                            ? "Get origin file index file timeout"
                                            : "Get origin file index file fail"
                                    }));
                            }
                        });
                }
                else
                {
                    // A version mismatch skips the check as a success, because the server's index
                    // lists would describe a different version.
                    _logger.LogWarning("Skip Res Check, Because Game Version Not Equals Server Version");
                    OnResultCallback(true, KRResourceError.NO_ERROR,
                        "Skip Res Check, Because Game Version Not Equals Server Version", null);
                    KRTrackReport.Report(CreateTrackEvent(40506, "starter_game_open_checkGameResources_error",
                        new Dictionary<string, object>
                        {
                            ["error_code"] = 3,
                            ["error_msg"] = "Game version not equals server version"
                        }));
                }
            }
            catch (Exception e)
            {
                // Exception HResult becomes the error code. Exceptions raised inside the index
                // callback reach this catch only if that callback runs before
                // GetAvailableOriginIndexFile returns.
                OnResultCallback(false, e.HResult, e.Message, null);
            }
        }

        /*
         * 获取原始下载包的index文件，用于降级校验
         */
        private void GetAvailableOriginIndexFile(KRUpdateInfo updateInfo,
            Action<KRIndexFile, List<string>, List<string>, bool> callback)
        {
            // With no packs, or with an empty CDN list, the callback fires at once with a null
            // index. Every pack name is listed as failed and hasTimeout is false, which leads to
            // the "fail" skip.
            var packs = updateInfo.PackUpdateInfos;
            if (packs == null || packs.Count == 0 || updateInfo.CdnList.Count == 0)
            {
                _logger.LogWarning(
                    $"ResCheck Origin Index unavailable: BundleName={_configManager.BundleName}, PackCount={packs?.Count ?? 0}, CdnCount={updateInfo.CdnList.Count}");
                callback(null, new List<string>(),
                    packs?.Select(pack => pack.PackName).ToList() ?? new List<string>(), false);
                return;
            }

            // results and completedResults are indexed by pack position and shared by all fetch
            // callbacks and the timer. results also serves as the lock object.
            var results = new KRIndexFile[packs.Count];
            var completedResults = new bool[packs.Count];
            var completedPacks = 0;
            // Guarded by the lock; once true, later fetch callbacks and the timer do nothing, so
            // the outer callback runs at most once.
            var finalized = false;
            // Declared first so FinalizeOriginIndexFetch, which the timer's own lambda calls, can
            // refer to it.
            KRTimeoutHelper timerHelper = null;
            // Fail-soft fallback that lets the main ResCheck proceed with whatever origin indexes arrived first.
            timerHelper = new KRTimeoutHelper(TimeSpan.FromSeconds(4), () =>
            {
                FinalizeOriginIndexFetch(true);
            });
            // Started before any fetch is issued, so the 4 seconds cover all packs together, not
            // each pack separately.
            timerHelper.Start();
            string[] requiredTags = _configManager.ResolveRequiredTags();

            for (int i = 0; i < packs.Count; i++)
            {
                // Copied into a per-iteration local because the for variable is shared across
                // iterations; capturing i would make late callbacks see its final value.
                int packIndex = i;
                var packInfo = packs[packIndex];
                // CDN 0 gives the primary URL and the rest become fallbacks. For example, with 3
                // CDNs, urls holds the entries built from CdnList[1] and CdnList[2].
                var url = UrlUtils.AppendPath(updateInfo.CdnList[0].Url, packInfo.OriginIndexFile);
                var urls = new List<string>();
                for (int cdnIndex = 1; cdnIndex < updateInfo.CdnList.Count; cdnIndex++)
                {
                    urls.Add(UrlUtils.AppendPath(updateInfo.CdnList[cdnIndex].Url, packInfo.OriginIndexFile));
                }

                // Each pack's origin index is cached under its own pack cache directory and
                // checked against the expected MD5.
                KRResourceHelper.GetFileIndexInfo(
                    PathUtils.Combine(_configManager.GetPackCacheDirPath(packInfo.PackName),
                        packInfo.CacheDirName, KRResourceConfig.ORIGIN_INDEX_FILE_NAME), url, urls,
                    packInfo.OriginIndexFileMd5,
                    (succ, indexFile, errCode, errMessage) =>
                    {
                        bool allCompleted;
                        lock (results)
                        {
                            // Callbacks arriving after a timeout finalize are dropped, so a late
                            // index never changes a result that has already been reported.
                            if (finalized)
                                return;
                            // A pack counts as completed whether it succeeded or failed, so
                            // allCompleted can become true even when every fetch failed.
                            completedResults[packIndex] = true;
                            completedPacks++;
                            // An index with a null Resource is treated as a failure even when succ
                            // is true.
                            if (succ && indexFile?.Resource != null)
                            {
                                results[packIndex] = indexFile;
                            }
                            else
                            {
                                _logger.LogWarning(
                                    $"ResCheck Origin Index fetch failed: BundleName={_configManager.BundleName}, PackName={packInfo.PackName}, Url={url}, ErrorCode={errCode}, ErrorMessage={errMessage}");
                            }

                            // The count is read inside the lock, but finalize is called after the
                            // lock is released. Finalize takes the lock again and rechecks
                            // finalized, so a timeout racing the last completion still produces
                            // one callback.
                            allCompleted = completedPacks == packs.Count;
                        }

                        if (allCompleted)
                        {
                            FinalizeOriginIndexFetch(false);
                        }
                    }, KRApplyType.Default, requiredTags);
            }

            // Shared by the timer path (hasTimeout true) and the all-completed path (hasTimeout
            // false).
            void FinalizeOriginIndexFetch(bool hasTimeout)
            {
                // Snapshot packs whose index arrived and keep the rest as skipped for this degraded fallback run.
                List<string> succeededPacks;
                List<string> failedPacks;
                KRIndexFile mergedIndexFile;
                lock (results)
                {
                    if (finalized)
                        return;
                    // Set before building the lists so that any caller arriving later returns at
                    // the check above.
                    finalized = true;

                    succeededPacks = new List<string>();
                    failedPacks = new List<string>();
                    for (int packIndex = 0; packIndex < packs.Count; packIndex++)
                    {
                        if (results[packIndex]?.Resource != null)
                        {
                            succeededPacks.Add(packs[packIndex].PackName);
                            continue;
                        }

                        failedPacks.Add(packs[packIndex].PackName);
                        // Timeout warnings go only to packs still in flight, because completed
                        // failures were already logged by their fetch callback.
                        if (hasTimeout && !completedResults[packIndex])
                        {
                            _logger.LogWarning(
                                $"ResCheck Origin Index fetch timeout: BundleName={_configManager.BundleName}, PackName={packs[packIndex].PackName}, OriginIndexFile={packs[packIndex].OriginIndexFile}");
                        }
                    }

                    // With no successful pack the merged index is null, which sends the callback
                    // to its skip branch.
                    mergedIndexFile = succeededPacks.Count > 0 ? MergeOriginIndexFiles(results, packs) : null;
                }

                // The timer is stopped and disposed outside the lock.
                timerHelper?.Finish();
                timerHelper?.Stop();
                timerHelper?.Dispose();
                // For example, with 3 packs and 2 succeeded the mode is Partial; with all 3 it is
                // Full; with none it is Skipped.
                string checkMode =
                    succeededPacks.Count == 0 ? "Skipped" : failedPacks.Count == 0 ? "Full" : "Partial";
                _logger.LogInformation(
                    $"ResCheck Index summary: BundleName={_configManager.BundleName}, TotalPacks={packs.Count}, SucceededPacks=[{string.Join(",", succeededPacks)}], FailedPacks=[{string.Join(",", failedPacks)}], CheckMode={checkMode}");
                // Invoked outside the lock, so the chunk-check work it starts does not hold the
                // shared lock.
                callback(mergedIndexFile, succeededPacks, failedPacks, hasTimeout);
            }
        }

        /// <summary>
        /// Merges by file path in pack order, so when two packs list the same path, the later
        /// pack's entry wins. For example, if pack 0 and pack 2 both have a.dat, the pack 2 entry
        /// is kept.
        /// </summary>
        private static KRIndexFile MergeOriginIndexFiles(KRIndexFile[] indexFiles, List<KRPackUpdateInfo> packs)
        {
            var resourceMap = new Dictionary<string, KRFileInfo>();
            for (int fileIndex = 0; fileIndex < indexFiles.Length; fileIndex++)
            {
                var indexFile = indexFiles[fileIndex];
                if (indexFile?.Resource == null)
                    continue;
                // Remember the owning pack on each file entry so failures can still be attributed during degraded execution.
                string packName = fileIndex < packs.Count ? packs[fileIndex].PackName : "";
                foreach (var fileInfo in indexFile.Resource)
                {
                    // Tags the existing file entries in place instead of copying them.
                    fileInfo.SourcePackName = packName;
                    resourceMap[fileInfo.Path] =
                        fileInfo;
                }
            }

            // Builds a fresh index whose normalResource holds the merged entries.
            return new KRIndexFile(KRApplyType.Default)
                { normalResource = resourceMap.Values.ToList() };
        }

        /// <summary>
        /// Forwards progress only when more than the module's notify interval has passed since the
        /// last forward, or when the value is 100. For example, with a 500 ms interval, calls at
        /// 100 ms and 300 ms after a forward are dropped and a call at 600 ms passes.
        /// </summary>
        private void OnProgressCallback(int percent)
        {
            long curMillis = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            if (curMillis - _lastNotifyProgressTime > _resUpdateModule.GetProgressNotifyIntervalMillis() ||
                percent == 100)
            {
                // Logs only changed values, while the callback below still fires for a repeated
                // value once the interval has passed.
                if (_lastNotifyProgress != percent)
                {
                    _logger.LogInformation("ResCheck Progress: " + percent);
                }

                _progressCallback?.Invoke(percent);
                // Updated only when a notification passes, so dropped calls do not reset the
                // interval.
                _lastNotifyProgressTime = curMillis;
                _lastNotifyProgress = percent;
            }
        }

        /// <summary>
        /// Does nothing if no result callback was given.
        /// </summary>
        private void OnResultCallback(bool success, int errCode, string errMessage, string path)
        {
            _resultCallback?.Invoke(success, errCode, errMessage, path);
        }
    }
}
