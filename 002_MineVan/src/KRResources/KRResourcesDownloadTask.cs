/*
 * Wraps a CDN download of a list of files and handles retries before the caller sees a failure.
 * Each call to Run builds a fresh task from the stored config and file list, then enqueues it on a
 * dispatcher that every rebuilt task shares. The wrapped progress handler resets the read-timeout
 * counter whenever the received byte count changes. The wrapped state handler either calls Run
 * again on a proxy or read-timeout failure, or passes the state on to the caller. Stop marks the
 * wrapper stopped so late failures no longer trigger retries, and the next Run clears that mark.
 */
using System;
using System.Collections.Generic;
using MineVan;
using MineVan.KRConfig;
using KRLogModule;
using KRSharedUtils;
using KRDownloader;
using MineVan.KRTrack;

namespace KRResources
{
    public class KRResourcesDownloadTask
    {
        private readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRResourcesDownloadTask>();
        /// <summary>
        /// Set only when an enqueued task reports COMPLETE. While the finished task is still held,
        /// Run can report completion again without rebuilding.
        /// </summary>
        private bool _isFinished;
        private KRResourceConfig _configManager;
        private List<KRDownloadInfo> _downloadInfoList;
        /// <summary>
        /// Multicast: the caller's handler runs first, then OnDownloadProgressChanged.
        /// </summary>
        private EventHandler<KRDownloadProgressChangedEventArgs> _progressChanged;
        private event EventHandler<KRDownloadMd5CheckProgressChangedEventArgs> _md5CheckProgressChanged;
        /// <summary>
        /// Wrapper built in the constructor. Every state report from Run passes through it, so
        /// retries are decided before the caller sees a failure.
        /// </summary>
        private EventHandler<KRDownloadStateChangedEventArgs> _stateChanged;
        private string _destPath;
        /// <summary>
        /// Replaced on each Run and cleared by Stop, so Pause, Resume and GetNeedDiskSize act only
        /// on the latest task.
        /// </summary>
        private KRCDNDownloadTask _task;
        /// <summary>
        /// Created once per wrapper and handed to every task Run builds, including retries.
        /// </summary>
        private KRDownloadDispatcher _downloadDispatcher;
        private List<KRCdnConfig> _cdnConfigList;
        private string _baseUrl;
        private Dictionary<string, object> _trackExtInfos;
        private KRTrackGameContext _trackGameContext;
        private int _readTimeoutRetryCount; // 统计一个Run()的readTimeout重试次数
        private long _lastReceivedBytes;    // 上一次接受到的大小
        /// <summary>
        /// Written by Stop and Run and read inside the state callback; volatile keeps that read
        /// from using a stale value.
        /// </summary>
        private volatile bool _isStopped;

        public KRResourcesDownloadTask(KRResourceConfig configManager, List<KRCdnConfig> cdnConfigList, List<KRDownloadInfo> downloadInfoList,
            string baseUrl, string downloadBasePath,
            EventHandler<KRDownloadProgressChangedEventArgs> progressChanged,
            EventHandler<KRDownloadStateChangedEventArgs> stateChanged)
        {
            _configManager = configManager;
            _cdnConfigList = cdnConfigList;
            _downloadInfoList = downloadInfoList;
            _progressChanged += progressChanged;
            _progressChanged += OnDownloadProgressChanged;

            _downloadDispatcher = new KRDownloadDispatcher();

            // Proxy failures retry with no count limit while the downloader allows a proxy, and
            // ResetHttpClient(false) runs first so the retry goes without one. Read-timeout
            // failures retry while the counter is below 5. The counter only climbs when no new
            // bytes arrive between timeouts, so the sixth consecutive stalled timeout reaches the
            // caller as FAILED.
            _stateChanged = (object sendor, KRDownloadStateChangedEventArgs stateInfo) =>
            {
                bool isProxyError = (stateInfo.State == KRDownloadState.FAILED
                    && stateInfo.CSharpErrorCode == KRRetryHelper.ERROR_PROXY_EXCEPTION
                    && KRDownloader.KRDownloader.GetInstance().AllowUseProxy());
                bool isReadTimeout = (stateInfo.State == KRDownloadState.FAILED
                                        && stateInfo.ErrorCode == KRDownloadError.STREAM_READ_BLOCK_TIMEOUT
                                        && _readTimeoutRetryCount < 5);
                // After Stop, a retryable failure is dropped: it is neither retried nor forwarded,
                // so the caller gets no FAILED report for it. All other states still pass through.
                if (_isStopped && (isProxyError || isReadTimeout))
                {
                    _logger.LogInformation("task already stopped, skip retry on state changed");
                    return;
                }

                if (isProxyError)
                {
                    // 触发代理异常重试, Http Client切换无代理模式
                    KRDownloader.KRDownloader.GetInstance().ResetHttpClient(false);
                    // Run replaces _task with a newly built task that starts again from the stored
                    // file list.
                    Run();
                }
                else if (isReadTimeout)
                {
                    _readTimeoutRetryCount++;

                    // 当前任务第一次触发读取超时, 则重置HttpClient
                    if (KRResourceHelper.ResetHttpClientWhenReadTimeout(_configManager))
                    {
                        _logger.LogInformation("Reset HttpClient When Timeout");
                        KRDownloader.KRDownloader.GetInstance().ResetHttpClient(false);
                    }
                    Run();
                }
                else
                {
                    stateChanged(sendor, stateInfo);
                }
            };

            _destPath = downloadBasePath;
            _baseUrl = baseUrl;
        }

