/*
 * Runs a resource pre-download in two stages and reports on it through caller-supplied callbacks.
 * Exec records the target version in the downloading config file, marks the bundle and each
 * updated pack as pre-download, and runs a prepare task. When that task completes, a resources
 * download task is built and run. Its byte progress and MD5-check progress are throttled and
 * passed to the progress callback, and its final state updates the config file and fires the
 * completion callback. The update info, both tasks and the size baseline persist across calls, and
 * Pause, Stop and Resume act on the download task.
 */
using KRDownloader;
using System.IO;
using System;
using System.Collections.Generic;
using MineVan.KRTrack;
using KRTrackReportModule;
using System.Linq;
using KRLogModule;

namespace KRResources
{
    public class KRPredownloadFlow
    {
        private readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRPredownloadFlow>();
        /// <summary>
        /// Set true when Exec starts. It is cleared by every completion callback, including the
        /// early returns in Exec, and by Stop.
        /// </summary>
        public bool PredownloadRunning { get; private set; }
        public delegate void PredownloadProgressCallback(int state, KRUpdateProgressInfo progressInfo);
        public delegate void PredownloadCompleteCallback(KRUpdateResult updateResult);
        public delegate void CallbackDelegate();

        private PredownloadProgressCallback _predownloadProgressCallback;
        private PredownloadCompleteCallback _predownloadCompleteCallback;


        private KRResourceConfig _configManager;
        private KRResUpdateModule _resUpdateModule;
        private KRUpdateInfo _updateInfo;

        /// <summary>
        /// Starts at -1, so the first notification whose state is not -1 passes the state-change
        /// test and is forwarded at once.
        /// </summary>
        private int _lastNotifyState = -1;
        private KRPrepareTask _prepareTask;
        private KRResourcesDownloadTask _resourcesDownloadTask;
        /// <summary>
        /// Set once downloaded bytes reach the total and reset before each download run. It decides
        /// whether MD5-check progress is forwarded.
        /// </summary>
        private bool _isResourcesDownloadComplete;
        private long _lastNotifyProgressTime = 0;
        private int _lastNotifyProgress = 0;
        /// <summary>
        /// Bytes already in place according to the prepare step. They are added to received bytes
        /// so progress counts the whole update and not only this session.
        /// </summary>
        private long _completedSizeBeforeDownload = 0;
        private long _totalSize = 0;
        private string _downloadBaseDestPath = "";
        private List<KRFileInfo> _updateFileInfoList;

        public KRPredownloadFlow(KRResourceConfig configManager, KRResUpdateModule module)
        {
            this._configManager = configManager;
            this._resUpdateModule = module;
        }

        /// <summary>
        /// Builds the tracking context from the stored update info once Exec has stored one, and
        /// otherwise from the resource config alone.
        /// </summary>
        private KRTrackReportEvent CreateTrackEvent(int eventId, string eventName, Dictionary<string, object> payload)
        {
            KRTrackGameContext ctx = (_updateInfo == null)
                ? KRTrackGameContextFactory.FromResourceConfig(_configManager)
                : KRTrackGameContextFactory.FromUpdateInfo(_configManager, _updateInfo);
            return new KRTrackReportEvent(eventId, eventName, payload, ctx);
        }


        /// <summary>
        /// Throttles progress to the caller. For example, with a 500 ms interval, a last send at
        /// 1000 ms and a call at 1300 ms in the same state at 40%, nothing is sent. A state change
        /// or 100% always goes through.
        /// </summary>
        private void OnPredownloadProgressChanged(int state, KRUpdateProgressInfo progressInfo)
        {
            long currentTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            if (currentTime - _lastNotifyProgressTime > _resUpdateModule.GetProgressNotifyIntervalMillis() || state != _lastNotifyState || progressInfo.ProgressPercentage == 100)
            {
                // 下载进度
                if (progressInfo.ProgressPercentage != _lastNotifyProgress)
                {
                    _logger.LogInformation($"PreDownload Progress: {progressInfo.CompletedSize}/{progressInfo.TotalSize}, Percent: {progressInfo.ProgressPercentage}");
                    // This is separate from the time and state fields, so repeated calls at the
                    // same percentage do not log again.
                    _lastNotifyProgress = progressInfo.ProgressPercentage;
                }

                _predownloadProgressCallback?.Invoke(state, progressInfo);

                _lastNotifyProgressTime = currentTime;
                _lastNotifyState = state;
            }

        }

