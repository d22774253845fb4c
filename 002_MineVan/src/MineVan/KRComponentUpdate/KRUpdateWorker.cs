/*
 * Runs a component update as a stage machine on its own background thread: PRECHECK, then
 * DOWNLOAD, DECOMPRESS, VERIFICATION, REPLACE and FINISHING until FINISHED. Each stage's work is
 * handed to a KRTaskBase subclass through RunTask. Run chooses the stage, HandleResult turns each
 * result into a StageStatusChanged notification and a continue-or-stop decision, and NextStage
 * picks the following stage. Pause, Resume and Stop arrive from other threads and act through a
 * shared ManualResetEvent, the _isStop flag and the current task, with _locker guarding the flag
 * and the task. Retry rewinds the stage with BackToStage, moves to the next CDN and calls Start
 * again.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MineVan.KRComponentUpdate.KRCommon;
using MineVan.KRComponentUpdate.KREventArgs;
using MineVan.KRComponentUpdate.KRTask;
using MineVan.KRTrack;
using KRLogModule;
using KRTrackReportModule;

namespace MineVan.KRComponentUpdate
{
    internal class KRUpdateWorker
    {
        private readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRUpdateWorker>();

        /// <summary>
        /// Starts at the enum's default value and is never reset by Start, so a later run continues
        /// from wherever the previous one broke off or BackToStage left it.
        /// </summary>
        private KRUpdateStage _currStage;
        /// <summary>
        /// Index into CdnList used to build the download URL. Only SwitchNextCDN changes it.
        /// </summary>
        private int _currCdnListIdx;

        /// <summary>
        /// True while no worker thread is inside Run. The thread clears it on entry and sets it on
        /// exit, and Stop sets it so Run breaks at its next check.
        /// </summary>
        private bool _isStop = true;
        private readonly object _locker = new();

        /// <summary>
        /// Signalled means running. Pause resets it, so Run blocks at its next WaitOne, either
        /// before starting a stage or before handling a finished stage's result.
        /// </summary>
        private readonly ManualResetEvent _pauseEvent = new(true);

        private string _cacheFilePath;

        /// <summary>
        /// The task currently or most recently run. Pause, Resume and Stop forward to it under
        /// _locker because they are called from other threads.
        /// </summary>
        private KRTaskBase? _currTask;

        private Thread? _worker;

        /// <summary>
        /// Set only by Retry and only reported in the download tracking event.
        /// </summary>
        private bool _isRedownload;

        public KRUpdateParam? ResourceData { get; private set; }

        /// <summary>
        /// Overwritten by every stage, so after the run ends it holds the result of the stage where
        /// Run stopped.
        /// </summary>
        public KRResult Result { get; private set; } = new();

        /// <summary>
        /// Raised on the worker thread, so handlers run there and not on the thread that called
        /// Start.
        /// </summary>
        public event EventHandler<KRUpdateStageStatusChangedEventArgs>? StageStatusChanged;

        /// <summary>
        /// RunTask adds the handlers present at that moment to each new task, so a handler
        /// subscribed mid-task only receives progress from later tasks.
        /// </summary>
        public event EventHandler<KRProgressChangedEventArgs>? ProgressChanged;

        /// <summary>
        /// resourceData must be non-null with Resource set, because the constructor reads
        /// Resource.Md5 straight away.
        /// </summary>
        public KRUpdateWorker(KRUpdateParam? resourceData)
        {
            ResourceData = resourceData;
            var assemblyPath = Assembly.GetExecutingAssembly().Location;

            // The cache file is named after the package MD5: with the assembly in directory D and
            // Md5 "abc", the download lands in D/UpdaterCache/abc. This lets packages with
            // different hashes keep separate files.
            _cacheFilePath = KRSharedUtils.PathUtils.Combine(Path.GetDirectoryName(assemblyPath)!, "UpdaterCache", ResourceData!.Resource.Md5);
        }

        /// <summary>
        /// StartedAction and StopedAction run on the worker thread around Run. PausedAction and
        /// ResumedAction run on the thread that called Pause or Resume.
        /// </summary>
        public Action? StartedAction;

        public Action? PausedAction;

        public Action? ResumedAction;

        public Action? StopedAction;

        /// <summary>
        /// Allows only one worker thread at a time. A call while the thread is alive logs a warning
        /// and returns.
        /// </summary>
        public void Start()
        {
            lock (_locker)
            {
                if ((_worker != null) && (_worker.IsAlive))
                {
                    _logger.LogWarning("Worker is working");
                    return;
                }
                _worker = new Thread(() =>
                {
                    lock (_locker) _isStop = false;
                    StartedAction?.Invoke();
                    Run();
                    // Runs after Run whether the update finished, failed, was canceled or was
                    // stopped.
                    StopedAction?.Invoke();
                    lock (_locker) _isStop = true;
                });
                _worker.Start();
            }
        }

        /// <summary>
        /// Resets the gate before pausing the task. That way, even if the task returns immediately,
        /// Run waits at its post-stage WaitOne instead of reporting the result.
        /// </summary>
        public void Pause()
        {
            _pauseEvent.Reset();

            lock (_locker)
            {
                _currTask?.Pause();
            }

            PausedAction?.Invoke();
        }

        /// <summary>
        /// Sets the gate first so a paused worker wakes up, then marks the stop and stops the task.
        /// Run then breaks at its stop check before HandleResult, so no CANCELED or FAILED status
        /// is raised for the interrupted stage.
        /// </summary>
        public void Stop()
        {
            _pauseEvent.Set();
            lock (_locker)
            {
                _isStop = true;
                _currTask?.Stop();
            }
        }

        public bool IsRunning()
        {
            return _worker is { IsAlive: true };
        }

        /// <summary>
        /// Same order as Pause, reversed: reopen the gate, then resume the task.
        /// </summary>
        public void Resume()
        {
            _pauseEvent.Set();

            lock (_locker)
            {
                _currTask?.Resume();
            }

            ResumedAction?.Invoke();
        }

        /// <summary>
        /// Marks the next download as a re-download. BackToStage then picks the restart stage from
        /// the stage and Result left behind, and the CDN index advances so the download uses the
        /// next entry. If the worker is still alive, Start only logs a warning, but the stage and
        /// CDN changes remain.
        /// </summary>
        public void Retry()
        {
            _isRedownload = true;
            BackToStage();
            SwitchNextCDN();
            Start();
        }

        /// <summary>
        /// Each pass checks for a stop, waits while paused, announces PROCESSING, runs the stage,
        /// waits again if paused, then lets HandleResult decide whether to go on. When the loop
        /// leaves on a stop, a cancel or a failure, _currStage stays at the stage that ended the
        /// run.
        /// </summary>
        private void Run()
        {
            while (_currStage != KRUpdateStage.FINISHED)
            {
                if (WhetherToStop())
                {
                    break;
                }

                _pauseEvent.WaitOne();
                // No Result is attached here because the stage has not produced one yet.
                OnStageStatusChanged(new KRUpdateStageStatusChangedEventArgs
                {
                    Stage = _currStage,
                    Status = KRUpdateStageStatus.PROCESSING,
                });
                switch (_currStage)
                {
                    case KRUpdateStage.PRECHECK:
                        Result = PreCheckResource();
                        break;

                    case KRUpdateStage.DOWNLOAD:
                        Result = DownloadResource();
                        break;

                    case KRUpdateStage.DECOMPRESS:
                        Result = DecompressResource();
                        break;

                    case KRUpdateStage.VERIFICATION:
                        Result = VerifyResource();
                        break;

                    case KRUpdateStage.REPLACE:
                        Result = ReplaceFiles();
                        break;

                    case KRUpdateStage.FINISHING:
                        Result = CompleteUpdating();
                        break;
                }

                // A pause that arrives while the stage task runs holds the result here until
                // Resume or Stop.
                _pauseEvent.WaitOne();
                // The stop check comes first and short-circuits, so after Stop the stage's result
                // is never reported.
                if (WhetherToStop() || !HandleResult(Result))
                {
                    break;
                }

                // NextStage needs the error because PRECHECK branches on it. For example, a
                // PRECHECK error leads to DOWNLOAD instead of REPLACE.
                NextStage(Result.Error);
            }

            // Adds a final SUCCESSFUL notification with Stage FINISHED, on top of the one
            // HandleResult already raised for FINISHING.
            if (_currStage == KRUpdateStage.FINISHED)
            {
                OnStageStatusChanged(new KRUpdateStageStatusChangedEventArgs
                {
                    Stage = _currStage,
                    Status = KRUpdateStageStatus.SUCCESSFUL,
                    Result = Result
                });
            }
        }

        private bool WhetherToStop()
        {
            lock (_locker)
            {
                return _isStop;
            }
        }

        /// <summary>
        /// Returns true to continue to NextStage. The order of checks matters: OPERATION_CANCELED
        /// wins in every stage, a PRECHECK error is reported FAILED but still continues, so the
        /// package is downloaded, and only after that does WhetherToStop(error) decide.
        /// </summary>
        private bool HandleResult(KRResult result)
        {
            if (result.Error == KRError.OPERATION_CANCELED)
            {
                OnStageStatusChanged(new KRUpdateStageStatusChangedEventArgs
                {
                    Stage = _currStage,
                    Status = KRUpdateStageStatus.CANCELED,
                    Result = result
                });
                return false;
            }

            if (_currStage == KRUpdateStage.PRECHECK && result.Error != KRError.NO_ERROR)
            {
                OnStageStatusChanged(new KRUpdateStageStatusChangedEventArgs
                {
                    Stage = _currStage,
                    Status = KRUpdateStageStatus.FAILED,
                    Result = result
                });
                return true;
            }

            // A VERIFICATION error other than FILE_NOT_EXISTS or CHECK_FILE_MD5_FAILED fails this
            // test. It is reported as SUCCESSFUL and the run moves on to REPLACE with the error
            // still in Result.
            if (WhetherToStop(result.Error))
            {
                OnStageStatusChanged(new KRUpdateStageStatusChangedEventArgs
                {
                    Stage = _currStage,
                    Status = KRUpdateStageStatus.FAILED,
                    Result = result
                });
                return false;
            }

            OnStageStatusChanged(new KRUpdateStageStatusChangedEventArgs
            {
                Stage = _currStage,
                Status = KRUpdateStageStatus.SUCCESSFUL,
                Result = result
            });
            return true;
        }

        /// <summary> 是否需要停止任务 </summary>
        private bool WhetherToStop(KRError error)
        {
            // Outside VERIFICATION any error stops the run, e.g. a DOWNLOAD error. Inside
            // VERIFICATION only the two file errors below stop it.
            if (_currStage != KRUpdateStage.VERIFICATION && error != KRError.NO_ERROR)
            {
                return true;
            }

            if (error == KRError.FILE_NOT_EXISTS || error == KRError.CHECK_FILE_MD5_FAILED)
            {
                return true;
            }

            return false;
        }

        /// <summary> 切换下一阶段 </summary>
        private void NextStage(KRError error)
        {
            // PRECHECK is the only stage whose successor depends on the error. NO_ERROR means the
            // unpacked files already verified, so DOWNLOAD, DECOMPRESS and VERIFICATION are
            // skipped and the run goes straight to REPLACE.
            switch (_currStage)
            {
                case KRUpdateStage.PRECHECK:
                    _currStage = error == KRError.NO_ERROR ? KRUpdateStage.REPLACE : KRUpdateStage.DOWNLOAD;
                    break;
                case KRUpdateStage.DOWNLOAD:
                    _currStage = KRUpdateStage.DECOMPRESS;
                    break;
                case KRUpdateStage.DECOMPRESS:
                    // A "revert" marker inside the unpacked version folder skips VERIFICATION and
                    // REPLACE. With UnzipPath U and Version "1.2.0", the file checked is
                    // U/1.2.0/revert.
                    if (File.Exists(Path.Join(ResourceData!.UnzipPath, ResourceData!.Resource.Version, "revert")))
                    {
                        _currStage = KRUpdateStage.FINISHING;
                    }
                    else
                    {
                        _currStage = KRUpdateStage.VERIFICATION;
                    }
                    break;
                case KRUpdateStage.VERIFICATION:
                    _currStage = KRUpdateStage.REPLACE;
                    break;
                case KRUpdateStage.REPLACE:
                    _currStage = KRUpdateStage.FINISHING;
                    break;
                case KRUpdateStage.FINISHING:
                    _currStage = KRUpdateStage.FINISHED;
                    break;
            }

            _logger.LogInformation($"next stage: {_currStage}");
        }

        /// <summary> 返回到相应阶段 </summary>
        private void BackToStage()
        {
            // Chooses where Retry restarts. FINISHING and REPLACE stay put so that stage is simply
            // rerun, unless REPLACE failed with UNAUTHORIZED_ACCESS. Every other stage, including
            // PRECHECK, restarts at DOWNLOAD.
            if (_currStage == KRUpdateStage.FINISHING)
            {
                return;
            }

            if (_currStage == KRUpdateStage.REPLACE && Result.Error != KRError.UNAUTHORIZED_ACCESS)
            {
                return;
            }

            _currStage = KRUpdateStage.DOWNLOAD;
        }

        /// <summary> 预检查 </summary>
        private KRResult PreCheckResource()
        {
            // Report Track
            KRTrackReport.Report(new KRTrackReportEvent(42004,
                "starter_webViewCheck_exe_checkResources",
                new Dictionary<string, object>()));

            // 查看资源的目录是否存在
            var path = ResourceData!.UnzipPath;
            // A missing unpack directory yields PRE_CHECK_ERROR, which HandleResult reports as
            // FAILED and NextStage turns into DOWNLOAD.
            if (!Path.Exists(path))
            {
                return new KRResult
                {
                    Error = KRError.PRE_CHECK_ERROR,
                };
            }

            _logger.LogInformation($"Path[{path}] exists, verify resource");

            // 通过校验文件中的内容，查看资源是否完整
            // 校验filechecklist.json的md5值
            try
            {
                var infoFilePath = System.IO.Path.Combine(path, "filechecklist.json");
                var md5 = KRComponentUpdate.KRCommon.KRUtils.GetFileMD5(infoFilePath);
                _logger.LogInformation(
                    $"{infoFilePath} md5: {md5}, expected md5: {ResourceData.Resource.FileCheckListMd5}");
                // The comparison ignores case, so upper- and lower-case hex digests of the same
                // hash match.
                if (!md5.Equals(ResourceData.Resource.FileCheckListMd5, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogError(
                        $"The md5[{md5}] of {infoFilePath} is not equal {ResourceData.Resource.FileCheckListMd5}");
                    return new KRResult
                    {
                        Error = KRError.PRE_CHECK_ERROR,
                        Message = "Failed to check the md5 of file"
                    };
                }
            }
            catch (Exception e)
            {
                // Exceptions from hashing the manifest, such as the file being absent, become
                // PRE_CHECK_ERROR instead of escaping the worker thread.
                _logger.LogWarning("Failed to verify filchecklist.json", null, null, e);
                return new KRResult
                {
                    Error = KRError.PRE_CHECK_ERROR,
                    Message = "Failed to check the md5 of filchecklist.json"
                };
            }

            // The full per-file check runs only when the manifest hash matches. Its result becomes
            // the precheck result, so any verification error other than OPERATION_CANCELED also
            // leads to DOWNLOAD.
            return VerifyResource();
        }

        /// <summary> 下载资源 </summary>
        private KRResult DownloadResource()
        {
            // Returned as a stage error, so HandleResult reports FAILED and the run stops.
            if (ResourceData!.CdnList.Count == 0)
            {
                _logger.LogError("cnd list is empty");
                return new KRResult
                {
                    Error = KRError.INTERNAL_ERROR,
                    Message = "cnd list is empty"
                };
            }

            var result = new KRResult();
            // Repeats only while an attempt reports UNSUPPORT_RANGE_DOWNLOAD and the cache file
            // can be deleted. If the delete throws, the loop ends and that error result is
            // returned.
            while (true)
            {
                result = DownloadResourceImpl();
                if (result.Error != KRError.UNSUPPORT_RANGE_DOWNLOAD)
                {
                    break;
                }

                // 当不支持断点续传时 删除缓存文件 重试下载
                try
                {
                    KRComponentUpdate.KRCommon.KRUtils.DeleteFile(_cacheFilePath);
                }
                catch (Exception e)
                {
                    _logger.LogError($"Failed to delete file[{_cacheFilePath}], result={e.HResult}, msg: {e.Message}");
                    break;
                }
            }

            return result;
        }

        private KRResult DownloadResourceImpl()
        {
            // Report Track
            KRTrackReport.Report(new KRTrackReportEvent(42005,
                "starter_webViewCheck_exe_downloadResources",
                new Dictionary<string, object>
                {
                    { "starter_webViewCheck_isReDownload", _isRedownload },
                    { "starter_webViewCheck_cdnUrl", ResourceData!.CdnList[_currCdnListIdx] }
                }));

            var resource = ResourceData!.Resource;

            // Uses the CDN chosen by _currCdnListIdx, so SwitchNextCDN decides which entry the
            // next attempt hits.
            var url = GetUrl(ResourceData!.CdnList[_currCdnListIdx], resource.Path);

            _logger.LogInformation("Download url is " + url);

            // The expected MD5 and size go to the task along with the cache path, the same file
            // DECOMPRESS reads and FINISHING deletes.
            return RunTask(new KRFileDownloadTask(url, _cacheFilePath, resource.Md5, resource.Size));
        }

        private KRResult DecompressResource()
        {
            // Report Track
            KRTrackReport.Report(new KRTrackReportEvent(42006,
                "starter_webViewCheck_exe_unzipResources",
                new Dictionary<string, object>()));

            _logger.LogInformation($"Decompress resource to " + ResourceData!.UnzipPath);

            // Unpacks the cached download into UnzipPath, where PRECHECK and VERIFICATION later
            // look for filechecklist.json.
            return RunTask(new KRFileDecompressTask(_cacheFilePath, ResourceData.UnzipPath));
        }

        private KRResult VerifyResource()
        {
            // Report Track
            KRTrackReport.Report(new KRTrackReportEvent(42007,
                "starter_webViewCheck_exe_verifyResources",
                new Dictionary<string, object>()));

            // The same manifest path PreCheckResource hashes, inside UnzipPath.
            var infoPath = System.IO.Path.Combine(ResourceData!.UnzipPath, "filechecklist.json");
            return RunTask(new KRFileVerificationTask(ResourceData.UnzipPath, infoPath));
        }

        private Dictionary<string, string> GetReplaceFiles()
        {
            return new Dictionary<string, string>();
        }

        private KRResult ReplaceFiles()
        {
            // Report Track
            KRTrackReport.Report(new KRTrackReportEvent(42008,
                "starter_webViewCheck_exe_migrateResources",
                new Dictionary<string, object>()));

            return RunTask(new KRFileReplaceTask(GetReplaceFiles()));
        }

        /// <summary>
        /// The task is published under _locker so Pause, Resume and Stop on other threads see it
        /// before it starts running.
        /// </summary>
        private KRResult RunTask(KRTaskBase task)
        {
            lock (_locker)
            {
                _currTask = task;
            }

            _currTask.ProgressHandler += ProgressChanged;
            return _currTask.Run();
        }

        /// <summary>
        /// Returns a fresh KRResult whether or not the cache file could be deleted; a failed delete
        /// is only logged.
        /// </summary>
        private KRResult CompleteUpdating()
        {
            // Report Track
            KRTrackReport.Report(new KRTrackReportEvent(42009,
                "starter_webViewCheck_exe_end",
                new Dictionary<string, object>()));

            // 删除资源下载缓存的压缩文件
            try
            {
                KRComponentUpdate.KRCommon.KRUtils.DeleteFile(_cacheFilePath);
            }
            catch (Exception e)
            {
                _logger.LogWarning("Failed to delete cache file[" + _cacheFilePath + "]", null, null, e);
            }

            return new KRResult();
        }

        #region Getter、Setter

        /// <summary>
        /// Wraps around: with three CDNs, index 2 becomes 0. The modulo by Count throws
        /// DivideByZeroException if the list is empty.
        /// </summary>
        public void SwitchNextCDN()
        {
            _currCdnListIdx = (_currCdnListIdx + 1) % ResourceData!.CdnList.Count;
            _logger.LogInformation("Switch cdn to '" + ResourceData.CdnList[_currCdnListIdx]);
        }

        #endregion

        #region extern function

        /// <summary>
        /// Joins with exactly one slash at the seam: "base" + "pkg.zip" and "base/" + "/pkg.zip"
        /// both give "base/pkg.zip". An empty cdn or uri gives "".
        /// </summary>
        private static string GetUrl(string cdn, string uri)
        {
            if (string.IsNullOrEmpty(cdn) || string.IsNullOrEmpty(uri))
            {
                return "";
            }

            if (cdn.Last() != '/' && uri.First() != '/')
            {
                return cdn + @"/" + uri;
            }

            if (cdn.Last() == '/' && uri.First() == '/')
            {
                return cdn + uri.Substring(1);
            }

            return cdn + uri;
        }

        #endregion

        #region event

        /// <summary>
        /// Called from Run, so it always executes on the worker thread.
        /// </summary>
        private void OnStageStatusChanged(KRUpdateStageStatusChangedEventArgs e)
        {
            StageStatusChanged?.Invoke(this, e);
        }

        private void OnProgressChanged(KRProgressChangedEventArgs e)
        {
            ProgressChanged?.Invoke(this, e);
        }

        #endregion
    }
}
