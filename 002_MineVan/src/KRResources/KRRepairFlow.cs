/*
 * Repairs an installed resource directory by comparing local files against the origin index and
 * replacing the files that fail the check. Exec checks the update info and server config, then
 * fetches the origin index: one file, or one per pack merged into one when there are several
 * packs. Control then passes through a chain of callbacks: GetFileIndexInfoCB starts the file
 * check, CheckFileResultCB deletes and re-downloads wrong files, OnDownloadStateChanged moves them
 * into place, and OnRepairCompleteChanged runs directory checks before OnPostDirectoryChecked
 * writes the installed config. Progress from every phase goes through one throttled reporter. The
 * task fields are built on the first pass and reused by later runs, and Pause and Resume reach
 * only the download task.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MineVan.KRGameProcess;
using MineVan.KRTrack;
using KRDownloader;
using KRLogModule;
using KRSharedUtils;

namespace KRResources
{
    /// <summary>
    /// Holds the state of one repair run in fields that the chained callbacks read and write, so a
    /// later step depends on the fields an earlier callback has set.
    /// </summary>
    public class KRRepairFlow
    {
        /// <summary>
        /// Receives the final result. Failures may come from any step; success comes from
        /// OnPostDirectoryChecked.
        /// </summary>
        public delegate void RepairCompleteCallback(KRUpdateResult updateResult);
        /// <summary>
        /// In this class the state argument is KRRepairState.CHECK, DOWNLOADING,
        /// CHECK_DOWNLOADED_FILE or MOVE, depending on which phase produced the progress.
        /// </summary>
        public delegate void RepairProgressCallback(int state, KRUpdateProgressInfo progressInfo);

        private KRResourceConfig _configManager;
        private KRResUpdateModule _resUpdateModule;
        private RepairProgressCallback _repairProgressCallback;
        private RepairCompleteCallback _repairCompleteCallback;
        /// <summary>
        /// Assigned in Exec only after the null check. Every later callback reads this field rather
        /// than the Exec parameter.
        /// </summary>
        private KRUpdateInfo _updateInfo;

        /// <summary>
        /// Kept from the file check so the move step knows which files to move after the download
        /// finishes.
        /// </summary>
        private List<KRFileInfo> _wrongFileInfos;
        /// <summary>
        /// The three task fields below are created only while null. A second run on the same
        /// instance reruns the task objects built by the first run.
        /// </summary>
        private KRCheckFileTask _checkFileTask;
        private KRResourcesDownloadTask _resourcesDownloadTask;
        private KRMoveFileTask _moveFileTask;
        private KRDirectoryCheckTask _checkDirectoryTask;
        /// <summary>
        /// Reset before each download run and set once the byte count reaches _totalSize. It gates
        /// the MD5-check progress, so that progress is shown only after downloading.
        /// </summary>
        private bool _isResourcesDownloadComplete = false;
        /// <summary>
        /// The single or merged origin index, handed to the directory check after a successful
        /// repair.
        /// </summary>
        private KRIndexFile _indexFile;
        private readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRRepairFlow>();
        /// <summary>
        /// These three fields drive throttling in OnRepairProgressChanged. The initial state of -1
        /// lets the first notification pass the state-changed test.
        /// </summary>
        private long _lastNotifyProgressTime = 0;
        private int _lastNotifyState = -1;
        private int _lastNotifyProgress = 0;
        /// <summary>
        /// Times the phase from the start of the index fetch to the end of the file check.
        /// </summary>
        private Stopwatch _repairCheckCostWatch;
        /// <summary>
        /// Times the final config write and completion callback for the success report.
        /// </summary>
        private Stopwatch _repairSuccCostWatch;
        /// <summary>
        /// Sum of the sizes of the wrong files, used as the denominator of the download percentage.
        /// </summary>
        private long _totalSize;
        /// <summary>
        /// Offset added to the bytes received in OnDownloadProgressChanged.
        /// </summary>
        private long _completedSizeBeforeDownload;
        /// <summary>
        /// Cache root that the download writes into. The move step uses it as the base for its
        /// source directories.
        /// </summary>
        private string _downloadBaseDestPath = "";
        /// <summary>
        /// Exact-path rules, normalized to forward slashes without a leading slash, compared
        /// ignoring case.
        /// </summary>
        private readonly HashSet<string> _repairFileCheckWhiteList = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Directory-prefix rules, each stored with exactly one trailing "/".
        /// </summary>
        private readonly HashSet<string> _repairDirectoryCheckWhiteList = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only stores its dependencies; no work starts until Exec.
        /// </summary>
        public KRRepairFlow(KRResourceConfig configManager, KRResUpdateModule module)
        {
            _configManager = configManager;
            _resUpdateModule = module;
        }

        /// <summary>
        /// Before Exec has stored update info, the tracking context comes from the resource config
        /// alone. After that, it is built from the config and the update info.
        /// </summary>
        private KRTrackReportEvent CreateTrackEvent(int eventId, string eventName, Dictionary<string, object> payload)
        {
            var gameContext = _updateInfo == null
                ? KRTrackGameContextFactory.FromResourceConfig(_configManager)
                : KRTrackGameContextFactory.FromUpdateInfo(_configManager, _updateInfo);
            return new KRTrackReportEvent(eventId, eventName, payload, gameContext);
        }

        /// <summary>
        /// Forwards progress only when the notify interval has passed, the state changed, or 100%
        /// is reached. For example, with a 1000 ms interval and a last notify at 5000, a same-state
        /// 40% call at 5600 is dropped and one at 6100 passes. Dropped calls leave the last-notify
        /// fields untouched.
        /// </summary>
        private void OnRepairProgressChanged(int state, KRUpdateProgressInfo progressInfo)
        {
            long cur = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            if (cur - _lastNotifyProgressTime > _resUpdateModule.GetProgressNotifyIntervalMillis() ||
                state != _lastNotifyState || progressInfo.ProgressPercentage == 100)
            {
                // A repeated percentage still reaches the callback, but it is logged only when it
                // changed.
                if (progressInfo.ProgressPercentage != _lastNotifyProgress)
                {
                    _logger.LogInformation("Repair Progress: " + progressInfo.CompletedSize + "/" +
                                        progressInfo.TotalSize + ", Percent: " + progressInfo.ProgressPercentage);
                }
                _repairProgressCallback?.Invoke(state, progressInfo);
                _lastNotifyProgressTime = cur;
                _lastNotifyState = state;
                _lastNotifyProgress = progressInfo.ProgressPercentage;
            }
        }

        /// <summary>
        /// Final step of a successful repair. It clears the bundle state, records pack versions,
        /// reports the result, then sends the success tracking event with the elapsed time of this
        /// step.
        /// </summary>
        private void OnPostDirectoryChecked(int repairState)
        {
            // A second repair on this instance restarts the timer from zero instead of adding to
            // the earlier time.
            if (_repairSuccCostWatch == null)
            {
                _repairSuccCostWatch = new Stopwatch();
                _repairSuccCostWatch.Start();
            }
            else
            {
                _repairSuccCostWatch.Stop();
                _repairSuccCostWatch.Reset();
                _repairSuccCostWatch.Restart();
            }

            try
            {
                // Writing an empty State clears the STATE_REPAIRING mark that CheckFileResultCB
                // saved before any file was touched.
                KRInstalledConfig config = KRInstalledConfig.GetOrCreate(_configManager.InstalledConfigFilePath, _configManager.ResId);
                config.UpdateBundleFromUpdateInfo(_updateInfo);
                config.GetOrCreateBundle(_updateInfo.BundleName).State = "";
                KRInstalledConfig.Save(config, _configManager.InstalledConfigFilePath);

                // Update per-pack versions
                if (_updateInfo.PackUpdateInfos != null)
                    foreach (var pkg in _updateInfo.PackUpdateInfos)
                        _configManager.WritePackVersion(pkg.PackName, pkg.Version);
            }
            catch (Exception e)
            {
                // A failure while saving config becomes a FAIL result with the exception's
                // HResult, and the success tracking event is skipped.
                _repairCompleteCallback?.Invoke(new KRUpdateResult { Success = false, ErrorCode = e.HResult, ErrorMessage = e.Message, State = KRRepairState.FAIL });
                return;
            }
            // The completion callback runs before the timer stops, so the reported time includes
            // the callback.
            _repairCompleteCallback?.Invoke(new KRUpdateResult { Success = true, State = repairState });

            // The watch was started at the top of this method, so this branch runs after a
            // successful save.
            if(_repairSuccCostWatch != null && _repairSuccCostWatch.IsRunning)
            {
                _repairSuccCostWatch.Stop();
                KRTrackReportModule.KRTrackReport.Report(CreateTrackEvent(
                    KRReportEvent.kEventIdDownloadSuccess,
                    KRReportEvent.kEventDownloadSuccess,
                    new Dictionary<string, object>
                    {
                        {KRReportEvent.kDownloadType, KRReportEvent.kDownloadTypeFix},
                        {KRReportEvent.kDiskProperties, _configManager.DiskType},
                        {KRReportEvent.kTimeConsumingProcess, $"{_repairSuccCostWatch.ElapsedMilliseconds}" }
                    }
                ));
            }
        }

        /// <summary>
        /// Only a successful COMPLETE_CHECK_ALL_VALID or COMPLETE result goes on to the directory
        /// check; any other result, including download failures, is forwarded unchanged.
        /// </summary>
        private void OnRepairCompleteChanged(KRUpdateResult updateResult)
        {
            if (updateResult.Success && (updateResult.State == KRRepairState.COMPLETE_CHECK_ALL_VALID || updateResult.State == KRRepairState.COMPLETE))
            {
                var dirPath = _configManager.ResDirPath;
                // With no directory check entries, the task is skipped and the incoming state is
                // passed straight to OnPostDirectoryChecked.
                var dirCheckEntries = KRResourceHelper.GetDirectoryCheckEntries(_configManager);
                if (dirCheckEntries != null && dirCheckEntries.Count > 0)
                {
                    // The callback sorts three cases. CheckFailed yields FAIL. NotNeedCheck after
                    // an all-valid check keeps COMPLETE_CHECK_ALL_VALID. Any other outcome, such
                    // as NotNeedCheck after a download, yields COMPLETE.
                    _checkDirectoryTask = new KRDirectoryCheckTask(dirPath, _indexFile, dirCheckEntries,
                        (checkState, cSharpErrorCode) =>
                        {
                            if (checkState == KRDirectoryCheckTask.CheckState.CheckFailed)
                            {
                                _repairCompleteCallback?.Invoke(new KRUpdateResult { Success = false, ErrorCode = cSharpErrorCode, State = KRRepairState.FAIL });
                                return;
                            }
                            else if (checkState == KRDirectoryCheckTask.CheckState.NotNeedCheck && updateResult.State == KRRepairState.COMPLETE_CHECK_ALL_VALID)
                            {
                                OnPostDirectoryChecked(KRRepairState.COMPLETE_CHECK_ALL_VALID);
                                return;
                            }
                            OnPostDirectoryChecked(KRRepairState.COMPLETE);
                        });
                    // A new directory check task is built on every successful result rather than
                    // reused like the other tasks.
                    _checkDirectoryTask.Run();
                }
                else
                {
                    OnPostDirectoryChecked(updateResult.State);
                }
                return;
            }
            _repairCompleteCallback?.Invoke(updateResult);
        }

        /// <summary>
        /// Starts a repair. The callbacks are replaced on every call, and each early exit reports a
        /// FAIL result through OnRepairCompleteChanged.
        /// </summary>
        public void Exec(KRUpdateInfo updateInfo, RepairProgressCallback onRepairProgressChanged, RepairCompleteCallback onRepairCompleted)
        {
            _repairProgressCallback = onRepairProgressChanged;
            _repairCompleteCallback = onRepairCompleted;

            try
            {
                // Checked before _updateInfo is assigned, so a null argument leaves any earlier
                // update info in the field.
                if(updateInfo == null)
                {
                    OnRepairCompleteChanged(new KRUpdateResult{
                        Success = false,
                        ErrorCode = KRResourceError.UPDATE_FLOW_RES_STATE_EMPTY,
                        ErrorMessage = "KRUpdateFlow.Exec, resStateInfo is empty",
                        State = KRRepairState.FAIL
                    });
                    return;
                }
                _updateInfo = updateInfo;
                var serverConfig = _configManager.KRGameServerConfig;
                if (serverConfig == null)
                {
                    _logger.LogWarning("Repair failed, Because Get Server Config Fail");
                    OnRepairCompleteChanged(new KRUpdateResult{
                        Success = false, 
                        ErrorCode = KRResourceError.REPAIR_FLOW_WITHOUT_GAME_SERVER_CONFIG, 
                        ErrorMessage = "KRRepairFlow.Exec, null KRGameServerConfig", 
                        State = KRRepairState.FAIL
                    });
                    return;
                }

                // A server config without a primary version is rejected with its own error code,
                // separate from a missing config.
                if (serverConfig.GetPrimaryVersion() == null)
                {
                    _logger.LogWarning("Repair failed, Because Get Server Config version Fail");
                    OnRepairCompleteChanged(new KRUpdateResult
                    {
                        Success = false,
                        ErrorCode = KRResourceError.REPAIR_FLOW_WITH_WRONG_GAME_SERVER_CONFIG,
                        ErrorMessage = "KRRepairFlow.Exec, KRGameServerConfig wrong",
                        State = KRRepairState.FAIL
                    });
                    return;
                }

                // The check-begin event is sent only after both config checks pass.
                KRTrackReportModule.KRTrackReport.Report(CreateTrackEvent(
                    KRReportEvent.kEventIdRepairCheckBegin,
                    KRReportEvent.kEventRepairCheckBegin,
                    new Dictionary<string, object>
                    {
                        {KRReportEvent.kDownloadType, KRReportEvent.kDownloadTypeFix},
                        {KRReportEvent.kDiskProperties, _configManager.DiskType}
                    }
                ));

                // This timer is stopped in CheckFileResultCB, so it covers the index fetch and the
                // file check together.
                if (_repairCheckCostWatch == null)
                {
                    _repairCheckCostWatch = new Stopwatch();
                    _repairCheckCostWatch.Start();
                }
                else
                {
                    _repairCheckCostWatch.Stop();
                    _repairCheckCostWatch.Reset();
                    _repairCheckCostWatch.Restart();
                }

                // Single-pack: download one indexFile.
                // Multi-pack: download indexFile per PackUpdateInfo, then merge.
                if (updateInfo.PackUpdateInfos != null && updateInfo.PackUpdateInfos.Count > 1)
                {
                    // More than one pack takes the merge path. A null list, an empty list or a
                    // single pack takes the branch below.
                    GetMultiPackOriginIndexFile(updateInfo, GetFileIndexInfoCB);
                }
                else
                {
                    string originIndexFilePath;
                    try
                    {
                        // A null or empty PackUpdateInfos throws on this index. The catch below
                        // turns that into a FAIL result carrying the exception's HResult.
                        var pkg = updateInfo.PackUpdateInfos[0];
                        // The path is pack cache dir / update-level CacheDirName / origin index
                        // name. The multi-pack path uses each pack's own CacheDirName instead.
                        originIndexFilePath = PathUtils.Combine(
                            _configManager.GetPackCacheDirPath(pkg.PackName),
                            _updateInfo.CacheDirName,
                            KRResourceConfig.ORIGIN_INDEX_FILE_NAME);
                    }
                    catch (Exception e)
                    {
                        OnRepairCompleteChanged(new KRUpdateResult
                        {
                            Success = false, ErrorCode = e.HResult, ErrorMessage = e.Message, State = KRRepairState.FAIL
                        });
                        return;
                    }
                    // The first CDN is the primary URL. An empty CdnList throws here and is
                    // reported by the outer catch.
                    string originBaseUrl = updateInfo.CdnList[0].Url;
                    string originalIndexFile = updateInfo.PackUpdateInfos[0].OriginIndexFile;
                    string originalIndexFileMd5 = updateInfo.PackUpdateInfos[0].OriginIndexFileMd5;
                    string originIndexFileUrl = UrlUtils.AppendPath(originBaseUrl, originalIndexFile);
                    var altUrls = new List<string>();
                    // Every further CDN becomes an alternate URL in list order. With three CDNs,
                    // entries [1] and [2] give two alternates.
                    for (int i = 1; i < updateInfo.CdnList.Count; i++)
                    {
                        altUrls.Add(UrlUtils.AppendPath(updateInfo.CdnList[i].Url, originalIndexFile));
                    }
                    // The resolved tags are passed straight through to GetFileIndexInfo together
                    // with KRApplyType.Default.
                    var requiredTags = _configManager.ResolveRequiredTags();
                    KRResourceHelper.GetFileIndexInfo(originIndexFilePath, originIndexFileUrl, altUrls, originalIndexFileMd5, GetFileIndexInfoCB,
                        KRApplyType.Default, requiredTags, null);
                }
            }
            catch (Exception e)
            {
                // Any exception not caught by an inner handler ends the run with a FAIL result
                // carrying the exception's HResult and message.
                OnRepairCompleteChanged(new KRUpdateResult{Success = false, ErrorCode = e.HResult, ErrorMessage = e.Message, State = KRRepairState.FAIL});
            }
        }

        /// <summary>
        /// Multi-pack repair — download origin indexFile per pack, then merge.
        /// </summary>
        private void GetMultiPackOriginIndexFile(KRUpdateInfo updateInfo, KRResourceHelper.IndexFileCallbackDelegate callback)
        {
            // Only reached when the count is above one, so the list is non-null here.
            var packs = updateInfo.PackUpdateInfos!;
            int totalPacks = packs.Count;
            int completedPacks = 0;
            bool hasError = false;
            // Results are stored by pack position, so the merge follows PackUpdateInfos order
            // whatever order the downloads finish in.
            var results = new KRIndexFile[totalPacks];
            string[] requiredTags = _configManager.ResolveRequiredTags();

            for (int i = 0; i < totalPacks; i++)
            {
                // Copied per iteration so each callback records into its own slot.
                int packIndex = i;
                KRPackUpdateInfo packInfo = packs[packIndex];

                string originIndexFileUrl = UrlUtils.AppendPath(updateInfo.CdnList[0].Url, packInfo.OriginIndexFile);
                var altUrls = new List<string>();
                for (int k = 1; k < updateInfo.CdnList.Count; k++)
                {
                    altUrls.Add(UrlUtils.AppendPath(updateInfo.CdnList[k].Url, packInfo.OriginIndexFile));
                }

                KRResourceHelper.GetFileIndexInfo(
                    PathUtils.Combine(_configManager.GetPackCacheDirPath(packInfo.PackName), packInfo.CacheDirName, KRResourceConfig.ORIGIN_INDEX_FILE_NAME),
                    originIndexFileUrl, altUrls, packInfo.OriginIndexFileMd5,
                    (bool succ, KRIndexFile indexFile, int errCode, string errMessage) =>
                    {
                        // The lock serializes the callbacks around hasError, completedPacks and
                        // the results array.
                        lock (results)
                        {
                            // After the first failure, later callbacks return at once, so the
                            // failure is reported once and no merge happens.
                            if (hasError) return;
                            if (!succ)
                            {
                                hasError = true;
                                callback(false, null, errCode, $"Failed to download origin indexFile for pack #{packIndex} '{packInfo.PackName}': {errMessage}");
                                return;
                            }
                            results[packIndex] = indexFile!;
                            completedPacks++;
                            // The merge runs when the last success arrives. With 3 packs, the
                            // third successful callback merges and reports.
                            if (completedPacks == totalPacks)
                            {
                                var mergedIndexFile = MergeOriginIndexFiles(results, packs);
                                callback(true, mergedIndexFile, 0, "");
                            }
                        }
                    },
                    KRApplyType.Default, requiredTags);
            }
        }

        /// <summary>
        /// Merge multiple origin indexFiles into one.
        /// </summary>
        private KRIndexFile MergeOriginIndexFiles(KRIndexFile?[] indexFiles, List<KRPackUpdateInfo> packs)
        {
            // Keyed on Path with the default case-sensitive comparer. A later pack replaces an
            // earlier entry: if packs 0 and 1 both list "a/b.dat", pack 1's entry survives, tagged
            // with pack 1's name.
            var fileMap = new Dictionary<string, KRFileInfo>();
            for (int i = 0; i < indexFiles.Length; i++)
            {
                var indexFile = indexFiles[i];
                // A missing index or one without resources adds nothing.
                if (indexFile?.Resource == null) continue;
                // The name comes from the pack at the same position; with no such pack it becomes
                // "".
                string packName = (packs != null && i < packs.Count) ? packs[i].PackName : "";
                foreach (var file in indexFile.Resource)
                {
                    // This tags the file objects in place. The tag later routes the file's
                    // download and move to its pack's cache directory.
                    file.SourcePackName = packName;
                    fileMap[file.Path] = file; // last pack wins on conflict
                }
            }
            return new KRIndexFile(KRApplyType.Default) { normalResource = fileMap.Values.ToList() };
        }

        /// <summary>
        /// Receives the single or merged index. A failure or a null Resource list gives a FAIL
        /// result typed as an index-file error that keeps the caller's errCode.
        /// </summary>
        private void GetFileIndexInfoCB(bool succ, KRIndexFile indexFile, int errCode, string errMessage)
        {
            if(!succ || indexFile?.Resource == null)
            {
                _logger.LogWarning("Repair failed, Because Get Origin File Index File Fail");
                OnRepairCompleteChanged(new KRUpdateResult{
                    Success = false, 
                    ErrorCode = errCode, 
                    ErrorMessage = "KRRepairFlow.Exec, Get Origin File Index File Fail", 
                    ErrorType = KRUpdateResult.ERROR_TYPE_GET_INDEX_FILE_ERROR, 
                    State = KRRepairState.FAIL
                });
                return;
            }
            _indexFile = indexFile;

            // The check task is built only once. On later calls it reruns with the file list it
            // was first given.
            if (_checkFileTask == null)
            {
                var gameDirPath = _configManager.ResDirPath;
                
                var localIndexFilePath = PathUtils.Combine(_configManager.ResDirPath, KRResourceConfig.LOCAL_INDEX_FILE_NAME);
                // The installed-resource record is loaded only when the server config lists
                // exclude paths; otherwise null is passed.
                List<KRFileInfo> installedFileList = (_configManager.KRGameServerConfig?.GetResourcesExcludePath()?.Count > 0)
                    ? KRGameResourceRecord.Get(localIndexFilePath)?.Resource
                    : null;
                var remoteBundleFileList = _configManager.KRGameServerConfig?.GetResourcesExcludePath();
                var remoteBundleFileListNeedUpdate = _configManager.KRGameServerConfig?.GetResourcesExcludePathNeedUpdate();
                // Rules are reparsed from server config on each task build, then logged in
                // case-insensitive sorted order.
                ParseRepairFileCheckWhiteList();
                string repairFileWhiteListSummary = string.Join(", ", _repairFileCheckWhiteList
                    .OrderBy(rule => rule, StringComparer.OrdinalIgnoreCase)
                    .Select(rule => $"\"{rule}\""));
                string repairDirectoryWhiteListSummary = string.Join(", ", _repairDirectoryCheckWhiteList
                    .OrderBy(rule => rule, StringComparer.OrdinalIgnoreCase)
                    .Select(rule => $"\"{rule}\""));
                _logger.LogInformation(
                    $"Repair file check white list summary: GameId={_configManager.GameExtInfo?.GameId}, BundleName={_configManager.BundleName}, ExactFileRuleCount={_repairFileCheckWhiteList.Count}, DirectoryRuleCount={_repairDirectoryCheckWhiteList.Count}, ExactFileRules=[{repairFileWhiteListSummary}], DirectoryRules=[{repairDirectoryWhiteListSummary}]");

                List<KRFileInfo> checkFileInfos = _indexFile.Resource;
                // Filtering runs only when a rule exists. Whitelisted files are left out of the
                // check, so they can't be reported wrong or re-downloaded.
                if (_repairFileCheckWhiteList.Count > 0 || _repairDirectoryCheckWhiteList.Count > 0)
                {
                    if (checkFileInfos != null)
                    {
                        int originFileCount = checkFileInfos.Count;
                        checkFileInfos = checkFileInfos
                            .Where(fileInfo => !IsRepairFileCheckWhiteListed(fileInfo.Path))
                            .ToList();
                        _logger.LogInformation($"Repair file check white list applied, Origin={originFileCount}, AfterFilter={checkFileInfos.Count}");
                    }
                }

                _checkFileTask = new KRCheckFileTask(
                    gameDirPath,
                    checkFileInfos,
                    installedFileList,
                    remoteBundleFileList,
                    remoteBundleFileListNeedUpdate,
                    (completedSize, totalSize) =>
                    {
                        // The check phase reports KRRepairState.CHECK. A zero total reports 0%,
                        // which avoids a division by zero.
                        OnRepairProgressChanged(KRRepairState.CHECK, new KRUpdateProgressInfo
                        {
                            TotalSize = totalSize, CompletedSize = completedSize,
                            ProgressPercentage = totalSize == 0 ? 0 : (int)(completedSize * 100.0 / totalSize)
                        });
                    }, CheckFileResultCB);
            }
            // Starts the check. Its result arrives in CheckFileResultCB.
            _checkFileTask.Run();
        }

        /// <summary>
        /// Rebuilds both rule sets from the "repair" experiment of the current bundle. Rules are
        /// separated by ':', trimmed, and empty entries dropped. For example, " res/a.dat : Logs\ :
        /// /abs " gives the exact rule "res/a.dat" and the directory rule "Logs/", and ignores
        /// "/abs".
        /// </summary>
        private void ParseRepairFileCheckWhiteList()
        {
            // Cleared first, so a parse failure or empty text leaves no rules from a previous run.
            _repairFileCheckWhiteList.Clear();
            _repairDirectoryCheckWhiteList.Clear();

            string whiteListText = "";
            try
            {
                // An exception anywhere in this lookup is logged and leaves both rule sets empty.
                var repairExperiment = _configManager.KRGameServerConfig?
                    .GetExperiment(_configManager.BundleName)
                    .GetValueOrDefault("repair");
                if (repairExperiment != null &&
                    repairExperiment.ContainsKey(KRGameServerConfig.EXPERIMENT_KEY_REPAIR_FILE_CHECK_WHITE_LIST_CONFIG))
                {
                    whiteListText = repairExperiment[KRGameServerConfig.EXPERIMENT_KEY_REPAIR_FILE_CHECK_WHITE_LIST_CONFIG];
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning("Parse Repair File Check White List Config Fail, ErrorCode: " + e.HResult + ", ErrorMessage: " + e.Message);
                return;
            }
            _logger.LogInformation(
                $"Repair file check white list config: GameId={_configManager.GameExtInfo?.GameId}, BundleName={_configManager.BundleName}, RepairFileCheckWhiteListConfig=\"{whiteListText}\"");

            // Blank or missing text means no rules.
            if (string.IsNullOrWhiteSpace(whiteListText))
            {
                return;
            }

            foreach (string rule in whiteListText.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // Rules starting with a slash or backslash are dropped rather than normalized.
                if (rule.StartsWith('/') || rule.StartsWith('\\'))
                {
                    _logger.LogWarning("Ignore rooted repair file check white list rule: " + rule);
                    continue;
                }

                // Decided on the raw rule, because normalization only trims leading slashes, so
                // the trailing separator is still there to test.
                bool isDirectoryRule = rule.EndsWith('/') || rule.EndsWith('\\');
                string normalizedRule = NormalizeRepairCheckPath(rule);
                if (string.IsNullOrEmpty(normalizedRule))
                {
                    continue;
                }

                if (isDirectoryRule)
                {
                    // Trailing slashes are trimmed and one is added, so "Logs\" and "Logs//" both
                    // become "Logs/".
                    _repairDirectoryCheckWhiteList.Add(normalizedRule.TrimEnd('/') + "/");
                }
                else
                {
                    _repairFileCheckWhiteList.Add(normalizedRule);
                }
            }
        }

        /// <summary>
        /// Tests an exact case-insensitive match first, then every directory prefix. "logs\x.txt"
        /// normalizes to "logs/x.txt" and matches the rule "Logs/". The trailing slash keeps
        /// "Logsold/x.txt" from matching.
        /// </summary>
        private bool IsRepairFileCheckWhiteListed(string path)
        {
            if ((_repairFileCheckWhiteList.Count == 0 && _repairDirectoryCheckWhiteList.Count == 0) || string.IsNullOrEmpty(path))
            {
                return false;
            }

            string normalizedPath = NormalizeRepairCheckPath(path);
            if (_repairFileCheckWhiteList.Contains(normalizedPath))
            {
                return true;
            }

            foreach (string directoryRule in _repairDirectoryCheckWhiteList)
            {
                if (normalizedPath.StartsWith(directoryRule, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Converts backslashes to slashes and strips leading slashes only; case and trailing
        /// slashes are left as they are.
        /// </summary>
        private static string NormalizeRepairCheckPath(string path)
        {
            return path.Replace('\\', '/').TrimStart('/');
        }

        /// <summary>
        /// Handles the check result. A nonzero code fails at once. Otherwise it reports sizes,
        /// marks the bundle as repairing, and then ends as all-valid or starts the download.
        /// </summary>
        private void CheckFileResultCB(bool allFileValid, List<KRFileInfo> wrongFileInfos, int cSharpCode)
        {
            if (cSharpCode != 0)
            {
                OnRepairCompleteChanged(new KRUpdateResult
                {
                    Success = false, 
                    ErrorCode = cSharpCode, 
                    ErrorMessage = "KRRepairFlow.Exec, repair check throw except: " + cSharpCode, 
                    State = KRRepairState.FAIL
                });
                return;
            }

            if (_repairCheckCostWatch != null)
            {
                _repairCheckCostWatch.Stop();
            }
            // Reports 0 when the check timer was never created.
            var repairCheckCostTime = _repairCheckCostWatch == null ? 0 : _repairCheckCostWatch.ElapsedMilliseconds;

            // This sum feeds only the tracking event; _totalSize is summed again while building
            // downloads.
            long totalSize = 0;
            if (wrongFileInfos != null && wrongFileInfos.Count > 0)
            {
                foreach (var fileInfo in wrongFileInfos)
                {
                    totalSize += fileInfo.Size;
                }
            }

            var availableSize = KRUtils.KRDiskUtils.DiskAvailableSize(_configManager.ResDirPath);
            KRTrackReportModule.KRTrackReport.Report(CreateTrackEvent(
                KRReportEvent.kEventIdRepairCheckEnd,
                KRReportEvent.kEventRepairCheckEnd,
                new Dictionary<string, object>
                {
                    {KRReportEvent.kDownloadType, KRReportEvent.kDownloadTypeFix},
                    {KRReportEvent.kDiskProperties, _configManager.DiskType},
                    {KRReportEvent.kTimeConsumingProcess, repairCheckCostTime},
                    {KRReportEvent.kGameDownloadRequiredSpace, totalSize},
                    {KRReportEvent.kGameDecompressionRequiredSpace, 0},
                    {KRReportEvent.kDownloadDiskSpace, availableSize}
                }
            ));

            try
            {
                // The repairing mark is saved before any file is deleted and cleared again in
                // OnPostDirectoryChecked.
                KRInstalledConfig config = KRInstalledConfig.GetOrCreate(_configManager.InstalledConfigFilePath, _configManager.ResId);
                config.UpdateBundleFromUpdateInfo(_updateInfo);
                config.GetOrCreateBundle(_updateInfo.BundleName).State = KRInstalledConfig.STATE_REPAIRING;
                KRInstalledConfig.Save(config, _configManager.InstalledConfigFilePath);
            }
            catch(Exception e)
            {
                OnRepairCompleteChanged(new KRUpdateResult
                {
                    Success = false, ErrorCode = e.HResult, ErrorMessage = e.Message, State = KRRepairState.FAIL
                });
                return;
            }

            // With every file valid, no download or move runs.
            if (allFileValid)
            {
                OnRepairCompleteChanged(new KRUpdateResult {
                    Success = true, State = KRRepairState.COMPLETE_CHECK_ALL_VALID
                });
                return;
            }

            // 下载资源
            if (_resourcesDownloadTask == null)
            {
                if (_updateInfo == null)
                {
                    OnRepairCompleteChanged(new KRUpdateResult{
                        Success = false, 
                        ErrorCode = KRResourceError.REPAIR_FLOW_UPDATE_INFO_INVALID, 
                        ErrorMessage = "KRRepairFlow.Exec, updateInfo is empty", 
                        State = KRRepairState.FAIL
                    });
                    return;
                }

                // Saved for the move step that follows the download.
                _wrongFileInfos = wrongFileInfos;
                _totalSize = 0;
                List<KRDownloadInfo> downloadInfos = new List<KRDownloadInfo>();
                foreach(var fileInfo in wrongFileInfos)
                {
                    try{
                        // Each wrong file is deleted before downloading. A failed delete is
                        // logged, and the file is still counted and queued.
                        var filePath = PathUtils.Combine(_configManager.ResDirPath, fileInfo.Path);
                        if(File.Exists(filePath)){
                            File.Delete(filePath);
                        }
                    }catch(Exception e){
                        _logger.LogWarning("delete wrong game file throw exception", null, null, e);
                    }
                    _totalSize += fileInfo.Size;

                    // Route per pack: look up the file's pack and get its cache dir + CDN folder.
                    string packCacheDirPrefix = "";
                    string packDownloadFolder = "";
                    // Files whose SourcePackName is empty or matches no pack (names compared
                    // case-sensitively) use the plain transform below.
                    if (_updateInfo.PackUpdateInfos != null && _updateInfo.PackUpdateInfos.Count > 0
                        && !string.IsNullOrEmpty(fileInfo.SourcePackName))
                    {
                        var pkg = _updateInfo.PackUpdateInfos.Find(p => p.PackName == fileInfo.SourcePackName);
                        if (pkg != null)
                        {
                            // The relative cache prefix is "<pack>/<CacheDirName>". The move step
                            // rebuilds the same layout under _downloadBaseDestPath.
                            packCacheDirPrefix = PathUtils.Combine(fileInfo.SourcePackName, pkg.CacheDirName);
                            packDownloadFolder = PathUtils.Combine(pkg.OriginBaseUrl, pkg.OriginFolder);
                        }
                    }

                    var dlInfo = string.IsNullOrEmpty(packCacheDirPrefix)
                        ? KRResourceHelper.TransformFileInfoToDownloadInfo(fileInfo)
                        : KRResourceHelper.TransformFileInfoToDownloadInfoWithPackRouting(fileInfo, packCacheDirPrefix, packDownloadFolder);
                    downloadInfos.Add(dlInfo);
                }

                // The first pack supplies the default download folder for files with no pack
                // routing.
                var packInfo = _updateInfo.PackUpdateInfos.FirstOrDefault();
                if (packInfo == null)
                {
                    OnRepairCompleteChanged(new KRUpdateResult {
                        Success = false, ErrorCode = KRResourceError.UPDATE_FLOW_UPDATE_INFO_INVALID,
                        ErrorMessage = "PackUpdateInfos is empty (repair)", State = KRRepairState.FAIL });
                    return;
                }
                // Download destination root. The move records and the FAILED handler read it
                // through the field.
                _downloadBaseDestPath = _configManager.ResCacheDirPath;
                string finalDownloadFolder = PathUtils.Combine(packInfo.OriginBaseUrl, packInfo.OriginFolder);

                _resourcesDownloadTask = new KRResourcesDownloadTask(
                    _configManager,
                    _updateInfo.CdnList,
                    downloadInfos,
                    finalDownloadFolder,
                    _downloadBaseDestPath,
                    OnDownloadProgressChanged,
                    OnDownloadStateChanged);
                // MD5 progress is forwarded only after the download flag is set; see
                // OnDownloadMd5CheckProgressChanged.
                _resourcesDownloadTask.SetMd5CheckProgressCallback(OnDownloadMd5CheckProgressChanged);
                // Tracking fields attached to the download's own events mark them as a repair
                // download.
                _resourcesDownloadTask.SetExtInfos(new Dictionary<string, object> {
                    {KRReportEvent.kDiskProperties, _configManager.DiskType},
                    {KRReportEvent.kDownloadType, KRReportEvent.kDownloadTypeFix}
                }, KRTrackGameContextFactory.FromUpdateInfo(_configManager, _updateInfo));
            }
            // Cleared before each run so MD5 progress from an earlier run's completion does not
            // show.
            _isResourcesDownloadComplete = false;
            _resourcesDownloadTask.Run();
        }

        /// <summary>
        /// Reports verification progress as CHECK_DOWNLOADED_FILE, truncated to a whole percent:
        /// 250 of 1000 bytes gives 25.
        /// </summary>
        private void OnDownloadMd5CheckProgressChanged(object sendor, KRDownloadMd5CheckProgressChangedEventArgs md5CheckProgressInfo)
        {
            if (_isResourcesDownloadComplete)
            {
                OnRepairProgressChanged(KRRepairState.CHECK_DOWNLOADED_FILE, new KRUpdateProgressInfo
                {
                    TotalSize = md5CheckProgressInfo.TotalBytes,
                    CompletedSize = md5CheckProgressInfo.CompletedBytesSize,
                    ProgressPercentage = (int)(md5CheckProgressInfo.CompletedBytesSize * 1.0 / md5CheckProgressInfo.TotalBytes * 100)
                });
            }
        }

        /// <summary>
        /// Converts download progress into repair progress. For example, with 4,000,000 of
        /// 10,000,000 bytes received at 2,000,000 bytes/s, remaining time is 3 s and, with a zero
        /// offset and _totalSize of 10,000,000, the percentage is 40.
        /// </summary>
        private void OnDownloadProgressChanged(object sender, KRDownloadProgressChangedEventArgs progressInfo)
        {
            long completedSize = _completedSizeBeforeDownload + progressInfo.ReceivedBytesSize;
            long remainingTimeSeconds = KRUpdateProgressInfo.MAX_REMAINING_TIME;
            // With no positive speed, the remaining time stays at MAX_REMAINING_TIME.
            if (progressInfo.BytesPerSecondSpeed > 0)
            {
                remainingTimeSeconds = (long)(((progressInfo.TotalBytesToReceive - progressInfo.ReceivedBytesSize) / progressInfo.BytesPerSecondSpeed));
            }

            // Exact equality sets the flag; from then on MD5 check progress is passed through.
            if (completedSize == _totalSize)
            {
                _isResourcesDownloadComplete = true;
            }

            OnRepairProgressChanged(KRRepairState.DOWNLOADING, new KRUpdateProgressInfo
            {
                TotalSize = _totalSize,
                CompletedSize = completedSize,
                Speed = progressInfo.BytesPerSecondSpeed,
                ProgressPercentage = (int)(completedSize * 1.0 / _totalSize * 100),
                RemainingTime = remainingTimeSeconds
            });
        }

        /// <summary>
        /// Turns the download result into either a failure result or the move step.
        /// </summary>
        private void OnDownloadStateChanged(object sender, KRDownloadStateChangedEventArgs stateInfo)
        {
            if (stateInfo.State == KRDownloadState.FAILED)
            {
                // A nonzero CSharpErrorCode wins; otherwise the downloader's error enum is used as
                // the code.
                var errorCode = stateInfo.CSharpErrorCode == 0 ? (int)stateInfo.ErrorCode : stateInfo.CSharpErrorCode;

                // The state stays DOWNLOADING. Because Success is false, OnRepairCompleteChanged
                // forwards this result unchanged, with the network error type for NETWORK errors
                // and unknown for the rest.
                var failResult = new KRUpdateResult{Success = false, ErrorCode = errorCode, 
                    ErrorType = stateInfo.ErrorCode == KRDownloadError.NETWORK ? KRUpdateResult.ERROR_TYPE_NETWORK : KRUpdateResult.ERROR_TYPE_UNKNOWN,
                    ErrorMessage = "Download File Fail, Msg: " + stateInfo.ErrorMessage, State = KRRepairState.DOWNLOADING};
                // Adds disk size details from the config and download task to the failure result
                // before it is reported.
                KRResourceHelper.UpdateResultInfoDownloadDiskSizeInfo(failResult, _configManager, _resourcesDownloadTask, 0);
                OnRepairCompleteChanged(failResult);
            }
            else if (stateInfo.State == KRDownloadState.COMPLETE)
            {
                // 移动文件
                if (_moveFileTask == null)
                {
                    var gameDirPath = _configManager.ResDirPath;
                    // A null wrong-file list gives an empty one.
                    var wrongFiles = _wrongFileInfos ?? new List<KRFileInfo>();

                    // Group files by pack — each pack moves from its own cache directory to game dir.
                    var moveRecords = new List<KRMoveFileRecord>();
                    // Files are grouped by SourcePackName. A known pack moves from
                    // _downloadBaseDestPath/<pack>/<CacheDirName>, the same layout used when the
                    // download was routed; an empty or unknown name moves from the cache root.
                    if (_updateInfo?.PackUpdateInfos != null && _updateInfo.PackUpdateInfos.Count > 0)
                    {
                        var packCacheDirMap = new Dictionary<string, string>();
                        foreach (var pkg in _updateInfo.PackUpdateInfos)
                            packCacheDirMap[pkg.PackName] = pkg.CacheDirName;

                        foreach (var group in wrongFiles.GroupBy(f => f.SourcePackName))
                        {
                            string movePackCacheDir;
                            if (!string.IsNullOrEmpty(group.Key) && packCacheDirMap.ContainsKey(group.Key))
                                movePackCacheDir = PathUtils.Combine(_downloadBaseDestPath, group.Key, packCacheDirMap[group.Key]);
                            else
                                movePackCacheDir = _downloadBaseDestPath;

                            moveRecords.Add(new KRMoveFileRecord(movePackCacheDir, group.ToList()));
                        }
                    }
                    else
                    {
                        // With no pack list, every file moves from the cache root in one record.
                        moveRecords.Add(new KRMoveFileRecord(_downloadBaseDestPath, wrongFiles));
                    }

                    _moveFileTask = new KRMoveFileTask(
                        gameDirPath,
                        moveRecords,
                        (succ, errCode, errMessage, failFilePath) =>
                        {
                            // Success is reported as COMPLETE, which goes through the directory
                            // check, before the per-pack download directories are deleted.
                            if (succ)
                            {
                                OnRepairCompleteChanged(new KRUpdateResult {
                                    Success = true, ErrorCode = 0, ErrorMessage = "", State = KRRepairState.COMPLETE
                                });

                                try
                                {
                                    // Delete downloaded temp files after move
                                    if (_updateInfo?.PackUpdateInfos != null)
                                    {
                                        foreach (var pkg in _updateInfo.PackUpdateInfos)
                                            FileUtils.DeleteDirectory(PathUtils.Combine(_configManager.GetPackCacheDirPath(pkg.PackName), pkg.CacheDirName));
                                    }
                                    else
                                    {
                                        // Without a pack list, the directory removed is the cache
                                        // root joined with the update's CacheDirName.
                                        FileUtils.DeleteDirectory(PathUtils.Combine(_downloadBaseDestPath, _updateInfo.CacheDirName));
                                    }
                                }
                                catch (Exception e)
                                {
                                    // Cleanup errors are only logged; the result has already been
                                    // reported.
                                    _logger.LogError("After Move File, Delete Temp Download Dir Fail, ErrorCode: " + e.HResult + ", ErrorMessage: " + e.Message);
                                }
                            }
                            else
                            {
                                // A move failure ends the repair with the move task's own code and
                                // message.
                                OnRepairCompleteChanged(new KRUpdateResult{Success = false, ErrorCode = errCode, ErrorMessage = errMessage, State = KRRepairState.FAIL});
                            }
                        },
                        (completedSize, totalSize) =>
                        {
                            // Move progress with a zero total reports 100%.
                            OnRepairProgressChanged(KRRepairState.MOVE, new KRUpdateProgressInfo
                            {
                                CompletedSize = completedSize,
                                TotalSize = totalSize,
                                ProgressPercentage = totalSize == 0 ? 100 : (int)(completedSize * 100.0 / totalSize)
                            });
                        });
                    // Tracking fields for the move task are set only when update info is present.
                    if(_updateInfo != null)
                    {
                        _moveFileTask.SetExtInfos(new Dictionary<string, object> {
                            {KRReportEvent.kDiskProperties, _configManager.DiskType},
                            {KRReportEvent.kDownloadType, KRReportEvent.kDownloadTypeFix}
                        }, KRTrackGameContextFactory.FromUpdateInfo(_configManager, _updateInfo));
                    }
                }
                
                // The game process is killed before each move run; a failure here is logged and
                // the move still runs.
                try{
                    KRGameProcessUtils.KillProcess(_configManager);
                }catch(Exception e){
                    _logger.LogError("Kill Process Exception: " + e.Message);
                }
                _moveFileTask.Run();
            }
        }

        /// <summary>
        /// Pauses only the download; the check and move tasks keep running.
        /// </summary>
        public void Pause()
        {
            _logger.LogInformation("Pause repair");
            _resourcesDownloadTask?.Pause();
        }

        /// <summary>
        /// Cancels whichever tasks exist but leaves the fields set, so a later run reuses the same
        /// task objects.
        /// </summary>
        public void Stop()
        {
            _logger.LogInformation("Stop repair");
            _checkFileTask?.Cancel();
            _resourcesDownloadTask?.Stop(null);
            _moveFileTask?.Cancel();
        }

        /// <summary>
        /// Resumes only the download task, matching Pause.
        /// </summary>
        public void Resume()
        {
            _logger.LogInformation("Resume repair");
            _resourcesDownloadTask?.Resume();
        }
    }
}