        /// <summary>
        /// Every terminal result, success or failure, passes through here, so the running flag is
        /// cleared before the caller hears of the outcome.
        /// </summary>
        private void OnPredownloadCompleteChanged(KRUpdateResult updateResult)
        {
            // 停止预下载
            PredownloadRunning = false;
            _predownloadCompleteCallback?.Invoke(updateResult);
        }


        /// <summary>
        /// Both callbacks are replaced on each call. Any later progress or completion reaches the
        /// callbacks from the newest Exec, because the tasks route through this object's handler
        /// methods.
        /// </summary>
        public void Exec(KRUpdateInfo updateInfo, PredownloadProgressCallback onPredownloadProgressChanged, PredownloadCompleteCallback onPredownloadCompleted)
        {
            _predownloadProgressCallback = onPredownloadProgressChanged;
            _predownloadCompleteCallback = onPredownloadCompleted;

            try
            {
                PredownloadRunning = true;

                // A null update info ends the flow at once with a CHECK-state failure. The stored
                // update info and tasks stay unchanged.
                if (updateInfo == null)
                {
                    OnPredownloadCompleteChanged(new KRUpdateResult
                    {
                        Success = false,
                        ErrorCode = KRResourceError.UPDATE_FLOW_RES_STATE_EMPTY,
                        ErrorMessage = "KRUpdateFlow.Exec, resStateInfo is empty",
                        State = KRPreDownloadState.CHECK
                    });
                    return;
                }

                // No new update counts as success, so the completion callback still fires and
                // clears the running flag.
                if (!updateInfo.HasNewUpdate)
                {
                    _logger.LogWarning("has not update, but call update api, skip update callback complete event");
                    OnPredownloadCompleteChanged(new KRUpdateResult
                    {
                        Success = true
                    });
                    return;
                }

                // 更新检测成功，写入下载版本信息配置
                KRUpdateInfo previousUpdateInfo = _updateInfo;
                // The previous value is kept above so the version comparison below can decide
                // whether the tasks must be rebuilt.
                _updateInfo = updateInfo;
                // A missing or unreadable config file gives null, and a fresh config keyed by the
                // resource id is used instead.
                MineVanDownloadConfig downloadConfig = MineVanDownloadConfig.Get(_configManager.ResDownloadingConfigFilePath);
                if (downloadConfig == null)
                {
                    downloadConfig = new MineVanDownloadConfig(_configManager.ResId);
                }

                // When the recorded version differs from the target, the old version and cache
                // directory move into the ReUse fields before the new ones are written. Re-running
                // Exec for the same version leaves those fields alone.
                if (KRSharedUtils.VersionUtils.Compare(downloadConfig.Version, updateInfo.Version) != 0)
                {
                    downloadConfig.ReUseVersion = downloadConfig.Version;
                    downloadConfig.ReUseCacheDirName = downloadConfig.CacheDirName;
                    downloadConfig.Version = updateInfo.Version;
                    downloadConfig.CacheDirName = updateInfo.CacheDirName;
                }
                // Both flags are set even when the version is unchanged, so a resumed pre-download
                // is marked again.
                downloadConfig.IsPreDownload = true;

                // Populate bundle state for this bundle
                BundleDownloadState bundleState = downloadConfig.GetOrCreateBundleState(updateInfo.BundleName);
                // Completion is reset to false here and set to true only when the download reports
                // COMPLETE.
                bundleState.IsPreDownload = true;
                bundleState.IsPreDownloadComplete = false;

                // Populate pack state for each pack with a new update
                if (updateInfo.PackUpdateInfos != null)
                {
                    foreach (KRPackUpdateInfo packUpdateInfo in updateInfo.PackUpdateInfos)
                    {
                        // Packs without a new update get no pack state entry and keep any existing
                        // one as it is.
                        if (packUpdateInfo.HasNewUpdate)
                        {
                            PackDownloadState packState = downloadConfig.GetOrCreatePackState(packUpdateInfo.PackName);
                            // The same shift into the ReUse fields happens per pack, and only when
                            // that pack's recorded version differs.
                            if (packState.Version != packUpdateInfo.Version)
                            {
                                packState.ReUseVersion = packState.Version;
                                packState.ReUseCacheDirName = packState.CacheDirName;
                                packState.Version = packUpdateInfo.Version;
                                packState.CacheDirName = packUpdateInfo.CacheDirName;
                            }
                        }
                    }
                }

                downloadConfig.SyncBundleToTopLevel(updateInfo.BundleName);
                // The config is saved before the prepare task runs, so the target version is on
                // disk even if prepare or download later fails.
                MineVanDownloadConfig.Save(downloadConfig, _configManager.ResDownloadingConfigFilePath);

                // The prepare and download tasks are created once per target version. Later Exec
                // calls with the same version rerun them with the update info and callbacks given
                // the first time.
                if (this._prepareTask == null || previousUpdateInfo == null
                    || KRSharedUtils.VersionUtils.Compare(previousUpdateInfo.Version, updateInfo.Version) != 0)
                {
                    _prepareTask = new KRPrepareTask(_configManager, updateInfo, OnPrepareProgressChanged, OnPrepareCompleted, isPreDownload: true);
                    this._resourcesDownloadTask?.Stop(null);
                    this._resourcesDownloadTask = null;
                }

                // The prepare task reports back through OnPrepareCompleted, which starts the
                // download stage.
                _prepareTask.Run();
            }
            catch (Exception e)
            {
                // Exceptions from reading or saving the config, or from starting the prepare task,
                // become a CHECK-state failure that carries the exception's HResult and message.
                OnPredownloadCompleteChanged(new KRUpdateResult
                {
                    Success = false,
                    ErrorCode = e.HResult,
                    ErrorMessage = e.Message,
                    State = KRPreDownloadState.CHECK
                });
            }
        }

