/*
 * Runs a resource update on a background thread as a series of stages: a precheck of an already
 * unpacked version, then download of a package into a cache file, decompression, verification
 * against a checklist, replacement of executables and cleanup. Run calls one stage method at a
 * time. It passes the stage's KRResult to HandleResult, which raises status events and decides
 * whether to go on, and then to NextStage, which picks the next stage. Pause, Resume and Stop can
 * be called from other threads; they reach the loop through _pauseEvent, _isStop and _currTask,
 * and the last two are guarded by _locker. Retry rewinds the stage and starts a new thread from
 * there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using MineVanUpdater.KRCommon;
using MineVanUpdater.KREventArgs;
using MineVanUpdater.KRTrack;
using MineVanUpdater.KRTask;

using KRTrackReportModule;
using KRDownloader;

using KRLogModule;
using MineVanUpdater.KRDownload;

namespace MineVanUpdater;

internal class KRUpdateWorker
{
    private readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRUpdateWorker>();

    // 流程状态
    private KRUpdateStage _currStage;
    /// <summary>
    /// Index into ResourceData.CdnList of the CDN used when CDN selection is disabled; it starts at
    /// 0 and changes only through SwitchNextCDN.
    /// </summary>
    private int _currCdnListIdx;

    // 更新参数
    public KRUpdateParam ResourceData { get; private set; }
    /// <summary>
    /// Download target, &lt;assembly dir&gt;/UpdaterCache/&lt;resource Md5&gt;; the download,
    /// decompress and finishing stages all use this one path, and it is deleted at the end or when
    /// the CDN rejects range requests.
    /// </summary>
    private string _cacheFilePath;

    // 更新结果
    public KRCommon.KRResult Result { get; private set; } = new();

    // 线程状态
    private bool _isStop = true;
    /// <summary>
    /// Guards _isStop and _currTask, which are read and written both by the worker thread and by
    /// the caller's thread.
    /// </summary>
    private readonly object _locker = new();
    private KRTaskBase? _currTask;
    private Thread? _worker;
    /// <summary>
    /// Starts signaled; Pause resets it so the run loop blocks at its next WaitOne, and Resume or
    /// Stop set it again.
    /// </summary>
    private readonly ManualResetEvent _pauseEvent = new(true);
    /// <summary>
    /// Set by Retry and used only in the download tracking event, to tell a repeated download from
    /// the first one.
    /// </summary>
    private bool _isRedownload;

    /// <summary>
    /// Started and Stoped run on the worker thread, before the stage loop and after it ends for any
    /// reason; Paused and Resumed run on whichever thread called Pause or Resume.
    /// </summary>
    public Action? StartedAction;
    public Action? PausedAction;
    public Action? ResumedAction;
    public Action? StopedAction;

    // 更新阶段事件
    public event EventHandler<KRUpdateStageStatusChangedEventArgs>? StageStatusChanged;
    public event EventHandler<KRProgressChangedEventArgs>? ProgressChanged;

    private readonly KRExperimentParam _experimentParam;

    /// <summary>
    /// The cache path is fixed here, so one worker always downloads into the same file for this
    /// resource's Md5.
    /// </summary>
    public KRUpdateWorker(KRUpdateParam resourceData, KRExperimentParam experimentParam)
    {
        ResourceData = resourceData;
        _experimentParam = experimentParam;

        var selfPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
        _cacheFilePath = KRSharedUtils.PathUtils.Combine(Path.GetDirectoryName(selfPath)!, "UpdaterCache", ResourceData.Resource.Md5);
    }

    /// <summary>
    /// Only logs a warning if an earlier worker thread is still alive; otherwise a new thread runs
    /// the loop from the current _currStage, so a later call continues from the stage where the
    /// previous run ended.
    /// </summary>
    public void Start()
    {
        lock (_locker)
        {
            if (_worker != null && _worker.IsAlive)
            {
                _logger.LogWarning("Worker is working");
                return;
            }

            _worker = new Thread(() =>
            {
                // _isStop is cleared on the new thread itself and set back once Run returns, so
                // WhetherToStop reports true while no thread is working.
                lock (_locker)
                {
                    _isStop = false;
                }

                StartedAction?.Invoke();

                Run();

                StopedAction?.Invoke();

                lock (_locker)
                {
                    _isStop = true;
                }
            });
            _worker.Start();
        }
    }

    public void Pause()
    {
        // Reset comes before pausing the task so that, once the current task returns, Run waits at
        // its WaitOne instead of moving on to the next stage.
        _pauseEvent.Reset();

        lock (_locker)
        {
            _currTask?.Pause();
        }

        PausedAction?.Invoke();
    }

    public void Stop()
    {
        // Setting the event releases a thread blocked in Run's WaitOne so it can reach
        // WhetherToStop and leave the loop; the running task is told to stop as well.
        _pauseEvent.Set();

        lock (_locker)
        {
            _isStop = true;
            _currTask?.Stop();
        }
    }

    /// <summary>
    /// Read without the lock; true only while a thread created by Start is executing.
    /// </summary>
    public bool IsRunning()
    {
        return _worker != null && _worker.IsAlive;
    }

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
    /// Rewinds the stage with BackToStage, moves to the next CDN when the fixed-CDN download is in
    /// use, then starts a new thread. Example: with three CDNs and index 2, the retry downloads
    /// from index 0.
    /// </summary>
    public void Retry()
    {
        _isRedownload = true;
        BackToStage();

        if (!_experimentParam.EnableCDNSelect)
        {
            SwitchNextCDN();
        }

        Start();
    }

    #region 更新流程

    /// <summary>
    /// Each pass checks for stop, waits while paused, reports PROCESSING, runs the stage, and waits
    /// again while paused so that a pause during the stage holds back its result. Only then does it
    /// report the result and advance. The loop ends at FINISHED, on stop, or when HandleResult
    /// returns false.
    /// </summary>
    private void Run()
    {
        while (_currStage != KRUpdateStage.FINISHED)
        {
            if (WhetherToStop()) break;
            _pauseEvent.WaitOne();

            OnStageStatusChanged(new KRUpdateStageStatusChangedEventArgs
            {
                Stage = _currStage,
                Status = KRUpdateStageStatus.PROCESSING,
            });

            // 开始执行对应阶段
            switch (_currStage)
            {
                case KRUpdateStage.PRECHECK: Result = PreCheckResource(); break;
                case KRUpdateStage.DOWNLOAD: Result = DownloadResource(); break;
                case KRUpdateStage.DECOMPRESS: Result = DecompressResource(); break;
                case KRUpdateStage.VERIFICATION: Result = VerifyResource(); break;
                case KRUpdateStage.REPLACE: Result = ReplaceFiles(); break;
                case KRUpdateStage.FINISHING: Result = CompleteUpdating(); break;
            }

            _pauseEvent.WaitOne();

            // 处理当前阶段执行结果
            if (WhetherToStop() || !HandleResult(Result)) break;

            // 目标下一阶段
            NextStage(Result.Error);
        }

        // Reached only when the loop went through FINISHING; a stopped, canceled or failed run
        // leaves _currStage at the stage where it ended, which BackToStage works from.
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
    /// Raises the status event for the stage just run and returns whether the loop should continue.
    /// Cancellation always ends the run. A precheck error is reported as FAILED, but the loop
    /// continues, and NextStage turns that into a download. Other errors are judged by
    /// WhetherToStop(KRError).
    /// </summary>
    private bool HandleResult(KRResult result)
    {
        if (result.Error == KRCommon.KRError.OPERATION_CANCELED)
        {
            OnStageStatusChanged(new KRUpdateStageStatusChangedEventArgs
            {
                Stage = _currStage,
                Status = KRUpdateStageStatus.CANCELED,
                Result = result
            });
            return false; // 退出
        }

        // 当前为preCheck阶段：如果preCheck失败时，还需继续后续阶段
        if (_currStage == KRUpdateStage.PRECHECK && result.Error != KRCommon.KRError.NO_ERROR)
        {
            OnStageStatusChanged(new KRUpdateStageStatusChangedEventArgs
            {
                Stage = _currStage,
                Status = KRUpdateStageStatus.FAILED,
                Result = result
            });
            return true; // 还需继续
        }

        if (WhetherToStop(result.Error))
        {
            OnStageStatusChanged(new KRUpdateStageStatusChangedEventArgs
            {
                Stage = _currStage,
                Status = KRUpdateStageStatus.FAILED,
                Result = result
            });
            return false; // 退出
        }

        OnStageStatusChanged(new KRUpdateStageStatusChangedEventArgs
        {
            Stage = _currStage,
            Status = KRUpdateStageStatus.SUCCESSFUL,
            Result = result
        });
        return true; // 还需继续
    }

    /// <summary>
    /// Outside VERIFICATION any error ends the run. In VERIFICATION only FILE_NOT_EXISTS and
    /// CHECK_FILE_MD5_FAILED end it; other verification errors are reported as SUCCESSFUL and the
    /// flow moves on to REPLACE.
    /// </summary>
    private bool WhetherToStop(KRError error)
    {
        if (_currStage != KRUpdateStage.VERIFICATION && error != KRError.NO_ERROR)
            return true;

        if (error == KRError.FILE_NOT_EXISTS || error == KRError.CHECK_FILE_MD5_FAILED)
        // 当校验resource失败时，退出主流程
            return true;

        return false;
    }

    /// <summary>
    /// Order: PRECHECK, then REPLACE on success or DOWNLOAD on failure; then DOWNLOAD, DECOMPRESS,
    /// VERIFICATION, REPLACE, FINISHING, FINISHED. After DECOMPRESS, a file named revert inside the
    /// unpacked version folder sends the flow straight to FINISHING, skipping verification and
    /// replacement.
    /// </summary>
    private void NextStage(KRError error)
    {
        switch (_currStage)
        {
            case KRUpdateStage.PRECHECK:
                // preCheck成功时跳到替换阶段，否则跳到下载阶段
                _currStage = (error == KRError.NO_ERROR) ? KRUpdateStage.REPLACE : KRUpdateStage.DOWNLOAD;
                break;
            case KRUpdateStage.DOWNLOAD:
                _currStage = KRUpdateStage.DECOMPRESS;
                break;
            case KRUpdateStage.DECOMPRESS:
                // 解压缩完成后，是否跳转到验证更新包的流程，取决于服务器的resource信息
                // 当服务端的有需要回退到上一个版本的数据时，跳转到结束阶段
                if (!File.Exists(Path.Join(ResourceData.UnzipPath, ResourceData.Resource.Version, "revert")))
                {
                    _currStage = KRUpdateStage.VERIFICATION;
                }
                else
                {
                    _currStage = KRUpdateStage.FINISHING;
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

    /// <summary>
    /// Picks where Retry restarts: FINISHING stays put, REPLACE stays unless its error was
    /// VERIFY_AND_REPLACE_ERROR, and every other stage, PRECHECK included, goes back to DOWNLOAD.
    /// </summary>
    private void BackToStage()
    {
        if (_currStage == KRUpdateStage.FINISHING)
        {
            return;
        }

        if (_currStage == KRUpdateStage.REPLACE && Result.Error != KRCommon.KRError.VERIFY_AND_REPLACE_ERROR)
        {
            return;
        }

        _currStage = KRUpdateStage.DOWNLOAD;
    }

    /// <summary>
    /// Checks whether &lt;UnzipPath&gt;/&lt;Version&gt; already holds this version. The folder must
    /// exist and filechecklist.json must match the expected MD5, compared without case; an
    /// exception while hashing also counts as failure. Only then is the full verification run, and
    /// its result becomes the precheck result.
    /// </summary>
    private KRResult PreCheckResource()
    {
        KRTrackReport.Report(new KRTrackReportEvent(40204, "starter_update_exe_checkResource", new Dictionary<string, object>()));

        var dir = Path.Combine(ResourceData.UnzipPath, ResourceData.Resource.Version);
        // 判断是否存在文件夹
        if (!Path.Exists(dir))
        {
            return new KRResult { Error = KRCommon.KRError.PRE_CHECK_ERROR };
        }

        _logger.LogInformation("Path[" + dir + "] exists, verify resource");

        try
        {
            var file = Path.Combine(dir, "filechecklist.json");
            var md5 = KRUtils.GetFileMD5(file);
            _logger.LogInformation($"{file} md5: {md5}, expected md5: {ResourceData.Resource.FileCheckListMd5}");

            // ignore-case
            if (!md5.Equals(ResourceData.Resource.FileCheckListMd5, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogError($"The md5[{md5}] of {file} is not equal {ResourceData.Resource.FileCheckListMd5}");
                return new KRResult { Error = KRCommon.KRError.PRE_CHECK_ERROR, Message = "Failed to check the md5 of file" };
            }
        }
        catch (Exception e)
        {
            _logger.LogWarning("Failed to verify filchecklist.json", null, null, e);
            return new KRResult { Error = KRCommon.KRError.PRE_CHECK_ERROR, Message = "Failed to check the md5 of filchecklist.json" };
        }

        return VerifyResource();
    }

    /// <summary>
    /// An empty CDN list fails at once with INTERNAL_ERROR. When the download reports
    /// UNSUPPORT_RANGE_DOWNLOAD, the partial cache file is deleted and the download starts over. If
    /// the delete throws, that range error result is returned as is.
    /// </summary>
    private KRResult DownloadResource()
    {
        if (ResourceData.CdnList.Count == 0)
        {
            _logger.LogError("cnd list is empty");
            return new KRResult { Error = KRCommon.KRError.INTERNAL_ERROR, Message = "cnd list is empty" };
        }

        KRResult result;
        while (true)
        {
            result = DownloadResourceImpl();

            // 如果CDN不支持断点续传，则删除缓存，并回调继续尝试
            if (result.Error == KRCommon.KRError.UNSUPPORT_RANGE_DOWNLOAD)
            {
                try
                {
                    KRUtils.DeleteFile(_cacheFilePath);
                }
                catch (Exception e)
                {
                    _logger.LogError($"Failed to delete file[{_cacheFilePath}], result={e.HResult}, msg: {e.Message}");
                    break;
                }
            }
            else
            {
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// Builds one of two tasks for the same cache file, size and MD5. With CDN selection enabled,
    /// KRCDNSelectDownloadTask gets the whole CDN list and CDNTestDuration. Otherwise
    /// KRFileDownloadTask uses the single CDN at _currCdnListIdx.
    /// </summary>
    private KRResult DownloadResourceImpl()
    {
        var file = ResourceData.Resource;
        KRTaskBase downloadTask;
        if (_experimentParam.EnableCDNSelect)
        {
            _logger.LogInformation("Use CND select download");

            var downloadInfo = new KRDownloadInfo(file.Path, _cacheFilePath, file.Size, file.Md5, null);
            var selectDownloadTask = new KRCDNSelectDownloadTask(ResourceData.CdnList, downloadInfo, _experimentParam.CDNTestDuration);
            // In this branch the download tracking event is sent only once the best CDN is known,
            // because its URL is part of the report.
            selectDownloadTask.SetTestCDNFinishedCallback((string bestCDNUrl) =>
            {
                _logger.LogInformation("Best CND url is " + bestCDNUrl);

                KRTrackReport.Report(new KRTrackReportEvent(40205,
                "starter_update_exe_downloadResources", new Dictionary<string, object>
                {
                    ["starter_update_isReDownload"] = _isRedownload,
                    ["starter_update_cdnUrl"] = bestCDNUrl,
                    ["starter_update_required_space"] = ResourceData.Resource.Size,
                    ["starter_update_disk_space"] = KRUtils.GetDiskFreeSpace(_cacheFilePath),
                }));
            });
            // Only read-block timeouts and download errors are reported, each with the target
            // version added to the downloader's own parameters; any other event type returns
            // without reporting.
            selectDownloadTask.SetDownloadEventCallback((KRCDNSelectDownloader.DownloadEvent eventType, Dictionary<string, object> eventParams) =>
            {
                var eventID = 0;
                var eventName = "";
                switch (eventType)
                {
                    case KRCDNSelectDownloader.DownloadEvent.READ_BLOCK_TIMEOUT:
                        eventID = 50400;
                        eventName = "dev_download_launcher_read_block_timeout";
                        // A failure to read the version metadata must not break reporting, so the
                        // version falls back to an empty string.
                        try
                        {
                            eventParams["starter_version"] = KRUtils.GetExeMetadata("Version") ?? "";
                        }
                        catch (Exception e)
                        {
                            eventParams["starter_version"] = "";
                            _logger.LogError("Get launcher version failed", null, null, e);
                        }
                        eventParams["starter_targetVersion"] = ResourceData.Resource.Version;
                        break;
                    case KRCDNSelectDownloader.DownloadEvent.DOWNDLOAD_ERROR:
                        eventID = 40215;
                        eventName = "starter_update_down_error";
                        eventParams["starter_targetVersion"] = ResourceData.Resource.Version;
                        break;
                    default:
                        return;
                }

                KRTrackReport.Report(new KRTrackReportEvent(eventID, eventName, eventParams));
            });
            downloadTask = selectDownloadTask;
        }
        else
        {
            KRTrackReport.Report(new KRTrackReportEvent(40205,
                "starter_update_exe_downloadResources", new Dictionary<string, object>
                {
                    ["starter_update_isReDownload"] = _isRedownload,
                    ["starter_update_cdnUrl"] = ResourceData.CdnList[_currCdnListIdx],
                    ["starter_update_required_space"] = ResourceData.Resource.Size,
                    ["starter_update_disk_space"] = KRUtils.GetDiskFreeSpace(_cacheFilePath),
                }));

            // GetUrl joins the CDN base and the resource path, and returns an empty string when
            // either part is empty.
            string url = GetUrl(ResourceData.CdnList[_currCdnListIdx].Url, file.Path);
            _logger.LogInformation("Download url is " + url);
            downloadTask = new KRFileDownloadTask(url, _cacheFilePath, file.Md5, file.Size);
        }

        return RunTask(downloadTask);
    }

    /// <summary>
    /// Unpacks the cache file into UnzipPath; NextStage, VerifyResource and GetReplaceFiles then
    /// look inside the folder named after the version.
    /// </summary>
    private KRResult DecompressResource()
    {
        KRTrackReport.Report(new KRTrackReportEvent(40206, "starter_update_exe_unzipResources", new Dictionary<string, object>()));

        _logger.LogInformation("Decompress resource to " + ResourceData.UnzipPath);

        return RunTask(new KRFileDecompressTask(_cacheFilePath, ResourceData.UnzipPath));
    }

    /// <summary>
    /// Checks the files of the version folder against its filechecklist.json. PreCheckResource also
    /// calls it, so this tracking event can be sent during both stages.
    /// </summary>
    private KRResult VerifyResource()
    {
        KRTrackReport.Report(new KRTrackReportEvent(40207, "starter_update_exe_verifyResources", new Dictionary<string, object>()));

        var resourceDir = Path.Combine(ResourceData.UnzipPath, ResourceData.Resource.Version);
        var fileChecklistPath = Path.Combine(resourceDir, "filechecklist.json");
        return RunTask(new KRFileVerificationTask(resourceDir, fileChecklistPath));
    }

    /// <summary>
    /// Maps each executable named by the JumperAssemblyName and UninstallAssemblyName metadata from
    /// the version folder to the same file name directly under UnzipPath. A missing entry is
    /// skipped, so the map holds zero, one or two pairs; if both entries gave the same name, Add
    /// would throw on the duplicate key.
    /// </summary>
    private Dictionary<string, string> GetReplaceFiles()
    {
        var result = new Dictionary<string, string>();
        var versionDir = Path.Combine(ResourceData.UnzipPath, ResourceData.Resource.Version);
        var metadataKeys = new string[]
        {
                "JumperAssemblyName",
                "UninstallAssemblyName"
        };

        foreach (var metadataKey in metadataKeys)
        {
            var assemblyName = KRUtils.GetExeMetadata(metadataKey);
            if (assemblyName == null)
            {
                _logger.LogWarning("Failed to get metadata: " + metadataKey);
                continue;
            }
            var exeName = assemblyName + ".exe";
            var srcPath = Path.Combine(versionDir, exeName);
            var dstPath = Path.Combine(ResourceData.UnzipPath, exeName);
            result.Add(srcPath, dstPath);
        }

        return result;
    }

    private KRResult ReplaceFiles()
    {
        KRTrackReport.Report(new KRTrackReportEvent(40208, "starter_update_exe_migrateResources", new Dictionary<string, object>()));

        var files = GetReplaceFiles();
        return RunTask(new KRFileReplaceTask(files));
    }

    /// <summary>
    /// Publishing the task under the lock lets Pause, Resume and Stop reach it from other threads;
    /// the task then runs synchronously on the worker thread.
    /// </summary>
    private KRResult RunTask(KRTaskBase task)
    {
        lock (_locker)
        {
            _currTask = task;
        }
        // Adds the handlers subscribed to ProgressChanged at this moment to the task; subscribers
        // added later are not reached by this task.
        _currTask.ProgressHandler += ProgressChanged;
        return _currTask.Run();
    }

    /// <summary>
    /// Deleting the cache file can fail without failing the stage: the error is only logged and a
    /// new KRResult is returned.
    /// </summary>
    private KRResult CompleteUpdating()
    {
        KRTrackReport.Report(new KRTrackReportEvent(40209, "starter_update_exe_end", new Dictionary<string, object>()));

        try
        {
            KRUtils.DeleteFile(_cacheFilePath);
        }
        catch (Exception e)
        {
            _logger.LogWarning("Failed to delete cache file[" + _cacheFilePath + "]", null, null, e);
        }

        return new KRResult();
    }

    /// <summary>
    /// Advances the index cyclically, e.g. with 3 CDNs: 0, 1, 2, 0; an empty list leaves it
    /// unchanged.
    /// </summary>
    public void SwitchNextCDN()
    {
        if (ResourceData.CdnList.Count == 0) return;

        _currCdnListIdx = (_currCdnListIdx + 1) % ResourceData.CdnList.Count;
        _logger.LogInformation("Switch cdn to '" + ResourceData.CdnList[_currCdnListIdx].Url);
    }

    /// <summary>
    /// Adds a slash only when neither side has one, e.g. "cdn" and "pkg/a.zip" become
    /// "cdn/pkg/a.zip"; otherwise the two strings are joined as they are.
    /// </summary>
    private static string GetUrl(string cdn, string uri)
    {
        // check
        if (string.IsNullOrEmpty(cdn) || string.IsNullOrEmpty(uri)) return "";

        // CDN末尾没有/，回源地址开头也没有/
        if (cdn.Last() != '/' && uri.First() != '/')
        {
            return cdn + "/" + uri;
        }

        return cdn + uri;
    }
    #endregion

    #region 事件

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