        /// <summary>
        /// Example: reports of 500, 500 and 600 received bytes reset the counter on the first (it
        /// differs from 0), leave it alone on the second, and reset it again on the third. Only a
        /// stall keeps read-timeout retries counting.
        /// </summary>
        private void OnDownloadProgressChanged(object sendor, KRDownloadProgressChangedEventArgs progressInfo)
        {
            // 进度发生修改, 则重置retryCount
            if (progressInfo.ReceivedBytesSize != _lastReceivedBytes)
            {
                _readTimeoutRetryCount = 0;
            }
            _lastReceivedBytes = progressInfo.ReceivedBytesSize;
        }

        /// <summary>
        /// Replaces any earlier handler. It reaches each task Run builds afterwards, not one
        /// already running.
        /// </summary>
        public void SetMd5CheckProgressCallback(EventHandler<KRDownloadMd5CheckProgressChangedEventArgs> md5CheckProgressChanged)
        {
            _md5CheckProgressChanged = md5CheckProgressChanged;
        }

        /// <summary>
        /// Example: for a task needing 1,000,000 bytes, this returns 1,200,000 while downloading
        /// with the default ratio and 1,000,000 once finished. It returns 0 before any Run.
        /// </summary>
        public long GetNeedDiskSize(double diskSpaceCalculationRatio = 1.2)
        {
            if (_task != null)
            {
                if (_task.IsDownloadFinish())
                {
                    return _task.GetNeedDiskSize();
                }
                else
                {
                    return (long)(_task.GetNeedDiskSize() * diskSpaceCalculationRatio);
                }
            }
            return 0;
        }

        public bool IsDownloadFinish()
        {
            return _task != null && _task.IsDownloadFinish();
        }