        /// <summary>
        /// Prepare progress is ignored, so the caller sees no progress until the download stage
        /// starts.
        /// </summary>
        private void OnPrepareProgressChanged(object sendor, KRPrepareProgressEventArgs progressInfo)
        {

        }

        /// <summary>
        /// Runs after the prepare task. On failure it reports an index-file error type, and on
        /// success it builds the download task if needed and runs it.
        /// </summary>
        private void OnPrepareCompleted(object sendor, KRPrepareResultEventArgs prepareResult)
        {

            // A failed prepare ends the flow before any download task is built or run.
            if (!prepareResult.Success)
            {
                OnPredownloadCompleteChanged(new KRUpdateResult
                {
                    Success = false,
                    ErrorCode = prepareResult.ErrorCode,
                    ErrorMessage = prepareResult.ErrorMessage,
                    ErrorType = KRUpdateResult.ERROR_TYPE_GET_INDEX_FILE_ERROR,
                    State = KRPreDownloadState.CHECK
                });
                return;
            }

            // The download task is likewise built once per target version. On a second prepare
            // completion for that version the existing task is rerun with its original file list
            // and paths, and the size baseline is not refreshed.
            if (this._resourcesDownloadTask == null)
            {
                // 获取增量 文件集合 和 大小
                if (_updateInfo == null || _updateInfo.Size == 0)
                {
                    OnPredownloadCompleteChanged(new KRUpdateResult
                    {
                        Success = false,
                        ErrorCode = KRResourceError.UPDATE_FLOW_UPDATE_INFO_INVALID,
                        ErrorMessage = "KRPredwonloadFlow.Exec, updateInfo is empty",
                        State = KRPreDownloadState.CHECK
                    });
                    return;
                }

                // A null download list is swapped for an empty one, so the task always gets a
                // list.
                List<KRDownloadInfo> updateFileList = prepareResult.KRDownloadInfoList == null
                    ? new List<KRDownloadInfo>() : prepareResult.KRDownloadInfoList;

                // The baseline comes from the prepare result, while the total comes from the
                // update info. Progress percentages depend on both being in the same units.
                this._completedSizeBeforeDownload = prepareResult.CompletedSize;
                this._totalSize = _updateInfo.Size;
                this._updateFileInfoList = prepareResult.KRUpdateFileInfoList;

                // 资源解压目录
                this._downloadBaseDestPath = _configManager.ResCacheDirPath;

                // Only the first pack's BaseUrl and Folder form the CDN base URL used for every
                // file in this download.
                KRPackUpdateInfo primaryPack = _updateInfo.PackUpdateInfos?.FirstOrDefault();
                if (primaryPack == null)
                {
                    OnPredownloadCompleteChanged(new KRUpdateResult
                    {
                        Success = false,
                        ErrorCode = KRResourceError.UPDATE_FLOW_UPDATE_INFO_INVALID,
                        ErrorMessage = "PackUpdateInfos is empty (predownload)",
                        State = KRPreDownloadState.CHECK
                    });
                    return;
                }
                var cdnBaseUrl = KRSharedUtils.PathUtils.Combine(primaryPack.BaseUrl, primaryPack.Folder);
                // The task writes into the resource cache directory and reports through the three
                // handlers below, which turn its events into pre-download progress and results.
                this._resourcesDownloadTask = new KRResourcesDownloadTask(_configManager, _updateInfo.CdnList, updateFileList,
                    cdnBaseUrl, this._downloadBaseDestPath,
                    OnDownloadProgressChanged, OnDownloadStateChanged);
                this._resourcesDownloadTask.SetMd5CheckProgressCallback(OnDownloadMd5CheckProgressChanged);
                // These extra fields tag the download's own reports with the disk type and a
                // preDownload type, under the update-info tracking context.
                this._resourcesDownloadTask.SetExtInfos(
                    new Dictionary<string, object> { { "disk_properties", _configManager.DiskType }, { "download_type", "preDownload" } },
                    KRTrackGameContextFactory.FromUpdateInfo(_configManager, _updateInfo));
            }

            // The flag is cleared before each run, so MD5 progress from a rerun is not forwarded
            // until downloaded bytes reach the total again.
            this._isResourcesDownloadComplete = false;
            this._resourcesDownloadTask.Run();
        }

