/*
 * Runs one resource update through its stages, each started from the previous stage's completion
 * callback. Exec writes the target versions into the download config file and runs a prepare task.
 * Prepare either commits an already recovered move directly or starts a download task, and
 * finished downloads go to an apply task chosen by what the index file holds. A successful apply
 * marks the config as moving and runs a move task, which deletes listed files, writes installed
 * and pack versions, clears the config entries and removes cache directories; an MD5 mismatch in
 * apply first re-downloads only the failed files. Tasks live in fields, are created only when
 * null, and are reused by later calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using KRDownloader;
using MineVan.KRGameProcess;
using MineVan.KRTrack;
using KRLogModule;
using KRSharedUtils;
using KRTrackReportModule;

namespace KRResources
{
    /// <summary>
    /// Instance fields carry state between asynchronous callbacks: each stage writes what it
    /// learned into fields that the next stage reads, so the handlers below assume they are reached
    /// in the order prepare, download, apply, move (or re-download, move).
    /// </summary>
    public class KRUpdateFlow
    {
        private readonly KRLogModule.KRLogger _logger = KRLogModule.KRLog.Factory.CreateLogger<KRUpdateFlow>();
        /**
         * 本次进入下载流程之前已恢复过的整包名集合。
         *
         * 中断下载恢复场景下，当某个包自身的所有文件已经被历史 MovingFilePaths 恢复到目标目录时，
         * 该包会被从下载列表中剔除；只有在最终真正进入完成删除旧版本缓存目录,清理 launcherDownloadConfig.json 的 Bundle/Pack 条目流程
         * 时，才把这些整包名并回本次 packNames，统一清理残留缓存目录。
         */
        private readonly HashSet<string> _recoveredPackNames =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /**
         * 本次进入下载流程时因 Moving 恢复而仅恢复了部分文件的已应用包级缓存目录名。
         *
         * PrepareTask 会原地更新已应用包的缓存目录，文件迁移完成时保留该缓存目录，以保证后续 Scan 差分仍基于历史应用过的版本。
         * 真正进入完成态清理流程时再删除这些包级缓存目录，避免文件未迁移完成就提前删除仍在使用的缓存。
         */
        private readonly HashSet<string> _recoveredBundleCacheDirNames =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Supplies every local path used here (resource dir, cache dir, installed and download
        /// config files) plus ResId, DiskType and pack cache paths.
        /// </summary>
        private KRResourceConfig _configManager;
        /// <summary>
        /// Provides the progress throttle interval and receives any refreshed update info that
        /// prepare returns.
        /// </summary>
        private readonly KRResUpdateModule _resUpdateModule;
        /// <summary>
        /// Created on the first Exec only; a later Exec runs the same instance again.
        /// </summary>
        private KRPrepareTask _prepareTask;
        /// <summary>
        /// Null until prepare succeeds without full recovery; once set, later prepare completions
        /// rerun it instead of building a new one.
        /// </summary>
        private KRResourcesDownloadTask _resourcesDownloadTask;
        /// <summary>
        /// Gates forwarding of MD5 check progress for the main download: false until download
        /// progress reaches the total size exactly.
        /// </summary>
        private bool _isResourcesDownloadComplete = false;
        /// <summary>
        /// Same gate as the field above, but for the re-download task and its own byte totals.
        /// </summary>
        private bool _isResourcesReDownloadComplete = false;
        /// <summary>
        /// Shared by the main and re-download paths; whichever path reaches the move stage first
        /// builds it, and the other path reuses it.
        /// </summary>
        private KRMoveFileTask _moveFileTask;
        /// <summary>
        /// Chosen on the first download COMPLETE from the index file contents; kept so a second
        /// COMPLETE reruns the same apply kind.
        /// </summary>
        private KRApplyTask _applyTask;
        /// <summary>
        /// Null until Exec passes its checks; replaced by prepare's refreshed info when that is
        /// present.
        /// </summary>
        private KRUpdateInfo _updateInfo;
        /// <summary>
        /// Built only after an apply reports an MD5 mismatch with a failed-file list.
        /// </summary>
        private KRResourcesDownloadTask _resourcesReDownloadTask;
        /// <summary>
        /// Replaced on each Exec, so events from tasks of an earlier call reach the newest
        /// callbacks.
        /// </summary>
        private UpdateProgressCallback _updateProgressCallback;
        private UpdateCompleteCallback _updateCompleteCallback;
        /// <summary>
        /// Times merging or unpacking: started when apply begins, stopped when apply first reports
        /// CHECK_MD5.
        /// </summary>
        private Stopwatch _applyCostTimeWatch;
        /// <summary>
        /// Times the integrity check: started at CHECK_MD5, stopped when apply reports success.
        /// </summary>
        private Stopwatch _applyCheckMd5CostTimeWatch;
        /// <summary>
        /// Times the commit after a successful move, from move success until the success event is
        /// reported.
        /// </summary>
        private Stopwatch _updateSuccCostTimeWatch;
        /// <summary>
        /// Zero at start, so the first progress call always passes the interval test.
        /// </summary>
        private long _lastNotifyProgressTime = 0;
        /// <summary>
        /// Starting at -1 makes the first call pass the state-change test unless a state number is
        /// itself -1.
        /// </summary>
        private int _lastNotifyState = -1;
        /// <summary>
        /// Last emitted percentage; used only to decide whether an emitted update is also logged.
        /// </summary>
        private int _lastNotifyProgress = 0;

        /**
         * 记录本次断点续传前已完成的字节/计数快照。
         * 当下载被中断后再次发起 Pause 恢复诉求时，我们会继续使用相同的 UpdateInfo 再次触发 Exec，把 KRPrepareTask 的 prepareResult.CompletedSize 赋值到 _completedSizeBeforeDownload 中；
         * 这样 OnDownloadProgressChanged 可以把「历史已完成部分」与「本次新增接收到的字节」组合成整体真实进度，避免 UI 进度条每段下载都从 0 重头计算。
         */
        private long _completedSizeBeforeDownload = 0L;

        /// <summary>
        /// Taken from the update info's Size rather than summed from the download list, and used as
        /// the denominator for download percentage.
        /// </summary>
        private long _totalSize = 0L;
        /// <summary>
        /// When prepare leaves this null, the apply stage falls back to the no-op apply task.
        /// </summary>
        private List<KRFileInfo> _updateFileInfoList = null;
        /// <summary>
        /// Its Group, Patch and Zip infos select the apply task, and its DeleteFiles list drives
        /// removal of files after the move.
        /// </summary>
        private KRIndexFile _updateIndexFile = null;
        /// <summary>
        /// Failed-file groups from the re-download plus the apply task's own move records; read
        /// when the re-download completes.
        /// </summary>
        private List<KRMoveFileRecord> _redownloadMoveFileRecords = null;
        /// <summary>
        /// Empty until the download task is created, when it takes ResCacheDirPath; the config path
        /// and cache directories after apply are built from it.
        /// </summary>
        private string _downloadBaseDestPath = "";
        /// <summary>
        /// Overwritten on every apply completion; its total size is reported in the re-download end
        /// event.
        /// </summary>
        private List<KRFileInfo> _applyFailInfoList = null;

        /// <summary>
        /// Only stores its dependencies; no file or task work happens until Exec.
        /// </summary>
        public KRUpdateFlow(KRResourceConfig configManager, KRResUpdateModule module)
        {
            _configManager = configManager;
            _resUpdateModule = module;
        }

        /**
         * 跟踪事件统一注入 gameExt 与 aggregatedVersion，避免流程内重复拼装。
         */
        private KRTrackReportEvent CreateTrackEvent(
            int eventId,
            string eventName,
            Dictionary<string, object>? payload)
        {
            // Before Exec stores _updateInfo the context comes from the resource config alone, so
            // events can still be built then; afterwards the update info adds its version data.
            KRTrackGameContext context = _updateInfo == null
                ? KRTrackGameContextFactory.FromResourceConfig(_configManager)
                : KRTrackGameContextFactory.FromUpdateInfo(_configManager, _updateInfo);
            return new KRTrackReportEvent(eventId, eventName, payload, context);
        }

        /// <summary>
        /// Every stage's progress passes through here with a state number, so the caller sees one
        /// stream whose state field tells which stage the numbers belong to.
        /// </summary>
        private void OnUpdateProgressChanged(
            int state,
            KRUpdateProgressInfo progressInfo)
        {
            // Throttling rule: a callback fires when the interval has passed, when the state
            // number changes, or at 100 percent. A stage switch or the final value is never
            // swallowed by the throttle. For example, with a 500 ms interval, two download ticks
            // 100 ms apart in DOWNLOADING emit only the first, but a CHECK_DOWNLOADED_FILE tick
            // right after still emits.
            long now = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            // 进度回调频率控制
            if (now - _lastNotifyProgressTime > _resUpdateModule.GetProgressNotifyIntervalMillis()
                || state != _lastNotifyState || progressInfo.ProgressPercentage == 100)
            {
                // Logging is tied to a change in percentage, so an emission caused only by a state
                // switch at the same percentage reaches the callback without a log line.
                if (progressInfo.ProgressPercentage != _lastNotifyProgress)
                {
                    _logger.LogInformation($"Update Progress: {progressInfo.CompletedSize}/{progressInfo.TotalSize}"
                        + $", Percent: {progressInfo.ProgressPercentage}");
                }
                // Emitted updates reach the caller even when the percentage did not change, as
                // happens when only the state changed.
                _updateProgressCallback?.Invoke(state, progressInfo);
                // Time, state and percent are recorded only on emission, so the interval is
                // measured from the last emitted update; with 500 ms, updates at 0 and 300 ms emit
                // once, and one at 501 ms emits again.
                _lastNotifyProgressTime = now;
                _lastNotifyState = state;
                _lastNotifyProgress = progressInfo.ProgressPercentage;
            }
        }

        /// <summary>
        /// All results, success or failure, leave the flow through this one method; with no
        /// callback set the result is dropped.
        /// </summary>
        private void OnUpdateCompleteChanged(KRUpdateResult updateResult)
        {
            _updateCompleteCallback?.Invoke(updateResult);
        }

        /// <summary>
        /// Starts or restarts an update run. Both arguments must be non-null and updateInfo must
        /// report a new update, or a result is sent at once and nothing on disk changes.
        /// </summary>
        public void Exec(
            KRResStateInfo resStateInfo,
            KRUpdateInfo updateInfo,
            UpdateProgressCallback onUpdateProgressChanged,
            UpdateCompleteCallback onUpdateCompleted)
        {
            // Callbacks are stored before the checks so that even the early failure results below
            // reach the callbacks passed in this call.
            _updateProgressCallback = onUpdateProgressChanged;
            _updateCompleteCallback = onUpdateCompleted;

            try
            {
                // State 0 marks a failure before any stage began; _updateInfo keeps whatever an
                // earlier call stored.
                if (resStateInfo == null || updateInfo == null)
                {
                    KRUpdateResult updateResult = new KRUpdateResult
                    {
                        Success = false,
                        ErrorCode = KRResourceError.UPDATE_FLOW_RES_STATE_EMPTY,
                        ErrorMessage = "KRUpdateFlow.Exec, resStateInfo is empty",
                        State = 0
                    };
                    OnUpdateCompleteChanged(updateResult);
                    return;
                }
                // With nothing to update, success is reported without touching the download config
                // and without storing updateInfo.
                if (!updateInfo.HasNewUpdate)
                {
                    _logger.LogWarning("has not update, but call update api,"
                        + " skip update callback complete event");
                    OnUpdateCompleteChanged(new KRUpdateResult { Success = true });
                    return;
                }

                // Stored before the config work so track events and later callbacks see the target
                // version.
                _updateInfo = updateInfo;

                // 只有当上一次的下载文件flag不是当前的信息时，才需要重置我们的lastDownloadConfig的值
                MineVanDownloadConfig? launcherDownloadConfig
                    = MineVanDownloadConfig.Get(_configManager.ResDownloadingConfigFilePath);
                // A matching version means the file already describes this target, so its reuse
                // fields stay as they are and partial data for this version keeps its place.
                if (launcherDownloadConfig != null
                    && VersionUtils.Compare(launcherDownloadConfig.Version, updateInfo.Version) == 0)
                {
                    _logger.LogInformation(
                        "last download version equals new version, skip update downloading launcherDownloadConfig Version");
                }
                else
                {
                    // For a different target, the old Version and CacheDirName move into the reuse
                    // fields before the new ones are written; for example, a file at version A
                    // with dir DA becomes ReUseVersion A, ReUseCacheDirName DA, Version B,
                    // CacheDirName DB.
                    if (launcherDownloadConfig == null)
                    {
                        // A missing file yields a fresh config for this ResId, whose constructor
                        // values are then copied into the reuse fields.
                        launcherDownloadConfig = new MineVanDownloadConfig(_configManager.ResId);
                    }
                    launcherDownloadConfig.ReUseVersion = launcherDownloadConfig.Version;
                    launcherDownloadConfig.ReUseCacheDirName = launcherDownloadConfig.CacheDirName;
                    launcherDownloadConfig.Version = updateInfo.Version;
                    launcherDownloadConfig.CacheDirName = updateInfo.CacheDirName;
                }

                // A config left by a pre-download is turned into an ordinary update download
                // before saving.
                if (launcherDownloadConfig.IsPreDownload)
                {
                    launcherDownloadConfig.IsPreDownload = false;
                    _logger.LogInformation("Reset last Download Config PreDownload Flag: False");
                }

                // 同步 Bundle 级 IsPreDownload 标记：仅清 IsPreDownload / IsPreDownloadComplete，
                // 不触碰 State。
                BundleDownloadState rootBundleState =
                    launcherDownloadConfig.GetOrCreateBundleState(updateInfo.BundleName);
                // Only the pre-download flags are cleared here; the bundle's State field is left
                // as it was.
                if (rootBundleState.IsPreDownload)
                {
                    rootBundleState.IsPreDownload = false;
                    rootBundleState.IsPreDownloadComplete = false;
                }

                // Packs without an update are skipped, so their stored version, cache dir and
                // reuse fields stay unchanged.
                if (updateInfo.PackUpdateInfos != null)
                {
                    foreach (var packInfo in updateInfo.PackUpdateInfos)
                    {
                        if (!packInfo.HasNewUpdate)
                        {
                            continue;
                        }

                        PackDownloadState packState =
                            launcherDownloadConfig.GetOrCreatePackState(packInfo.PackName);
                        // Exact comparison rather than VersionUtils: any difference, not only a
                        // newer version, shifts the current values into the reuse fields, as at
                        // the top level.
                        if (packState.Version != packInfo.Version)
                        {
                            packState.ReUseVersion = packState.Version;
                            packState.ReUseCacheDirName = packState.CacheDirName;
                            packState.Version = packInfo.Version;
                            packState.CacheDirName = packInfo.CacheDirName;
                        }
                    }
                }

                // Runs after every bundle and pack edit above, so whatever it copies to the top
                // level sees the final values.
                launcherDownloadConfig.SyncBundleToTopLevel(updateInfo.BundleName);
                // Written before prepare starts, so if the process stops after this point the file
                // already names the new target version.
                MineVanDownloadConfig.Save(
                    launcherDownloadConfig,
                    _configManager.ResDownloadingConfigFilePath);

                // The prepare task is built only once, with the updateInfo passed on the first
                // call; a later Exec reruns that same task.
                if (_prepareTask == null)
                {
                    _prepareTask = new KRPrepareTask(
                        _configManager,
                        updateInfo,
                        this.OnPrepareProgressChanged,
                        this.OnPrepareCompleted,
                        false);
                }
                // Prepare reports only through OnPrepareCompleted; its progress handler does
                // nothing.
                _prepareTask.Run();
            }
            catch (Exception e)
            {
                // Any exception from reading or saving the config or creating the task ends the
                // run with its HResult and State 0, the same state as the empty-input failure.
                KRUpdateResult updateResult = new KRUpdateResult
                {
                    Success = false,
                    ErrorCode = e.HResult,
                    ErrorMessage = e.Message,
                    State = 0
                };
                OnUpdateCompleteChanged(updateResult);
            }
        }

        /// <summary>
        /// Prepare progress is not forwarded, so the caller gets no progress updates until
        /// downloading starts.
        /// </summary>
        private void OnPrepareProgressChanged(object sendor, KRPrepareProgressEventArgs progressInfo)
        {
        }

        /// <summary>
        /// Joins the prepare result into the flow: it takes any refreshed update info, collects
        /// recovered names for later cleanup, then either commits the recovered move at once or
        /// starts the download task.
        /// </summary>
        private void OnPrepareCompleted(object sendor, KRPrepareResultEventArgs prepareResult)
        {
            // Prepare failures with ErrorState MOVE are classed as unknown errors. Every other
            // prepare failure is classed as an index file error. The ErrorState is passed through
            // as the result State.
            if (!prepareResult.Success)
            {
                KRUpdateResult updateResult = new KRUpdateResult
                {
                    Success = false,
                    ErrorCode = prepareResult.ErrorCode,
                    ErrorMessage = prepareResult.ErrorMessage,
                    ErrorType = prepareResult.ErrorState == KRUpdateState.MOVE
                        ? KRUpdateResult.ERROR_TYPE_UNKNOWN
                        : KRUpdateResult.ERROR_TYPE_GET_INDEX_FILE_ERROR,
                    State = prepareResult.ErrorState
                };
                OnUpdateCompleteChanged(updateResult);
                return;
            }

            // Prepare may hand back revised update info; it replaces the stored one here and in
            // the module, so every later stage uses the revised versions and pack list.
            if (prepareResult.UpdateInfo != null)
            {
                _updateInfo = prepareResult.UpdateInfo;
                _resUpdateModule.RefreshUpdateInfo(prepareResult.UpdateInfo);
            }

            // The two sets are only added to, never cleared, so names gathered by an earlier
            // prepare on this instance are also cleaned up later; case is ignored, so PackA and
            // packa count once.
            if (prepareResult.RecoveredPackNames != null)
            {
                foreach (String packName in prepareResult.RecoveredPackNames)
                {
                    _recoveredPackNames.Add(packName);
                }
            }

            if (prepareResult.RecoveredBundleCacheDirNames != null)
            {
                foreach (string bundleCacheDirName in prepareResult.RecoveredBundleCacheDirNames)
                {
                    _recoveredBundleCacheDirNames.Add(bundleCacheDirName);
                }
            }

            /*
             * 只有在所有 Moving 中的包都已经恢复完成时，才直接进入完成流程。
             */
            if (prepareResult.AllMovingPacksRecovered)
            {
                // Nothing is left to download, apply or move, so the flow goes straight to the
                // commit and cleanup that a finished move would do.
                CompleteRecoveredMovingPacks();
                return;
            }

            // On a repeated prepare the existing download task is reused as is, and the baseline,
            // total and file lists from the first creation are kept.
            if (_resourcesDownloadTask == null)
            {
                _logger.LogInformation("Create ResourceDownloadTask");
                // The URL and sizes below all come from update info, so without it no download
                // task can be built.
                if (_updateInfo == null)
                {
                    var updateResult = new KRUpdateResult
                    {
                        Success = false,
                        ErrorCode = KRResourceError.UPDATE_FLOW_UPDATE_INFO_INVALID,
                        ErrorMessage = "KRUpdateFlow.Exec, updateInfo is empty",
                        State = 0
                    };
                    OnUpdateCompleteChanged(updateResult);
                    return;
                }
                List<KRDownloadInfo> krDownloadInfoList = prepareResult.KRDownloadInfoList;
                // A null list becomes an empty one, giving the download task nothing to fetch.
                if (krDownloadInfoList == null)
                {
                    krDownloadInfoList = new List<KRDownloadInfo>();
                }

                // Baseline for combined progress: if prepare counted 300 MB already done of a 1000
                // MB update and the task later reports 50 MB received, progress shows 350 of 1000,
                // 35 percent.
                _completedSizeBeforeDownload = prepareResult.CompletedSize;
                _totalSize = _updateInfo.Size;

                // May be null; the apply stage then uses the no-op apply task.
                _updateFileInfoList = prepareResult.KRUpdateFileInfoList;

                _updateIndexFile = prepareResult.KRUpdateIndexFile;
                // From here on the download destination, the download config path and the cache
                // directories deleted after the move all share this base.
                _downloadBaseDestPath = _configManager.ResCacheDirPath;

                // The first pack with an update, or else the first pack, supplies the remote base
                // for the whole download list; base B and folder F give B/F.
                KRPackUpdateInfo? packUpdateInfo = _updateInfo.PackUpdateInfos?
                    .FirstOrDefault(p => p.HasNewUpdate) ?? _updateInfo.PackUpdateInfos?.FirstOrDefault();
                // Covers a null and an empty pack list alike: with no pack there is no remote base
                // to download from.
                if (packUpdateInfo == null)
                {
                    var updateResult = new KRUpdateResult
                    {
                        Success = false,
                        ErrorCode = KRResourceError.UPDATE_FLOW_UPDATE_INFO_INVALID,
                        ErrorMessage = "PackUpdateInfos is empty",
                        State = 0
                    };
                    OnUpdateCompleteChanged(updateResult);
                    return;
                }
                string remoteDirBaseUrl = PathUtils.Combine(packUpdateInfo.BaseUrl, packUpdateInfo.Folder);
                _resourcesDownloadTask = new KRResourcesDownloadTask(
                    _configManager,
                    _updateInfo.CdnList,
                    krDownloadInfoList,
                    remoteDirBaseUrl,
                    _downloadBaseDestPath,
                    OnDownloadProgressChanged,
                    OnDownloadStateChanged);
                // MD5 check progress comes through a separate callback so it can be shown under
                // its own state once downloading is done.
                _resourcesDownloadTask.SetMd5CheckProgressCallback(OnDownloadMd5CheckProgressChanged);
                _logger.LogInformation("Create ResourceDownloadTask End");
                // An empty UsingVersion marks a first install, tagged download; anything else is
                // tagged update. The same rule is used by every track event below.
                _resourcesDownloadTask.SetExtInfos(new Dictionary<string, object>
                {
                    ["disk_properties"] = _configManager.DiskType,
                    ["download_type"] = string.IsNullOrEmpty(_updateInfo.UsingVersion)
                        ? "download"
                        : "update",
                }, KRTrackGameContextFactory.FromUpdateInfo(_configManager, _updateInfo));
            }

            _logger.LogInformation("Run ResourceDownloadTask");
            // Reset before each run, so on a rerun the MD5 check stays hidden until download
            // progress again reaches the total.
            _isResourcesDownloadComplete = false;
            _resourcesDownloadTask.Run();
        }

        /**
         * 文件迁移前，把 launcherDownloadConfig.json 中的顶层、Bundle 级状态写为 MOVING，
         * 并把有更新的 Pack 标记为迁移中，随后再由 KRMoveFileTask 接管迁移。
         */
        private void SaveMovingDownloadState(string configPath)
        {
            // The file is re-read rather than reused from Exec, so anything saved to it since then
            // is kept; a missing file starts a fresh config for this ResId.
            var config = MineVanDownloadConfig.Get(configPath)
                ?? new MineVanDownloadConfig(_configManager.ResId);
            // The target version and cache dir are written again so the moving state always refers
            // to the version being moved.
            config.Version = _updateInfo.Version;
            config.CacheDirName = _updateInfo.CacheDirName;
            config.State = MineVanDownloadConfig.STATE_MOVING;

            BundleDownloadState bundleState =
                config.GetOrCreateBundleState(_updateInfo.BundleName);
            bundleState.State = MineVanDownloadConfig.STATE_MOVING;

            if (_updateInfo.PackUpdateInfos != null)
            {
                foreach (KRPackUpdateInfo packInfo
                    in _updateInfo.PackUpdateInfos.Where(p => p.HasNewUpdate))
                {
                    PackDownloadState packState =
                        config.GetOrCreatePackState(packInfo.PackName);
                    packState.IsMoving = true;
                    packState.MovingCacheDirName = _updateInfo.CacheDirName;
                }
            }

            // Synced after the bundle and pack edits so the top level also records the moving
            // state before saving.
            config.SyncBundleToTopLevel(_updateInfo.BundleName);
            MineVanDownloadConfig.Save(config, configPath);
        }

        /**
         * 更新流程写入已提交状态后，清掉父目录锚点中的本 bundle 条目。
         * 无剩余 bundle 时删除文件，避免空壳状态影响后续任务。
         */
        private void ClearBundleDownloadState(string configPath)
        {
            MineVanDownloadConfig? config = MineVanDownloadConfig.Get(configPath);
            // An unreadable or missing config leaves nothing to edit, so the path is simply
            // removed.
            if (config == null)
            {
                FileUtils.DeleteFile(configPath);
                return;
            }

            // 清除范围与「删旧缓存包目录」保持一致：有更新的包加上已恢复的包。
            IEnumerable<string> packNames = (_updateInfo?.PackUpdateInfos
                    ?.Where(p => p.HasNewUpdate)
                    .Select(p => p.PackName) ?? Array.Empty<string>())
                .Concat(_recoveredPackNames)
                .Distinct(StringComparer.OrdinalIgnoreCase);
            // A count of zero or less means no bundle remains, so the whole file is deleted; for
            // example, with two bundles recorded, removing this one leaves one and the file is
            // saved.
            if (config.RemoveBundleAndPacks(_updateInfo.BundleName, packNames) <= 0)
            {
                FileUtils.DeleteFile(configPath);
                return;
            }

            MineVanDownloadConfig.Save(config, configPath);
        }

        /// <summary>
        /// Used when prepare found every moving pack already in place: it commits the installed
        /// config and removes cache directories without running download, apply or move.
        /// </summary>
        private void CompleteRecoveredMovingPacks()
        {
            // State MOVE places this failure in the commit stage, where the caller would have
            // ended up.
            if (_updateInfo == null)
            {
                OnUpdateCompleteChanged(new KRUpdateResult
                {
                    Success = false,
                    ErrorCode = KRResourceError.UPDATE_FLOW_UPDATE_INFO_INVALID,
                    ErrorMessage = "Complete recovered moving packs failed because UpdateInfo is empty",
                    State = KRUpdateState.MOVE
                });
                return;
            }

            try
            {
                // Written first, so the installed config names the new version before any cleanup;
                // an empty State matches what a normal move success writes.
                KRInstalledConfig installedConfig = KRInstalledConfig.GetOrCreate(
                    _configManager.InstalledConfigFilePath,
                    _configManager.ResId);
                installedConfig.UpdateBundleFromUpdateInfo(_updateInfo);
                BundleInstalledInfo installedBundle = installedConfig.GetOrCreateBundle(_updateInfo.BundleName);
                installedBundle.State = "";
                KRInstalledConfig.Save(installedConfig, _configManager.InstalledConfigFilePath);

                // Built from ResCacheDirPath directly, because _downloadBaseDestPath is set only
                // when a download task is created, which this path skips.
                string launcherDownloadConfigPath = PathUtils.Combine(
                    _configManager.ResCacheDirPath,
                    KRResourceConfig.LAUNCHER_DOWNLOAD_CONFIG);
                ClearBundleDownloadState(launcherDownloadConfigPath);

                // Recovered packs not listed in the update info are skipped, since their cache dir
                // name comes from that info.
                foreach (String packName in _recoveredPackNames)
                {
                    KRPackUpdateInfo? packInfo = _updateInfo.PackUpdateInfos?
                        .FirstOrDefault(p => string.Equals(
                            p.PackName, packName, StringComparison.OrdinalIgnoreCase));
                    if (packInfo != null)
                    {
                        string packCacheDirPath = PathUtils.Combine(
                            _configManager.GetPackCacheDirPath(packInfo.PackName),
                            packInfo.CacheDirName);
                        FileUtils.DeleteDirectory(packCacheDirPath);
                    }
                }

                // Bundle-level cache dirs kept during recovery are removed only now that the
                // commit above was saved.
                foreach (String bundleCacheDirName in _recoveredBundleCacheDirNames)
                {
                    string bundleCacheDirPath = PathUtils.Combine(
                        _configManager.ResCacheDirPath,
                        bundleCacheDirName);
                    FileUtils.DeleteDirectory(bundleCacheDirPath);
                }

                // Success is reported only after every deletion; an exception at any step,
                // including a deletion, goes to the catch below instead.
                OnUpdateCompleteChanged(new KRUpdateResult
                {
                    Success = true,
                    ErrorCode = 0,
                    ErrorMessage = ""
                });
            }
            catch (Exception e)
            {
                // State MOVE puts this failure in the move and commit stage.
                OnUpdateCompleteChanged(new KRUpdateResult
                {
                    Success = false,
                    ErrorCode = e.HResult,
                    ErrorMessage = e.Message,
                    State = KRUpdateState.MOVE
                });
            }
        }

        /// <summary>
        /// Forwards MD5 check progress as CHECK_DOWNLOADED_FILE; for example, 250 of 1000 checked
        /// bytes gives 25 percent.
        /// </summary>
        private void OnDownloadMd5CheckProgressChanged(object sendor, KRDownloadMd5CheckProgressChangedEventArgs md5CheckProgressInfo)
        {
            // MD5 check progress is forwarded only after the download reached 100 percent.
            // CHECK_DOWNLOADED_FILE then replaces the download bar with the check bar.
            if (_isResourcesDownloadComplete)
            {
                OnUpdateProgressChanged(KRUpdateState.CHECK_DOWNLOADED_FILE, new KRUpdateProgressInfo
                {
                    TotalSize = md5CheckProgressInfo.TotalBytes,
                    CompletedSize = md5CheckProgressInfo.CompletedBytesSize,
                    ProgressPercentage = (int)(md5CheckProgressInfo.CompletedBytesSize * 1d / md5CheckProgressInfo.TotalBytes * 100d)
                });
            }
        }

        /// <summary>
        /// Same mapping as the main download's MD5 progress, gated by the re-download's own
        /// completion flag.
        /// </summary>
        private void OnReDownloadMd5CheckProgressChanged(object sendor, KRDownloadMd5CheckProgressChangedEventArgs md5CheckProgressInfo)
        {
            if (_isResourcesReDownloadComplete)
            {
                OnUpdateProgressChanged(KRUpdateState.CHECK_DOWNLOADED_FILE, new KRUpdateProgressInfo
                {
                    TotalSize = md5CheckProgressInfo.TotalBytes,
                    CompletedSize = md5CheckProgressInfo.CompletedBytesSize,
                    ProgressPercentage = (int)(md5CheckProgressInfo.CompletedBytesSize * 1d / md5CheckProgressInfo.TotalBytes * 100d)
                });
            }
        }

        private void OnDownloadProgressChanged(object sendor, KRDownloadProgressChangedEventArgs progressInfo)
        {
            // 进度语义为「整体真实进度」：
            //   _completedSizeBeforeDownload  = 进入 Exec 那一刻 prepareResult 已经判定为「之前下过的基线」
            //   progressInfo.ReceivedBytesSize = 当前 KRResourcesDownloadTask 自身重置后才累加的那一段字节
            //   把两者求和，再除以 _totalSize，就是 KRUpdateFlow 视角下整次资源更新的真实进度。
            //   在没有任何断点历史时 _completedSizeBeforeDownload 恒等于 0，公式退化为旧式累计。
            long completedSize = _completedSizeBeforeDownload + progressInfo.ReceivedBytesSize;
            // Remaining time is in seconds from the task's own counts, not the combined baseline;
            // 800 bytes to receive with 200 received at 100 bytes per second gives 6.
            long remainingTime = KRUpdateProgressInfo.MAX_REMAINING_TIME;
            if (progressInfo.BytesPerSecondSpeed > 0)
            {
                remainingTime =
                    (long)((progressInfo.TotalBytesToReceive - progressInfo.ReceivedBytesSize)
                        / progressInfo.BytesPerSecondSpeed);
            }
            // Requires an exact match of baseline plus received with the update size, so MD5
            // progress appears only once that sum lands on the total.
            if (completedSize == _totalSize)
            {
                _isResourcesDownloadComplete = true;
            }
            // Percentage is truncated; 999 of 1000 shows 99, and 100 appears only at the full
            // size, which also bypasses the throttle.
            OnUpdateProgressChanged(KRUpdateState.DOWNLOADING, new KRUpdateProgressInfo
            {
                TotalSize = _totalSize,
                CompletedSize = completedSize,
                Speed = progressInfo.BytesPerSecondSpeed,
                ProgressPercentage = (int)(completedSize * 1d / _totalSize * 100d),
                RemainingTime = remainingTime
            });
        }

        /// <summary>
        /// Turns download end states into either a failure result or the start of the apply stage;
        /// other states pass through without effect.
        /// </summary>
        private void OnDownloadStateChanged(object sendor, KRDownloadStateChangedEventArgs stateInfo)
        {
            if (stateInfo.State == KRDownloadState.FAILED)
            {
                // A nonzero managed error code wins over the downloader's own code in the reported
                // result.
                int errorCode = stateInfo.CSharpErrorCode == 0 ? (int)stateInfo.ErrorCode : stateInfo.CSharpErrorCode;
                _logger.LogError($"Download Failed, ErrorCode: {errorCode}, ErrorMessage: {stateInfo.ErrorMessage}");

                // Only NETWORK and STREAM_READ_BLOCK_TIMEOUT get their own error type; every other
                // downloader error is reported as unknown.
                int downloadErrorType = KRUpdateResult.ERROR_TYPE_UNKNOWN;
                if (stateInfo.ErrorCode == KRDownloadError.NETWORK)
                {
                    downloadErrorType = KRUpdateResult.ERROR_TYPE_NETWORK;
                } else if (stateInfo.ErrorCode == KRDownloadError.STREAM_READ_BLOCK_TIMEOUT)
                {
                    downloadErrorType = KRUpdateResult.ERROR_TYPE_RETRY_COUNT_EXCEEDED;
                }

                KRUpdateResult updateResult = new KRUpdateResult
                {
                    Success = false,
                    ErrorCode = errorCode,
                    ErrorType = downloadErrorType,
                    State = KRUpdateState.DOWNLOADING,
                    ErrorMessage = "Download File Fail, Msg: " + stateInfo.ErrorMessage
                };

                // The uncompressed size counts toward the disk space figures only when the update
                // needs decompressing.
                long unCompressSize = _updateInfo.NeedDeCompress ? _updateInfo.UnCompressSize : 0;
                KRResourceHelper.UpdateResultInfoDownloadDiskSizeInfo(updateResult, _configManager,
                    _resourcesDownloadTask, unCompressSize);

                this.OnUpdateCompleteChanged(updateResult);
                return;
            }

            if (stateInfo.State == KRDownloadState.COMPLETE)
            {
                // Apply kind is chosen once. Checks run in order: no file list gives no-op; group
                // infos win only when the apply feature is Group; then patch, group, zip, and
                // finally no-op. With both patch and group infos and the feature not Group,
                // patching is used.
                if (_applyTask == null)
                {
                    if (_updateFileInfoList == null)
                    {
                        // Without a file list there is nothing to merge or unpack, so the no-op
                        // task carries the flow on to the move stage.
                        _applyTask = new KRNopApplyTask(
                            _updateInfo,
                            _configManager.ResDirPath,
                            _downloadBaseDestPath,
                            _updateIndexFile,
                            _updateFileInfoList,
                            OnApplyProgressChanged,
                            OnApplyCompleteChanged);
                    } else if (_updateIndexFile.GroupInfos != null
                               && _updateIndexFile.GroupInfos.Count > 0
                               && KRResourceHelper.GetApplyMethodFeature(_configManager) == KRApplyType.Group)
                    {
                        long unCompressSize = _updateInfo.NeedDeCompress ? _updateInfo.UnCompressSize : 0;
                        _applyTask = new KRGroupApplyTask(
                            _updateInfo,
                            _configManager,
                            _configManager.ResDirPath,
                            _downloadBaseDestPath,
                            _updateIndexFile,
                            _updateFileInfoList,
                            OnApplyProgressChanged,
                            OnApplyCompleteChanged,
                            unCompressSize);
                    } else if (_updateIndexFile.PatchInfos != null
                               && _updateIndexFile.PatchInfos.Count > 0)
                    {
                        long unCompressSize = _updateInfo.NeedDeCompress ? _updateInfo.UnCompressSize : 0;
                        _applyTask = new KRPatchApplyTask(
                            _updateInfo,
                            _configManager.ResDirPath,
                            _downloadBaseDestPath,
                            _updateIndexFile,
                            _updateFileInfoList,
                            OnApplyProgressChanged,
                            OnApplyCompleteChanged,
                            unCompressSize);
                    } else if (_updateIndexFile.GroupInfos != null
                               && _updateIndexFile.GroupInfos.Count > 0)
                    {
                        long unCompressSize = _updateInfo.NeedDeCompress ? _updateInfo.UnCompressSize : 0;
                        _applyTask = new KRGroupApplyTask(
                            _updateInfo,
                            _configManager,
                            _configManager.ResDirPath,
                            _downloadBaseDestPath,
                            _updateIndexFile,
                            _updateFileInfoList,
                            OnApplyProgressChanged,
                            OnApplyCompleteChanged,
                            unCompressSize);
                    } else if (_updateIndexFile.ZipInfos != null
                               && _updateIndexFile.ZipInfos.Count > 0)
                    {
                        long unCompressSize = _updateInfo.NeedDeCompress ? _updateInfo.UnCompressSize : 0;
                        _applyTask = new KRZipApplyTask(
                            _updateInfo,
                            _configManager.ResDirPath,
                            _downloadBaseDestPath,
                            _updateIndexFile,
                            _updateFileInfoList,
                            OnApplyProgressChanged,
                            OnApplyCompleteChanged,
                            unCompressSize);
                    }
                    else
                    {
                        _applyTask = new KRNopApplyTask(
                            _updateInfo,
                            _configManager.ResDirPath,
                            _downloadBaseDestPath,
                            _updateIndexFile,
                            _updateFileInfoList,
                            OnApplyProgressChanged,
                            OnApplyCompleteChanged);
                    }
                }

                try
                {
                    // The game process is killed before applying so it does not hold files that
                    // apply writes; a failure is only logged and apply starts anyway.
                    KRGameProcessUtils.KillProcess(_configManager);
                }
                catch (Exception e)
                {
                    _logger.LogError("Kill Process Exception: " + e.Message);
                }

                // The begin event pairs with the end event sent when apply first reports
                // CHECK_MD5.
                if (_updateInfo != null)
                {
                    KRTrackReport.Report(CreateTrackEvent(
                        40317,
                        "starter_game_down_mergeorunpackResources_begin",
                        new Dictionary<string, object>
                        {
                            ["download_type"] = string.IsNullOrEmpty(_updateInfo.UsingVersion)
                                ? "download"
                                : "update",
                            ["disk_properties"] = _configManager.DiskType,
                        }));
                }
                // First run creates and starts the timer; later runs restart it from zero, so each
                // apply run is timed on its own.
                if (_applyCostTimeWatch == null)
                {
                    _applyCostTimeWatch = new Stopwatch();
                    _applyCostTimeWatch.Start();
                } else
                {
                    _applyCostTimeWatch.Stop();
                    _applyCostTimeWatch.Reset();
                    _applyCostTimeWatch.Restart();
                }
                // Apply reports through OnApplyProgressChanged and OnApplyCompleteChanged.
                _applyTask.Run();
            }
        }

        /// <summary>
        /// Passes apply progress to the caller and uses the switch to CHECK_MD5 to close the merge
        /// timing and open the integrity timing.
        /// </summary>
        private void OnApplyProgressChanged(
            Int32 state,
            Int64 completedSize,
            Int64 totalSize,
            Int64 completedCount,
            Int64 totalCount)
        {
            if (this._updateInfo != null)
            {
                // CHECK_MD5 from the apply task marks the end of merging or unpacking and the start
                // of the integrity check. The first timer is stopped here and the check timer
                // starts. IsRunning makes sure it fires only once per run.
                if (_applyCostTimeWatch != null
                    && state == KRUpdateState.CHECK_MD5
                    && _applyCostTimeWatch.IsRunning)
                {
                    _applyCostTimeWatch.Stop();
                    
                    KRTrackReport.Report(CreateTrackEvent(
                        40318,
                        "starter_game_down_mergeorunpackResources_end",
                        new Dictionary<string, object>
                        {
                            ["download_type"] = string.IsNullOrEmpty(_updateInfo.UsingVersion)
                                ? "download"
                                : "update",
                            ["disk_properties"] = _configManager.DiskType,
                            ["time_consuming_process"] = $"{_applyCostTimeWatch.ElapsedMilliseconds}",
                        }));
                    if (_applyCheckMd5CostTimeWatch == null)
                    {
                        _applyCheckMd5CostTimeWatch = new Stopwatch();
                        _applyCheckMd5CostTimeWatch.Start();
                    } else
                    {
                        _applyCheckMd5CostTimeWatch.Stop();
                        _applyCheckMd5CostTimeWatch.Reset();
                        _applyCheckMd5CostTimeWatch.Restart();
                    }
                    KRTrackReport.Report(CreateTrackEvent(
                        40319,
                        "starter_game_down_checkFileIntegrity_begin",
                        new Dictionary<string, object>
                        {
                            ["download_type"] = string.IsNullOrEmpty(_updateInfo.UsingVersion)
                                ? "download"
                                : "update",
                            ["disk_properties"] = _configManager.DiskType,
                        }));
                }
            }

            // Every apply state is forwarded unchanged, with zero speed and the maximum remaining
            // time because apply gives no transfer rate.
            this.OnUpdateProgressChanged(state, new KRUpdateProgressInfo
            {
                TotalSize = totalSize,
                CompletedSize = completedSize,
                CompletedCount = completedCount,
                TotalCount = totalCount,
                Speed = 0,
                ProgressPercentage = (int)(completedSize * 1d / totalSize * 100d),
                RemainingTime = KRUpdateProgressInfo.MAX_REMAINING_TIME
            });
        }

        /// <summary>
        /// Both paths are made absolute, and a trailing separator is added to the base so that a
        /// base Res does not match a sibling named ResOld; an empty base means the current
        /// directory.
        /// </summary>
        private static bool IsPathInsideDirectory(string baseDir, string path)
        {
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            if (!Path.EndsInDirectorySeparator(baseFull))
            {
                baseFull += Path.DirectorySeparatorChar;
            }
            string full = Path.GetFullPath(path);
            // The prefix test ignores case, so paths that differ only in letter case count as
            // inside.
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Deletes the index file's DeleteFiles entries under the resource dir and removes them
        /// from the local record file. Returns true when there is no index or no delete list.
        /// </summary>
        private bool DeleteRedundantFiles(out int errorCode, out string errorMessage)
        {
            errorCode = 0;
            errorMessage = string.Empty;

            bool succ = true;
            if (_updateIndexFile != null && _updateIndexFile.DeleteFiles != null)
            {
                // Only names actually deleted are collected; skipped and failed entries stay in
                // the local record.
                List<String> deletedFilesList = new List<string>();
                foreach (String deleteFile in _updateIndexFile.DeleteFiles)
                {
                    String localFilePath = PathUtils.Combine(_configManager.ResDirPath, deleteFile);
                    try
                    {
                        // An entry such as ../x resolves outside the resource dir; it is skipped
                        // with a warning and does not count as a failure.
                        if (!IsPathInsideDirectory(_configManager.ResDirPath, localFilePath))
                        {
                            _logger.LogWarning("Skip Delete File Outside Resource Dir, Path: " + localFilePath);
                            continue;
                        }
                        FileUtils.DeleteFile(localFilePath);
                        deletedFilesList.Add(deleteFile);
                    }
                    catch (Exception e)
                    {
                        // The first failed delete stops the loop; its HResult and message become
                        // the out values and the result is false.
                        succ = false;
                        errorCode = e.HResult;
                        errorMessage = e.Message;
                        _logger.LogInformation("Delete File Fail, Path: " + localFilePath + "，ErrorMessage: " + e.Message);
                        break;
                    }
                }

                // The record is updated even after a failure, so files deleted before the failing
                // one are still removed from it.
                string localIndexFilePath =
                    PathUtils.Combine(_configManager.ResDirPath, KRResourceConfig.LOCAL_INDEX_FILE_NAME);
                KRGameResourceRecord? localIndexFile = KRGameResourceRecord.Get(localIndexFilePath);
                if (localIndexFile != null)
                {
                    localIndexFile.DeleteResource(deletedFilesList);
                    KRGameResourceRecord.Save(localIndexFile, localIndexFilePath);
                }
            }

            return succ;
        }

        /// <summary>
        /// Handles apply results: success leads to the move stage, an MD5 mismatch with a failed
        /// list leads to a re-download, and any other error ends the run in the APPLY state.
        /// </summary>
        private void OnApplyCompleteChanged(
            bool succ,
            List<KRMoveFileRecord> moveFileRecords,
            List<KRFileInfo>? applyFailFileInfoList,
            int errorCode,
            string errorMessage)
        {
            // Saved whatever the outcome, so the re-download end event can report the size of the
            // files that failed.
            _applyFailInfoList = applyFailFileInfoList;
            if (succ)
            {
                // The integrity end event is sent only if the CHECK_MD5 handler started its timer,
                // which pairs it with the begin event.
                if (this._updateInfo != null
                    && _applyCheckMd5CostTimeWatch != null
                    && _applyCheckMd5CostTimeWatch.IsRunning)
                {
                    _applyCheckMd5CostTimeWatch.Stop();
                    
                    KRTrackReport.Report(CreateTrackEvent(
                        40320,
                        "starter_game_down_checkFileIntegrity_end",
                        new Dictionary<string, object>
                        {
                            ["download_type"] = string.IsNullOrEmpty(_updateInfo.UsingVersion)
                                ? "download"
                                : "update",
                            ["disk_properties"] = _configManager.DiskType,
                            ["time_consuming_process"] = $"{_applyCheckMd5CostTimeWatch.ElapsedMilliseconds}",
                        }));
                }
                // Built once; a later apply success reruns the same move task with the records it
                // was first given.
                if (_moveFileTask == null)
                {
                    if (moveFileRecords == null)
                    {
                        moveFileRecords = new List<KRMoveFileRecord>();
                    }

                    // The download config sits in the download base dir, the same file Exec writes
                    // through the configured downloading config path.
                    string launcherDownloadConfigPath = PathUtils.Combine(_downloadBaseDestPath,
                        KRResourceConfig.LAUNCHER_DOWNLOAD_CONFIG);
                    // The moving state is saved before any file is moved, so an interrupted move
                    // can be found and recovered by the next prepare.
                    this.SaveMovingDownloadState(launcherDownloadConfigPath);

                    _moveFileTask = new KRMoveFileTask(
                        _configManager.ResDirPath,
                        moveFileRecords,
                        (Boolean inSucc, Int32 errCode, string errMessage, string failFilePath) =>
                        {
                            if (inSucc)
                            {
                                // Times the commit steps from move success until the success
                                // event; restarted from zero on each success.
                                if (_updateSuccCostTimeWatch == null)
                                {
                                    _updateSuccCostTimeWatch = new Stopwatch();
                                    _updateSuccCostTimeWatch.Start();
                                } else
                                {
                                    _updateSuccCostTimeWatch.Stop();
                                    _updateSuccCostTimeWatch.Reset();
                                    _updateSuccCostTimeWatch.Restart();
                                }

                                int deleteErrorCode = 0;
                                string deleteErrorMessage = string.Empty;
                                // A failed delete stops the commit before the installed config
                                // changes, so the installed version stays the old one.
                                if (!this.DeleteRedundantFiles(out deleteErrorCode, out deleteErrorMessage))
                                {
                                    OnUpdateCompleteChanged(new KRUpdateResult
                                    {
                                        Success = false,
                                        ErrorCode = deleteErrorCode,
                                        ErrorMessage = deleteErrorMessage,
                                        State = KRUpdateState.MOVE
                                    });
                                    return;
                                }

                                // Written before the pack versions and before clearing the
                                // download config, so the installed config already names the new
                                // version if a later step throws.
                                KRInstalledConfig installedConfig = KRInstalledConfig.GetOrCreate(
                                    _configManager.InstalledConfigFilePath,
                                    _configManager.ResId);
                                installedConfig.UpdateBundleFromUpdateInfo(_updateInfo);
                                BundleInstalledInfo installedBundle =
                                    installedConfig.GetOrCreateBundle(_updateInfo.BundleName);
                                installedBundle.State = "";
                                KRInstalledConfig.Save(installedConfig, _configManager.InstalledConfigFilePath);
                                // 同步有更新的分包版本
                                if (_updateInfo.PackUpdateInfos != null)
                                {
                                    // Only packs with an update get their version written; the
                                    // others keep their recorded version.
                                    foreach (KRPackUpdateInfo packInfo in _updateInfo.PackUpdateInfos)
                                    {
                                        if (packInfo.HasNewUpdate)
                                        {
                                            _configManager.WritePackVersion(packInfo.PackName, packInfo.Version);
                                        }
                                    }
                                }

                                // The config entries are cleared only after the installed config
                                // is saved, so the moving state stays on disk until the commit is
                                // recorded.
                                ClearBundleDownloadState(launcherDownloadConfigPath);
                                // Success is reported before cache cleanup, so failures in the
                                // deletions below are only logged and never change the result.
                                OnUpdateCompleteChanged(new KRUpdateResult
                                {
                                    Success = true,
                                    ErrorCode = 0,
                                    ErrorMessage = ""
                                });


                                if (_updateSuccCostTimeWatch != null && _updateSuccCostTimeWatch.IsRunning)
                                {
                                    _updateSuccCostTimeWatch.Stop();
                                    
                                    KRTrackReport.Report(CreateTrackEvent(
                                        KRReportEvent.kEventIdDownloadSuccess,
                                        KRReportEvent.kEventDownloadSuccess,
                                        new Dictionary<string, object>
                                        {
                                            ["download_type"] = string.IsNullOrEmpty(_updateInfo.UsingVersion)
                                                ? "download"
                                                : "update",
                                            ["disk_properties"] = _configManager.DiskType,
                                            ["time_consuming_process"] =
                                                $"{_updateSuccCostTimeWatch.ElapsedMilliseconds}",
                                        }));
                                }
                                
                                try
                                {
                                    /*
                                     * 删除临时下载目录：
                                     * 1. 先删除有更新或已恢复的分包缓存目录
                                     * 2. 最后删除 downloadBaseDestPath 下的缓存目录
                                     */
                                    if (_updateInfo.PackUpdateInfos != null)
                                    {
                                        // Cache dirs are removed for packs with an update and for
                                        // recovered packs, then the bundle cache dir of this
                                        // version.
                                        foreach (KRPackUpdateInfo packInfo in _updateInfo.PackUpdateInfos)
                                        {
                                            if (packInfo.HasNewUpdate || _recoveredPackNames.Contains(packInfo.PackName))
                                            {
                                                string packCacheDirPath = PathUtils.Combine(
                                                    _configManager.GetPackCacheDirPath(packInfo.PackName),
                                                    packInfo.CacheDirName);
                                                FileUtils.DeleteDirectory(packCacheDirPath);
                                            }
                                        }
                                        string packageCacheDirPath =
                                            PathUtils.Combine(_downloadBaseDestPath, _updateInfo.CacheDirName);
                                        FileUtils.DeleteDirectory(packageCacheDirPath);
                                    } else
                                    {
                                        string packageCacheDirPath =
                                            PathUtils.Combine(_downloadBaseDestPath, _updateInfo.CacheDirName);
                                        FileUtils.DeleteDirectory(packageCacheDirPath);
                                    }

                                    // Bundle cache dirs kept because their moves were only partly
                                    // recovered are removed last, after their files were
                                    // committed.
                                    foreach (string bundleCacheDirName in _recoveredBundleCacheDirNames)
                                    {
                                        string bundleCacheDirPath =
                                            PathUtils.Combine(_downloadBaseDestPath, bundleCacheDirName);
                                        FileUtils.DeleteDirectory(bundleCacheDirPath);
                                    }
                                }
                                catch (Exception e)
                                {
                                    _logger.LogError(
                                        "After Move File, Delete Temp Download Dir Fail, "
                                        + "ErrorCode: " + e.HResult + ", ErrorMessage: " + e.Message);
                                }
                            } else
                            {
                                // 文件缺失时，把已安装配置中的 bundle 状态标记为 repairing。
                                if (errCode == KRUpdateResult.ERROR_CODE_FILE_MISSING)
                                {
                                    // Marking the bundle as repairing is best effort: a failure
                                    // here is only logged and the move failure below is still
                                    // reported.
                                    try
                                    {
                                        KRInstalledConfig installedConfig = KRInstalledConfig.GetOrCreate(
                                            _configManager.InstalledConfigFilePath,
                                            _configManager.ResId);
                                        installedConfig.UpdateBundleFromUpdateInfo(_updateInfo);
                                        BundleInstalledInfo installedBundle =
                                            installedConfig.GetOrCreateBundle(_updateInfo.BundleName);
                                        installedBundle.State = KRInstalledConfig.STATE_REPAIRING;
                                        KRInstalledConfig.Save(installedConfig,
                                            _configManager.InstalledConfigFilePath);
                                    } catch (Exception chmEx)
                                    {
                                        _logger.LogWarning(
                                            "Move File Fail, File Not Exist, "
                                            + "But Write Game LauncherDownloadConfig Fail, ErrorMessage: "
                                            + chmEx.Message);
                                    }
                                }

                                OnUpdateCompleteChanged(
                                    new KRUpdateResult
                                    {
                                        Success = false,
                                        ErrorCode = errCode,
                                        ErrorMessage = errMessage,
                                        State = KRUpdateState.MOVE
                                    });
                            }
                        },
                        (Int64 completedSize, Int64 totalSize) =>
                        {
                            // A zero total reports 100 percent instead of dividing by zero.
                            OnUpdateProgressChanged(KRUpdateState.MOVE, new KRUpdateProgressInfo
                            {
                                CompletedSize = completedSize,
                                TotalSize = totalSize,
                                ProgressPercentage = totalSize == 0 ? 100 : (int)(completedSize * 100d / totalSize),
                            });
                        });
                    if (_updateInfo != null)
                    {
                        _moveFileTask.SetExtInfos(new Dictionary<string, object>
                        {
                            ["disk_properties"] = _configManager.DiskType,
                            ["download_type"] = string.IsNullOrEmpty(_updateInfo.UsingVersion)
                                ? "download"
                                : "update",
                        }, KRTrackGameContextFactory.FromUpdateInfo(_configManager, _updateInfo));
                    }
                }
                // Returns so a successful apply never reaches the failure handling below.
                _moveFileTask.Run();
                return;
            }

            // An MD5 mismatch with a failed-file list triggers a re-download of just those files;
            // a mismatch without a list falls through to the plain apply failure.
            if (errorCode == KRResourceError.APPLY_CHECK_MD5_NOT_MATCH && applyFailFileInfoList != null)
            {
                if (_resourcesReDownloadTask == null)
                {
                    // Chooses the pack the same way as the main download but uses the Origin base
                    // URL and folder.
                    KRPackUpdateInfo? packUpdateInfo = _updateInfo.PackUpdateInfos
                        .FirstOrDefault(p => p.HasNewUpdate) ?? _updateInfo.PackUpdateInfos.FirstOrDefault();
                    if (packUpdateInfo == null)
                    {
                        OnUpdateCompleteChanged(new KRUpdateResult
                        {
                            Success = false,
                            ErrorCode = KRResourceError.UPDATE_FLOW_UPDATE_INFO_INVALID,
                            ErrorMessage = "PackUpdateInfos is empty (redownload)",
                            State = KRUpdateState.DOWNLOADING
                        });
                        return;
                    }
                    string remoteDirBaseUrl = PathUtils.Combine(packUpdateInfo.OriginBaseUrl, packUpdateInfo.OriginFolder);

                    // 构建 Pack 路由映射，供失败文件 RelativePath 推导 SourcePackName/RemainingPath
                    Dictionary<string, string> packCacheDirNameMap = new Dictionary<string, string>();
                    // Maps are keyed by pack name; if a name occurs twice, the later pack's values
                    // win.
                    Dictionary<string, string> packRemoteBaseUrlMap = new Dictionary<string, string>();
                    foreach (KRPackUpdateInfo pui in _updateInfo.PackUpdateInfos)
                    {
                        packCacheDirNameMap[pui.PackName] = pui.CacheDirName;
                        packRemoteBaseUrlMap[pui.PackName] = PathUtils.Combine(pui.OriginBaseUrl, pui.OriginFolder);
                    }

                    List<KRDownloadInfo> downloadInfoList = new List<KRDownloadInfo>();
                    // A file from a known pack is routed to that pack's cache dir and remote base;
                    // for pack P with cache dir C the cache key is P/C. Files with no or unknown
                    // pack use the default conversion.
                    foreach (KRFileInfo applyFailFileInfo in applyFailFileInfoList)
                    {
                        if (!string.IsNullOrEmpty(applyFailFileInfo.SourcePackName)
                            && packCacheDirNameMap.ContainsKey(applyFailFileInfo.SourcePackName))
                        {
                            // MultiPack 场景：RelativePath 已包含 PackName 前缀
                            // cacheDirKey = "{PackName}/{CacheDirName}"，下载到 ResCacheDirPath/{PackName}/{CacheDirName}/{File}
                            string cacheDirKey = PathUtils.Combine(applyFailFileInfo.SourcePackName,
                                packCacheDirNameMap[applyFailFileInfo.SourcePackName]);
                            string packRemoteBase = packRemoteBaseUrlMap[applyFailFileInfo.SourcePackName];
                            downloadInfoList.Add(
                                KRResourceHelper.TransformFileInfoToDownloadInfoWithPackRouting(
                                    applyFailFileInfo, cacheDirKey, packRemoteBase));
                        }
                        else
                        {
                            downloadInfoList.Add(
                                KRResourceHelper.TransformFileInfoToDownloadInfo(applyFailFileInfo));
                        }
                    }

                    // 按 SourcePackName 分组构建 moveFileRecords，确保文件从正确的 Pack 缓存目录迁移
                    _redownloadMoveFileRecords = new List<KRMoveFileRecord>();
                    // Groups failed files by pack so each group moves from its own cache dir;
                    // files with no or unknown pack share the download base as their source.
                    var failFilesByPack = applyFailFileInfoList.GroupBy(f => f.SourcePackName);
                    foreach (var packGroup in failFilesByPack)
                    {
                        string sourceBasePath;
                        if (!string.IsNullOrEmpty(packGroup.Key) && packCacheDirNameMap.ContainsKey(packGroup.Key))
                        {
                            sourceBasePath = PathUtils.Combine(_downloadBaseDestPath,
                                packGroup.Key, packCacheDirNameMap[packGroup.Key]);
                        }
                        else
                        {
                            sourceBasePath = _downloadBaseDestPath;
                        }
                        _redownloadMoveFileRecords.Add(
                            new KRMoveFileRecord(sourceBasePath, packGroup.ToList()));
                    }

                    // 合并缺失文件的移动记录，确保失败文件重下载后正确迁移回游戏目录
                    if (moveFileRecords != null && moveFileRecords.Count > 0)
                    {
                        // The apply task's own records are added after the failed-file groups, so
                        // both sets are moved once the re-download finishes.
                        foreach (KRMoveFileRecord record in moveFileRecords)
                        {
                            _redownloadMoveFileRecords.Add(record);
                        }
                    }

                    // Downloads into the same base dir as the main download, so routed files land
                    // in the pack cache dirs named above.
                    _resourcesReDownloadTask = new KRResourcesDownloadTask(
                        _configManager,
                        _updateInfo.CdnList,
                        downloadInfoList,
                        remoteDirBaseUrl,
                        _downloadBaseDestPath,
                        OnReDownloadProgressChanged,
                        OnReDownloadStateChanged);
                    _resourcesReDownloadTask.SetMd5CheckProgressCallback(OnReDownloadMd5CheckProgressChanged);
                    _resourcesReDownloadTask.SetExtInfos(new Dictionary<string, object>
                    {
                        ["disk_properties"] = _configManager.DiskType,
                        ["download_type"] = "re_download",
                    }, KRTrackGameContextFactory.FromUpdateInfo(_configManager, _updateInfo));
                }
                // The re-download reports through OnReDownloadProgressChanged and
                // OnReDownloadStateChanged, which continue into the move stage.
                _resourcesReDownloadTask.Run();

                if (_updateInfo != null)
                {
                    // The re-download begin event carries the total size of the failed files as
                    // the space needed.
                    KRTrackReport.Report(CreateTrackEvent(
                        40321,
                        "starter_game_down_checkFileIntegrity_reDown",
                        new Dictionary<string, object>
                        {
                            ["download_type"] = string.IsNullOrEmpty(_updateInfo.UsingVersion)
                                ? "download"
                                : "update",
                            ["disk_properties"] = _configManager.DiskType,
                            ["game_download_required_space"] =
                                KRResourceHelper.GetFileInfoListSize(applyFailFileInfoList),
                        }));
                }
                _isResourcesReDownloadComplete = false;
                return;
            }

            // A disk shortage with an apply task gets the space the task needs attached; other
            // errors are reported without extra info.
            if (errorCode == KRUpdateResult.ERROR_CODE_DISK_NOT_ENOUGH_SPACE && _applyTask != null)
            {
                long requiredDiskSpaceSize = _applyTask.GetNeedDiskSize();
                KRUpdateResult diskUpdateResult = new KRUpdateResult
                {
                    Success = false,
                    State = KRUpdateState.APPLY,
                    ErrorCode = errorCode,
                    ErrorMessage = errorMessage,
                };
                // Extra info is added only for a positive size, with remaining download size set
                // to zero because the download already finished.
                if (requiredDiskSpaceSize > 0)
                {
                    // 磁盘不足时只上报 ApplyTask 真正需要的磁盘空间，剩余下载量记为 0。
                    diskUpdateResult.ExtInfos.Add("remainDownloadSize", 0);
                    diskUpdateResult.ExtInfos.Add("requiredDiskSpaceSize", requiredDiskSpaceSize);
                }
                OnUpdateCompleteChanged(diskUpdateResult);
            }
            else
            {
                OnUpdateCompleteChanged(new KRUpdateResult
                {
                    Success = false,
                    State = KRUpdateState.APPLY,
                    ErrorCode = errorCode,
                    ErrorMessage = errorMessage
                });
            }
        }

        /// <summary>
        /// Unlike the main download, progress here uses the task's own byte totals and percentage
        /// with no baseline, and is reported as RE_DOWNLOAD.
        /// </summary>
        private void OnReDownloadProgressChanged(object sendor, KRDownloadProgressChangedEventArgs progressInfo)
        {
            long completedSize = progressInfo.ReceivedBytesSize;
            long remainingTime = KRUpdateProgressInfo.MAX_REMAINING_TIME;
            if (progressInfo.BytesPerSecondSpeed > 0)
            {
                remainingTime =
                    (long)((progressInfo.TotalBytesToReceive - progressInfo.ReceivedBytesSize)
                        / progressInfo.BytesPerSecondSpeed);
            }

            // Exact equality with the task's own total opens the gate for its MD5 check progress.
            if (completedSize == progressInfo.TotalBytesToReceive)
            {
                _isResourcesReDownloadComplete = true;
            }

            OnUpdateProgressChanged(KRUpdateState.RE_DOWNLOAD, new KRUpdateProgressInfo
            {
                TotalSize = progressInfo.TotalBytesToReceive,
                CompletedSize = completedSize,
                Speed = progressInfo.BytesPerSecondSpeed,
                ProgressPercentage = (int)(progressInfo.ProgressPercentage),
                RemainingTime = remainingTime
            });
        }

        /// <summary>
        /// Turns re-download end states into a failure result or the move stage, mirroring the main
        /// download handler.
        /// </summary>
        private void OnReDownloadStateChanged(object sendor, KRDownloadStateChangedEventArgs stateInfo)
        {
            if (stateInfo.State == KRDownloadState.FAILED)
            {
                // As in the main download, a nonzero managed error code wins over the downloader's
                // code.
                int errorCode = stateInfo.CSharpErrorCode == 0 ? (int)stateInfo.ErrorCode : stateInfo.CSharpErrorCode;
                _logger.LogError($"Download Failed, ErrorCode: {errorCode}, ErrorMessage: {stateInfo.ErrorMessage}");
                // Only NETWORK gets its own error type here; every other error, timeouts included,
                // is reported as unknown.
                KRUpdateResult updateResult = new KRUpdateResult
                {
                    Success = false,
                    ErrorCode = errorCode,
                    ErrorType = stateInfo.ErrorCode == KRDownloadError.NETWORK
                        ? KRUpdateResult.ERROR_TYPE_NETWORK
                        : KRUpdateResult.ERROR_TYPE_UNKNOWN,
                    State = KRUpdateState.RE_DOWNLOAD,
                    ErrorMessage = "Download File Fail, Msg: " + stateInfo.ErrorMessage
                };

                // No uncompressed size is counted for the re-download's disk space figures.
                KRResourceHelper.UpdateResultInfoDownloadDiskSizeInfo(updateResult, _configManager,
                    _resourcesReDownloadTask, 0L);

                this.OnUpdateCompleteChanged(updateResult);
                return;
            }

            if (stateInfo.State == KRDownloadState.COMPLETE)
            {
                if (_updateInfo != null)
                {
                    KRTrackAggregatedVersion aggregated =
                        KRTrackGameContextFactory.FromUpdateInfo(_configManager, _updateInfo).AggregatedVersion;
                    // Elapsed time is taken from the watch keyed by the re_download label, both
                    // versions, the cache dir and the bundle name.
                    long reDownTimeSeconds = UpdateWatch.GetDownloadingConsumingTime(
                        "re_download",
                        aggregated.Version,
                        aggregated.TargetVersion,
                        _configManager.KrGameCacheDirPath,
                        _configManager.BundleName);
                    KRTrackReport.Report(CreateTrackEvent(
                        40322,
                        "starter_game_down_checkFileIntegrity_reDown_end",
                        new Dictionary<string, object>
                        {
                            ["download_type"] = string.IsNullOrEmpty(_updateInfo.UsingVersion)
                                ? "download"
                                : "update",
                            ["disk_properties"] = _configManager.DiskType,
                            ["time_consuming_process"] = reDownTimeSeconds,
                            ["game_download_required_space"] =
                                KRResourceHelper.GetFileInfoListSize(_applyFailInfoList),
                        }));
                }
                // If the apply-success path already built the move task, it is reused with its
                // original records and callbacks instead of the re-download records.
                if (_moveFileTask == null)
                {
                    if (_redownloadMoveFileRecords == null)
                    {
                        _redownloadMoveFileRecords = new List<KRMoveFileRecord>();
                    }

                    string launcherDownloadConfigPath = PathUtils.Combine(_downloadBaseDestPath,
                        KRResourceConfig.LAUNCHER_DOWNLOAD_CONFIG);
                    // As on the main path, the moving state is saved before any file is moved so
                    // an interruption can be recovered.
                    this.SaveMovingDownloadState(launcherDownloadConfigPath);

                    _moveFileTask = new KRMoveFileTask(
                        _configManager.ResDirPath,
                        _redownloadMoveFileRecords,
                        (Boolean succ, Int32 errCode, string errMessage, string failFilePath) =>
                        {
                            // Runs the same commit as the main path: delete listed files, write
                            // installed and pack versions, clear the config entries, report
                            // success, then remove cache dirs.
                            if (succ)
                            {
                                int deleteErrorCode = 0;
                                string deleteErrorMessage = string.Empty;
                                // A delete failure ends the run in the MOVE state before the
                                // installed config is touched.
                                if (!this.DeleteRedundantFiles(out deleteErrorCode, out deleteErrorMessage))
                                {
                                    OnUpdateCompleteChanged(new KRUpdateResult
                                    {
                                        Success = false,
                                        ErrorCode = deleteErrorCode,
                                        ErrorMessage = deleteErrorMessage,
                                        State = KRUpdateState.MOVE
                                    });
                                    return;
                                }

                                KRInstalledConfig installedConfig = KRInstalledConfig.GetOrCreate(
                                    _configManager.InstalledConfigFilePath,
                                    _configManager.ResId);
                                installedConfig.UpdateBundleFromUpdateInfo(_updateInfo);
                                BundleInstalledInfo installedBundle =
                                    installedConfig.GetOrCreateBundle(_updateInfo.BundleName);
                                installedBundle.State = "";
                                KRInstalledConfig.Save(installedConfig, _configManager.InstalledConfigFilePath);
                                // 同步有更新的分包版本
                                if (_updateInfo.PackUpdateInfos != null)
                                {
                                    foreach (KRPackUpdateInfo packInfo in _updateInfo.PackUpdateInfos)
                                    {
                                        if (packInfo.HasNewUpdate)
                                        {
                                            _configManager.WritePackVersion(packInfo.PackName, packInfo.Version);
                                        }
                                    }
                                }

                                ClearBundleDownloadState(launcherDownloadConfigPath);
                                // Success goes out before cache cleanup; failures below are only
                                // logged.
                                OnUpdateCompleteChanged(new KRUpdateResult
                                {
                                    Success = true,
                                    ErrorCode = 0,
                                    ErrorMessage = ""
                                });
                                try
                                {
                                    /*
                                     * 删除临时下载目录：
                                     * 1. 先删除有更新或已恢复的分包缓存目录
                                     * 2. 最后删除 _downloadBaseDestPath 下的缓存目录
                                     */
                                    if (_updateInfo.PackUpdateInfos != null)
                                    {
                                        foreach (KRPackUpdateInfo packInfo in _updateInfo.PackUpdateInfos)
                                        {
                                            if (packInfo.HasNewUpdate || _recoveredPackNames.Contains(packInfo.PackName))
                                            {
                                                string packCacheDirPath = PathUtils.Combine(
                                                    _configManager.GetPackCacheDirPath(packInfo.PackName),
                                                    packInfo.CacheDirName);
                                                FileUtils.DeleteDirectory(packCacheDirPath);
                                            }
                                        }
                                        string packageCacheDirPath =
                                            PathUtils.Combine(_downloadBaseDestPath, _updateInfo.CacheDirName);
                                        FileUtils.DeleteDirectory(packageCacheDirPath);
                                    } else
                                    {
                                        string packageCacheDirPath =
                                            PathUtils.Combine(_downloadBaseDestPath, _updateInfo.CacheDirName);
                                        FileUtils.DeleteDirectory(packageCacheDirPath);
                                    }
                                }
                                catch (Exception e)
                                {
                                    _logger.LogError(
                                        "After Move File, Delete Temp Download Dir Fail, "
                                        + "ErrorCode: " + e.HResult + ", ErrorMessage: " + e.Message);
                                }
                            } else
                            {
                                // 文件缺失时，把已安装配置中的 bundle 状态标记为 repairing。
                                if (errCode == KRUpdateResult.ERROR_CODE_FILE_MISSING)
                                {
                                    // Failure to mark the bundle as repairing is logged; the move
                                    // failure result below is still sent.
                                    try
                                    {
                                        KRInstalledConfig installedConfig = KRInstalledConfig.GetOrCreate(
                                            _configManager.InstalledConfigFilePath,
                                            _configManager.ResId);
                                        installedConfig.UpdateBundleFromUpdateInfo(_updateInfo);
                                        BundleInstalledInfo installedBundle =
                                            installedConfig.GetOrCreateBundle(_updateInfo.BundleName);
                                        installedBundle.State = KRInstalledConfig.STATE_REPAIRING;
                                        KRInstalledConfig.Save(installedConfig,
                                            _configManager.InstalledConfigFilePath);
                                    } catch (Exception chmEx)
                                    {
                                        _logger.LogWarning(
                                            "Move File Fail, File Not Exist, "
                                            + "But Write Game LauncherDownloadConfig Fail, ErrorMessage: "
                                            + chmEx.Message);
                                    }
                                }

                                OnUpdateCompleteChanged(
                                    new KRUpdateResult
                                    {
                                        Success = false,
                                        ErrorCode = errCode,
                                        ErrorMessage = errMessage,
                                        State = KRUpdateState.MOVE
                                    });
                            }
                        },
                        (Int64 completedSize, Int64 totalSize) =>
                        {
                            // A zero total reports 100 percent, as on the main path.
                            OnUpdateProgressChanged(KRUpdateState.MOVE, new KRUpdateProgressInfo
                            {
                                CompletedSize = completedSize,
                                TotalSize = totalSize,
                                ProgressPercentage = totalSize == 0 ? 100 : (int)(completedSize * 100d / totalSize),
                            });
                        });
                    if (_updateInfo != null)
                    {
                        _moveFileTask.SetExtInfos(new Dictionary<string, object>
                        {
                            ["disk_properties"] = _configManager.DiskType,
                            ["download_type"] = string.IsNullOrEmpty(_updateInfo.UsingVersion)
                                ? "download"
                                : "update",
                        }, KRTrackGameContextFactory.FromUpdateInfo(_configManager, _updateInfo));
                    }
                }
                // Runs the move task that either this handler or the apply-success path built.
                _moveFileTask.Run();
            }
        }

        /// <summary>
        /// Only the download tasks pause; prepare, apply and move go on until they finish.
        /// </summary>
        public void Pause()
        {
            _logger.LogInformation("Try Call ResourceDownloadTask Pause");
            this._resourcesDownloadTask?.Pause();
            this._resourcesReDownloadTask?.Pause();
        }

        /// <summary>
        /// Every task that exists is stopped or cancelled. The fields keep their tasks, so a later
        /// Exec or callback reuses the stopped instances.
        /// </summary>
        public void Stop()
        {
            _logger.LogInformation("Try Call ResourceDownloadTask Stop");
            this._prepareTask?.Cancel();
            this._resourcesDownloadTask?.Stop(null);
            this._resourcesReDownloadTask?.Stop(null);
            this._applyTask?.Cancel();
            this._moveFileTask?.Cancel();
        }

        /// <summary>
        /// Resumes only the download tasks, matching Pause.
        /// </summary>
        public void Resume()
        {
            this._resourcesDownloadTask?.Resume();
            this._resourcesReDownloadTask?.Resume();
        }

        /// <summary>
        /// State values used in this flow are KRUpdateState DOWNLOADING, CHECK_MD5 from apply,
        /// RE_DOWNLOAD, MOVE, and CHECK_DOWNLOADED_FILE for MD5 checks. Apply may report other
        /// states of its own.
        /// </summary>
        public delegate void UpdateProgressCallback(int state, KRUpdateProgressInfo progressInfo);

        /// <summary>
        /// The single end signal of a run: it fires once per finished or failed stage chain with
        /// success or an error code, message, type and the state where it stopped.
        /// </summary>
        public delegate void UpdateCompleteCallback(KRUpdateResult updateResult);
    }
}