        public void Run()
        {
            // Cleared first so that retries triggered by this run's failures are not skipped.
            _isStopped=false;
            // A finished task is reported COMPLETE again instead of downloading again. This
            // shortcut needs _task, so once Stop has cleared it, a full rebuild happens.
            if (_isFinished && _task != null)
            {
                var finishedTask = _task;
                _logger.LogInformation("resourceDownload task has finished, skip exec it");
                _stateChanged(finishedTask, new KRDownloadStateChangedEventArgs(finishedTask.Id)
                {
                    State = KRDownloadState.COMPLETE,
                    ErrorCode = KRDownloadError.NO_ERROR,
                    ErrorMessage = ""
                });
                return;
            }
            _task = null;
            // 创建任务
            KRCDNDownloadTaskBuilder singleTaskBuilder = new KRCDNDownloadTaskBuilder(_downloadInfoList, _cdnConfigList);
            singleTaskBuilder.WithBasePath(_baseUrl);
            singleTaskBuilder.WithBaseDestPath(_destPath);
            // This is the task's own retry limit, separate from the proxy and read-timeout retries
            // the wrapper handles.
            singleTaskBuilder.WithMaxRetryCount(5);
            singleTaskBuilder.WithReadBlockTimeout(KRResourceHelper.GetReadBlockTimeout(_configManager));
            singleTaskBuilder.WithCdnSelectTestDuration(KRResourceHelper.GetCdnSelectTestDuration(_configManager));
            singleTaskBuilder.WithCdnScoreCfg(KRResourceHelper.GetCdnScoreCfg(_configManager));
            singleTaskBuilder.WithCdnSelectSkipSize(KRResourceHelper.GetCdnSelectSkipSize(_configManager));


            _task = singleTaskBuilder.Build();

            var task = _task;
            task.SetDownloadDispatcher(_downloadDispatcher);
            double diskSpaceCalculationRatio = KRResourceHelper.GetDiskSpaceCalculationRatio(_configManager);
            task.SetDiskSpaceCalculationRatio(diskSpaceCalculationRatio);
            if (_md5CheckProgressChanged != null)
            {
                task.SetMd5CheckProgressCallback(_md5CheckProgressChanged);
            }
            // 新增瀑布流Property到ExtInfos
            if (_trackExtInfos != null)
            {
                task.SetExtInfos(_trackExtInfos, _trackGameContext);
            }
            _logger.LogInformation("Create CDN Download Task, TaskId: " + task.Id);

            // 任务列表为空, 则直接完成
            if (_downloadInfoList.Count == 0)
            {
                // 通过回调到外层处理
                _progressChanged(task, new KRDownloadProgressChangedEventArgs(task.Id)
                {
                    TotalBytesToReceive = 0,
                    ReceivedBytesSize = 0,
                    BytesPerSecondSpeed = 0,
                    DownloadedBytesSizeThisTime = 0
                });
                // An empty list skips Enqueue: a zero progress report and a COMPLETE state go
                // straight through the wrappers. _isFinished stays false here, so the next Run
                // rebuilds.
                _stateChanged(task, new KRDownloadStateChangedEventArgs(task.Id)
                {
                    State = KRDownloadState.COMPLETE,
                    ErrorCode = KRDownloadError.NO_ERROR,
                    ErrorMessage = ""
                });
                return;
            }

            // The inner callback marks the wrapper finished before the state reaches the retry
            // wrapper, so a later Run can take the shortcut.
            task.Enqueue(_progressChanged, (sendor, stateInfo) =>
            {
                if (stateInfo.State == KRDownloadState.COMPLETE)
                {
                    _isFinished = true;
                }
                _stateChanged(sendor, stateInfo);
            });
        }

        public void Pause()
        {
            if (_task != null)
            {
                _logger.LogInformation("taskId: " + _task.Id + " Pause");
            }
            _task?.Pause();
        }

        public void Resume()
        {
            if (_task != null)
            {
                _logger.LogInformation("taskId: " + _task.Id + " Resume");
            }
            _task?.Resume();
        }

        public delegate void CallbackDelegate();
        /// <summary>
        /// With no task, the callback fires at once; otherwise it fires when the task reports it
        /// has stopped. _task is cleared right away in both cases, so IsDownloadFinish reads false
        /// and a later Run rebuilds.
        /// </summary>
        public void Stop(CallbackDelegate callback = null)
        {
            _isStopped = true;
            if (_task != null)
            {
                _logger.LogInformation("taskId: " + _task.Id + " Stop");
            }
            else
            {
                callback?.Invoke();
            }
            _task?.Stop(() =>
            {
                callback?.Invoke();
            });
            _task = null;
        }

        /// <summary>
        /// Writes the cache directory and bundle name into the caller's own dictionary, then keeps
        /// it for the next Run. A task that is already running does not receive it.
        /// </summary>
        public void SetExtInfos(Dictionary<string, object> trackExtInfos, KRTrackGameContext trackGameContext = null)
        {
            trackExtInfos["_cache_dir_path"] = _configManager.KrGameCacheDirPath;
            trackExtInfos["_bundle_name"] = _configManager.BundleName;
            _trackExtInfos = trackExtInfos;
            _trackGameContext = trackGameContext;
        }
    }
}