        /// <summary>
        /// MD5 progress is forwarded under the CHECK_DOWNLOADED_FILE state. For example, 250 of
        /// 1000 bytes checked gives 25%.
        /// </summary>
        private void OnDownloadMd5CheckProgressChanged(object sendor, KRDownloadMd5CheckProgressChangedEventArgs md5CheckProgressInfo)
        {
            if (_isResourcesDownloadComplete)
            {
                OnPredownloadProgressChanged(KRPreDownloadState.CHECK_DOWNLOADED_FILE, new KRUpdateProgressInfo
                {
                    TotalSize = md5CheckProgressInfo.TotalBytes,
                    CompletedSize = md5CheckProgressInfo.CompletedBytesSize,
                    ProgressPercentage = (int)(md5CheckProgressInfo.CompletedBytesSize * 1.0 / md5CheckProgressInfo.TotalBytes * 100)
                });
            }
        }

        /// <summary>
        /// Turns raw download progress into whole-update progress. For example, a baseline of 300,
        /// 200 received and a total of 1000 give a completed size of 500, which is 50%.
        /// </summary>
        private void OnDownloadProgressChanged(object sendor, KRDownloadProgressChangedEventArgs progressInfo)
        {
            long downloadCompletedSize = this._completedSizeBeforeDownload + progressInfo.ReceivedBytesSize;
            long remainingTime = KRUpdateProgressInfo.MAX_REMAINING_TIME;
            if (progressInfo.BytesPerSecondSpeed > 0)
            {
                // The remaining time uses only this session's bytes. For example, 700 to receive,
                // 200 received and a speed of 100 give 5. With no speed the maximum constant is
                // used.
                remainingTime = (long)((progressInfo.TotalBytesToReceive - progressInfo.ReceivedBytesSize) / progressInfo.BytesPerSecondSpeed);
            }

            // Equality is required, so the flag flips only when the combined count lands exactly
            // on the update's total size.
            if (downloadCompletedSize == this._totalSize)
            {
                _isResourcesDownloadComplete = true;
            }

            // Progress is reported under the DOWNLOADING state and goes through the same throttle
            // as the MD5 progress.
            OnPredownloadProgressChanged(KRPreDownloadState.DOWNLOADING, new KRUpdateProgressInfo
            {
                TotalSize = this._totalSize,
                CompletedSize = downloadCompletedSize,
                Speed = progressInfo.BytesPerSecondSpeed,
                ProgressPercentage = (int)(downloadCompletedSize * 1.0 / _totalSize * 100),
                RemainingTime = remainingTime
            });
        }

        /// <summary>
        /// Only FAILED and COMPLETE are handled. Other download states produce no callback.
        /// </summary>
        private void OnDownloadStateChanged(object sendor, KRDownloadStateChangedEventArgs stateInfo)
        {
            switch (stateInfo.State)
            {
                case KRDownloadState.FAILED:
                    {
                        // C# 错误码优先透传
                        int finalErrorCode = stateInfo.CSharpErrorCode != 0 ? stateInfo.CSharpErrorCode : (int)stateInfo.ErrorCode;
                        // The error type is network only for the downloader's NETWORK error, and
                        // unknown otherwise.
                        var failedState = new KRUpdateResult
                        {
                            Success = false,
                            ErrorCode = finalErrorCode,
                            ErrorType = (stateInfo.ErrorCode == KRDownloadError.NETWORK) ? KRUpdateResult.ERROR_TYPE_NETWORK : KRUpdateResult.ERROR_TYPE_UNKNOWN,
                            ErrorMessage = $"Download File Fail, Msg: {stateInfo.ErrorMessage}",
                            State = KRPreDownloadState.DOWNLOADING
                        };
                        // 带解压的计算磁盘大小
                        long fileMaxSize = 0;
                        if (_updateInfo != null && _updateInfo.NeedDeCompress)
                        {
                            // A MaxFileSize of -1 falls back to the whole update size. When no
                            // decompression is needed, zero is passed.
                            fileMaxSize = (_updateInfo.MaxFileSize == -1) ? _updateInfo.Size : _updateInfo.MaxFileSize;
                        }
                        // 下载解压过程中更新磁盘大小信息
                        KRResourceHelper.UpdateResultInfoDownloadDiskSizeInfo(failedState, this._configManager, this._resourcesDownloadTask, fileMaxSize);
                        // A failed download leaves the bundle's IsPreDownloadComplete false in the
                        // saved config.
                        OnPredownloadCompleteChanged(failedState);
                        break;
                    }

                case KRDownloadState.COMPLETE:
                    {
                        // 下载完成，更新状态
                        try
                        {
                            // The config is read again from disk instead of reusing the copy from
                            // Exec. This keeps fields written to the file since Exec saved it.
                            MineVanDownloadConfig downloadConfig = MineVanDownloadConfig.Get(_configManager.ResDownloadingConfigFilePath);
                            if (downloadConfig == null)
                            {
                                downloadConfig = new MineVanDownloadConfig(_configManager.ResId);
                            }
                            BundleDownloadState predownloadBundleState = downloadConfig.GetOrCreateBundleState(_updateInfo.BundleName);
                            predownloadBundleState.IsPreDownloadComplete = true;
                            predownloadBundleState.State = MineVanDownloadConfig.STATE_DOWNLOAD_COMPLETE;
                            downloadConfig.SyncBundleToTopLevel(_updateInfo.BundleName);
                            MineVanDownloadConfig.Save(downloadConfig, _configManager.ResDownloadingConfigFilePath);
                            // The success callback runs before the tracking report. Anything
                            // thrown in this block, including by the callback or the report, is
                            // turned into a failed result with the DOWNLOADING state.
                            OnPredownloadCompleteChanged(new KRUpdateResult
                            {
                                Success = true
                            });
                            // 预下载定位埋点[预下载成功]
                            KRTrackReportModule.KRTrackReport.Report(CreateTrackEvent(40605, "preDownload_succ", new Dictionary<string, object>() { }));
                        }
                        catch (Exception e)
                        {
                            OnPredownloadCompleteChanged(new KRUpdateResult
                            {
                                Success = false,
                                ErrorCode = e.HResult,
                                ErrorMessage = e.Message,
                                State = KRPreDownloadState.DOWNLOADING
                            });
                        }
                        break;
                    }

            }
        }

        /// <summary>
        /// This does nothing until the prepare stage has built the download task.
        /// </summary>
        public void Pause()
        {
            _logger.LogInformation("Try Call ResourceDownloadTask Pause");
            _resourcesDownloadTask?.Pause();
        }

        /// <summary>
        /// The callback is passed to the download task's stop, and runs through it once that stop
        /// calls back.
        /// </summary>
        public void Stop(CallbackDelegate callback = null)
        {
            // 更新线程退出
            _logger.LogInformation("Try Call ResourceDownloadTask Stop");
            // The running flag is cleared at once, without waiting for the task to stop. If no
            // download task exists yet, nothing downloads and the callback runs at once.
            PredownloadRunning = false;
            if (_resourcesDownloadTask == null)
            {
                callback?.Invoke();
            }
            // The download task is kept after stopping, so a later Exec or prepare completion for
            // the same version reuses it.
            _resourcesDownloadTask?.Stop(() =>
            {
                callback?.Invoke();
            });
        }

        /// <summary>
        /// Like Pause, this does nothing before the download task exists.
        /// </summary>
        public void Resume()
        {
            _resourcesDownloadTask?.Resume();
        }
    }

}
