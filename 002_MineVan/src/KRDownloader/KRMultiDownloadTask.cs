/*
 * Runs a batch of file downloads as one unit and reports a single combined progress, state and
 * Md5-check stream to the caller. Enqueue builds one chunked or plain sub-task per KRDownloadInfo
 * on a background thread, runs the optional disk-space check, then starts each sub-task with this
 * class's own per-task handlers. Those handlers write into per-index lists (received bytes, bytes
 * this session, Md5 bytes, last state) under _lockObject, and then roll them up into throttled
 * progress events or state changes. The first sub-task failure cancels the shared token and fails
 * the batch, and the batch completes once every sub-task has reported COMPLETE. Stop, Pause and
 * Resume act on the shared cancellation and pause tokens, and events are posted to the
 * SynchronizationContext captured in Enqueue when there is one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using KRSharedUtils;

namespace KRDownloader
{
    // 多任务下载类，负责创建、管理、控制多个下载任务，
    // 存在多个任务时，下载进度会基于所有下载任务进行更新，所有下载任务均完成时整体状态变更为 COMPLETE，
    // 多个任务中只要存在单个任务失败，整体状态变更为 FAILED，类似 Any 操作
    public class KRMultiDownloadTask
    {
        /// <summary>
        /// Signature shared by the stop callback passed to Stop and the read-block timeout
        /// callback.
        /// </summary>
        public delegate void CallbackDelegate();

        /// <summary>
        /// Receives GetNeedDiskSize() and IsDownloadFinish(); returning false makes Enqueue fail
        /// the batch with DISK_SPACE_CHECK_FAIL before any sub-task starts.
        /// </summary>
        public delegate bool DiskSpaceCheckCallback(long needSize, bool isDownloadFinish);

        private readonly string TAG = "KRMultiDownloadTask";

        // 下载任务状态
        private KRDownloadState _state;

        /// <summary>
        /// The same source is handed to every sub-task, so cancelling it here stops them all; its
        /// IsCancellationRequested flag also mutes progress events and switches on stop accounting.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        // 磁盘空间校验回调
        private DiskSpaceCheckCallback _diskSpaceCheckCallback;

        /// <summary>
        /// Invoked after a read-block timeout has already stopped the sub-tasks and reported
        /// FAILED.
        /// </summary>
        private CallbackDelegate _readBlockTimeoutCallback;

        // 单任务下载信息列表，文件 Url - FilePath - FileSize - Md5
        private readonly List<KRDownloadInfo> _downloadInfoList;

        // 下载任务ID
        public string Id;

        // 业务自定义标记，用来和其他存在相同 task id 的下载回调进行区分
        public string Tag;

        /// <summary>
        /// Shared with every sub-task; Enqueue also awaits it before starting each sub-task, so a
        /// pause during startup holds back the remaining ones.
        /// </summary>
        private KRPauseTokenSource _pauseTokenSource;

        /// <summary>
        /// Holds KRChunkDownloadTask or KRDownloadTask objects at the same index as
        /// _downloadInfoList, and that index is also the suffix of each sub-task id.
        /// </summary>
        public ArrayList DownloadTasks;

        /// <summary>
        /// Passed unchanged to each sub-task builder; the constructor always overwrites this
        /// default.
        /// </summary>
        public int MaxRetryCount = int.MaxValue;

        /// <summary>
        /// Used only when BaseUrl (or a backup base URL) is set and the file's own BasePath is
        /// null.
        /// </summary>
        public string BasePath;    // sourceUrl = baseUrl + basePath + url

        public string BaseUrl;  // sourceUrl = baseUrl + basePath + url

        /// <summary>
        /// When non-null, it is joined in front of every KRDownloadInfo.FilePath.
        /// </summary>
        public string BaseDestPath;

        /// <summary>
        /// Each entry yields one backup URL per file, built by the same joining rule as the primary
        /// URL.
        /// </summary>
        public List<string> BackUpBaseUrls;

        /// <summary>
        /// Sum of FileSize over all infos, computed once in InitDownloadData; it is the total in
        /// every progress event and the target that forces a final notification.
        /// </summary>
        private long _totalDownloadSize; // 下载总文件大小，单位字节

        /// <summary>
        /// Written under _receivedBytesLock: seeded from on-disk size when building, updated by
        /// progress, re-read from disk on failure and set to FileSize on completion.
        /// </summary>
        private readonly List<long> _singleReceivedBytesSizeList; // 单任务当前收到的字节大小列表，仅用于展示进度使用

        /// <summary>
        /// Summed and passed to the speed monitor; only progress events update it.
        /// </summary>
        private readonly List<long> _singleDownloadedBytesSizeList; // 单任务下载文件大小列表，用于计算下载速度使用

        private readonly List<long> _singleMd5CheckBytesSizeList; // 单任务已经校验的字节数

        /// <summary>
        /// Incremented once per COMPLETE report; when it equals the info count the batch becomes
        /// COMPLETE.
        /// </summary>
        private int _completeDownloadCount;

        /// <summary>
        /// Guards _state transitions and the per-index lists. Monitor locks are re-entrant, so Stop
        /// can call SetCancelled and InnerStop, which lock it again.
        /// </summary>
        private readonly object _lockObject = new object();

        /// <summary>
        /// Nested inside _lockObject in the handlers and taken alone in BuildDownloadTasks and
        /// GetRemainDownloadInfo; that order must be kept to avoid lock inversion.
        /// </summary>
        private readonly object _receivedBytesLock = new object();

        /// <summary>
        /// Time and byte count of the last progress event, used by
        /// RefreshAndNotifyDownloadProgressInfo to throttle and to drop repeats.
        /// </summary>
        private long _lastNotifyProgressTime;

        private long _lastNotifyReceivedBytesSize;

        /// <summary>
        /// Throttle timestamp for Md5 progress, independent of the download progress throttle.
        /// </summary>
        private long _lastNotifyMd5CheckProgressTime;

        // 进度回调
        public event EventHandler<KRDownloadProgressChangedEventArgs> DownloadProgressChanged;

        // 状态变更回调
        public event EventHandler<KRDownloadStateChangedEventArgs> DownloadStateChanged;

        public event EventHandler DownloadWatchDog;

        // Md5 计算进度回调
        public event EventHandler<KRDownloadMd5CheckProgressChangedEventArgs> DownloadMd5CheckProgressChanged;

        /// <summary>
        /// Last state reported by each sub-task, starting at IDLE; read by the cancel accounting
        /// and by GetNeedDiskSize.
        /// </summary>
        private readonly List<KRDownloadState> _singleDownloadStateList;

        /// <summary>
        /// When true, Enqueue captures the caller's SynchronizationContext so every event is posted
        /// there. Sub-tasks get false so they report on their own threads to this class.
        /// </summary>
        public bool UseSyncContext = true;

        /// <summary>
        /// Null means events are raised directly on whichever thread produced them.
        /// </summary>
        private SynchronizationContext _syncContext;

        /// <summary>
        /// Set by SetCancelled and never cleared. It is checked right after building sub-tasks and
        /// on every sub-task state report.
        /// </summary>
        private bool _cancelled;

        // 是否跳过合并
        private bool _skipMergeChunk;

        /// <summary>
        /// False while BuildDownloadTasks is filling DownloadTasks, so SetCancelled does not walk a
        /// half-built list.
        /// </summary>
        private bool _hasBuildTaskFinished;

        // 是否开启限速，true：开启，false：不限速
        private bool _enableLimitSpeed = true;

        // 读取数据流超时回调定时器
        private System.Timers.Timer _readBlockTimer;

        // 业务维度统计信息
        private readonly IKREventTrackCallback _eventTrackCallback;

        /// <summary>
        /// Only records the configuration and sizes the per-task lists; nothing starts until
        /// Enqueue.
        /// </summary>
        public KRMultiDownloadTask(string Id, List<KRDownloadInfo> downloadInfoList, string tag,
            int maxRetryCount, KRPauseTokenSource pauseTokenSource, CancellationTokenSource cancellationTokenSource,
            IKREventTrackCallback eventTrackCallback = null)
        {
            // The list is kept by reference and indexed in parallel with all per-task lists, so it
            // must not change size after construction.
            _downloadInfoList = downloadInfoList;

            _singleReceivedBytesSizeList = new List<long>();
            _singleDownloadedBytesSizeList = new List<long>();
            _singleMd5CheckBytesSizeList = new List<long>();
            _singleDownloadStateList = new List<KRDownloadState>();

            // Must come after the four lists are created, because it appends one entry to each of
            // them per info.
            InitDownloadData();

            Tag = tag;
            this.Id = Id;
            _cancellationTokenSource = cancellationTokenSource;
            _pauseTokenSource = pauseTokenSource;
            MaxRetryCount = maxRetryCount;
            _eventTrackCallback = eventTrackCallback;
        }

        // 设置是否跳过合并下载的文件块
        public void SetSkipMergeChunk(bool skipMergeChunk)
        {
            _skipMergeChunk = skipMergeChunk;
        }

        public void SetDiskSpaceCheckCallback(DiskSpaceCheckCallback diskSpaceCheckCallback)
        {
            _diskSpaceCheckCallback = diskSpaceCheckCallback;
        }

        public void SetMd5CheckProgressCallback(EventHandler<KRDownloadMd5CheckProgressChangedEventArgs> md5CheckProgressChanged)
        {
            // Assignment replaces any handler already subscribed to this event instead of adding
            // to it.
            DownloadMd5CheckProgressChanged = md5CheckProgressChanged;
        }

        // 设置读取数据流超时回调
        public void SetReadBlockTimeoutCallback(CallbackDelegate callback)
        {
            _readBlockTimeoutCallback = callback;
        }

        // 初始化下载数据
        private void InitDownloadData()
        {
            // Keeps all four lists the same length as _downloadInfoList; later code indexes them
            // all with one sub-task index.
            for (int index = 0; index < _downloadInfoList.Count; index++)
            {
                // 初始化已经收到的字节大小
                _singleReceivedBytesSizeList.Add(0);

                // 用以计算下载速度
                _singleDownloadedBytesSizeList.Add(0);

                // 用以计算 Md5 的进度
                _singleMd5CheckBytesSizeList.Add(0);

                _singleDownloadStateList.Add(KRDownloadState.IDLE);
                // For example, file sizes 100 and 300 give _totalDownloadSize = 400.
                _totalDownloadSize += _downloadInfoList[index].FileSize;
            }
        }
        public void SetBaseUrl(string baseUrl)
        {
            BaseUrl = baseUrl;
        }

        public void SetBasePath(string basePath)
        {
            BasePath = basePath;
        }

        // 为每个子任务创建一个唯一的任务 ID
        private string BuildSingleTaskId(int index)
        {
            // For example, Id "abc" and index 2 give "abc_2", which ParseTaskIndex turns back into
            // 2.
            return Id + "_" + index;
        }

        // 解析出通知的下载任务 index
        private string ParseTaskIndex(string singleTaskId)
        {
            // Takes the text after the last underscore, so an Id that itself contains underscores
            // still works: "a_b_2" gives "2". A non-numeric result makes the caller's int.Parse
            // throw.
            return singleTaskId.Substring(singleTaskId.LastIndexOf('_') + 1);
        }

        // 构建备用 Url
        private List<string> BuildBackUpUrls(KRDownloadInfo downloadInfo)
        {
            // With no backup bases, null is returned rather than an empty list.
            if (BackUpBaseUrls != null)
            {
                List<string> backUpUrls = new List<string>();
                foreach (string backUpBaseUrl in BackUpBaseUrls)
                {
                    // A per-file BasePath takes precedence over the batch-level BasePath.
                    if (downloadInfo.BasePath == null)
                    {
                        string url = UrlUtils.AppendPath(backUpBaseUrl, BasePath);
                        url = UrlUtils.AppendPath(url, downloadInfo.Url);
                        backUpUrls.Add(url);
                    }
                    else
                    {
                        string backUpUrl = UrlUtils.AppendPath(backUpBaseUrl, downloadInfo.BasePath);
                        backUpUrl = UrlUtils.AppendPath(backUpUrl, downloadInfo.Url);
                        backUpUrls.Add(backUpUrl);
                    }
                }
                return backUpUrls;
            }
            return null;
        }

        public void SetBackUpBaseUrls(List<string> backUpBaseUrls)
        {
            BackUpBaseUrls = backUpBaseUrls;
        }

        // 构建 Url
        private string BuildUrl(KRDownloadInfo downloadInfo)
        {
            // 对于批量下载任务，如果 baseUrl 不为空，说明把批量任务视作一个整体，采用组装模式，不对单个 file url 进行特殊处理
            if (BaseUrl != null)
            {
                // When set, the file's own BasePath replaces the batch BasePath. For example,
                // BaseUrl "h", BasePath "p" and Url "f" join as h/p/f.
                if (downloadInfo.BasePath == null)
                {
                    string url = UrlUtils.AppendPath(BaseUrl, BasePath);
                    url = UrlUtils.AppendPath(url, downloadInfo.Url);
                    return url;
                }
                else
                {
                    string url = UrlUtils.AppendPath(BaseUrl, downloadInfo.BasePath);
                    url = UrlUtils.AppendPath(url, downloadInfo.Url);
                    return url;
                }
            }

            // 单任务不使用组装模式，直接返回 Url
            return downloadInfo.Url;
        }

        // 构建目标文件路径
        private string BuildDestFilePath(string path)
        {
            // Without a base destination path, FilePath is used as given.
            return BaseDestPath != null ? PathUtils.Combine(BaseDestPath, path) : path;
        }

        public void SetBaseDestPath(string baseDestPath)
        {
            BaseDestPath = baseDestPath;
        }

        // 构建下载任务
        private void BuildDownloadTasks()
        {
            // Cleared first so SetCancelled, running on another thread, skips DownloadTasks until
            // the whole list exists.
            _hasBuildTaskFinished = false;
            // A fresh list is made on every call, so sub-task indexes always start at 0.
            DownloadTasks = new ArrayList();
            for (int i = 0; i < _downloadInfoList.Count; i++)
            {
                KRDownloadInfo downloadInfo = _downloadInfoList[i];
                string url = BuildUrl(downloadInfo);
                List<string> backUpUrls = BuildBackUpUrls(downloadInfo);
                string filePath = BuildDestFilePath(downloadInfo.FilePath);
                // 设置了分块参数，构建分块下载任务
                if (downloadInfo.ChunkInfoList != null)
                {
                    var builder = new KRChunkDownloadTaskBuilder(url, filePath, downloadInfo.ChunkInfoList);
                    var downloadTask = builder.WithFileSize(downloadInfo.FileSize)
                                                    .WithId(BuildSingleTaskId(i))
                                                    .WithTag(Tag)
                                                    .WithBackUpUrls(backUpUrls)
                                                    .WithMaxRetryCount(MaxRetryCount)
                                                    .WithMd5(downloadInfo.Md5)
                                                    .WithCancelTokenSource(_cancellationTokenSource)
                                                    .WithPauseTokenSource(_pauseTokenSource)
                                                    .WithEventTrackCallback(_eventTrackCallback)
                                                    .Build();
                    downloadTask.SetSkipMergeChunk(_skipMergeChunk);
                    // Seeds received bytes from what is already on disk. This lets a resumed batch
                    // report earlier progress and lets the disk-space check subtract it.
                    long receivedBytes = downloadTask.GetDiskFileSize();
                    lock (_receivedBytesLock)
                    {
                        _singleReceivedBytesSizeList[i] = receivedBytes;
                    }

                    // The batch does its own context posting of the combined events, so sub-tasks
                    // report directly.
                    downloadTask.UseSyncContext = false;
                    // The dispatcher must be set before Enqueue, because this is the only place it
                    // is handed to sub-tasks.
                    if (_innerDownloadDispatcher != null)
                    {
                        downloadTask.SetDownloadDispatcher(_innerDownloadDispatcher);
                    }
                    // Md5 progress from every sub-task is funnelled into
                    // OnSingleMd5CheckProgressChanged for aggregation.
                    downloadTask.SetMd5CheckProgressCallback(OnSingleMd5CheckProgressChanged);

                    // DisableSpeedLimit only takes effect if it is called before Enqueue, since
                    // the flag is read only here.
                    if (!_enableLimitSpeed)
                    {
                        downloadTask.DisableSpeedLimit();
                    }

                    DownloadTasks.Add(downloadTask);
                }
                // 未设置分块，构建普通下载任务
                else
                {
                    // Used when the info has no chunk list; otherwise this is set up the same way
                    // as the chunked branch.
                    var builder = new KRDownloadTaskBuilder(url, filePath);
                    var task = builder.WithFileSize(downloadInfo.FileSize)
                                            .WithId(BuildSingleTaskId(i))
                                            .WithMaxRetryCount(MaxRetryCount)
                                            .WithBackUpUrls(backUpUrls)
                                            .WithMd5(downloadInfo.Md5)
                                            .WithCancelTokenSource(_cancellationTokenSource)
                                            .WithPauseTokenSource(_pauseTokenSource)
                                            .WithEventTrackCallback(_eventTrackCallback)
                                            .Build();
                    // Same on-disk seeding as the chunked branch.
                    long receivedBytes = task.GetDiskFileSize();
                    lock (_receivedBytesLock)
                    {
                        _singleReceivedBytesSizeList[i] = receivedBytes;
                    }

                    task.UseSyncContext = false;
                    if (_innerDownloadDispatcher != null)
                    {
                        task.SetDownloadDispatcher(_innerDownloadDispatcher);
                    }
                    task.SetMd5CheckProgressCallback(OnSingleMd5CheckProgressChanged);
                    if (!_enableLimitSpeed)
                    {
                        task.DisableSpeedLimit();
                    }

                    DownloadTasks.Add(task);
                }
            }
            // From here on SetCancelled may iterate DownloadTasks.
            _hasBuildTaskFinished = true;
        }

        // 禁止速度限制
        public void DisableSpeedLimit()
        {
            _enableLimitSpeed = false;
        }

        // 设置读取流超时时间
        public void SetReadBlockTimeout(long seconds)
        {
            // Zero or negative turns the watchdog off by stopping and dropping the timer.
            if (seconds <= 0)
            {
                if (_readBlockTimer != null)
                {
                    _readBlockTimer.Stop();
                    _readBlockTimer = null;
                }
                return;
            }

            // One-shot timer: each progress event stops and restarts it, so it fires only after
            // the given seconds pass with no progress.
            _readBlockTimer = new System.Timers.Timer(TimeSpan.FromSeconds(seconds));
            _readBlockTimer.Elapsed += OnTriggeredReadBlockTimeout;
            _readBlockTimer.AutoReset = false;
        }

        // 触发 ReadBlockTimeout 回调
        public void OnTriggeredReadBlockTimeout(object sender, EventArgs e)
        {
            KRDownloadLogger.W(TAG, $"TaskId: {Id}, ReadBlockTimeout is triggered, state: {_state}");
            // The timer fires on a thread-pool thread; outside DOWNLOADING (for example paused or
            // already ended) it only logs.
            if (_state != KRDownloadState.DOWNLOADING)
            {
                KRDownloadLogger.W(TAG, $"TaskId: {Id}, ReadBlockTimeout is triggered, but download state is not DOWNLOADING");
                return;
            }
            // Sub-tasks are cancelled before FAILED is published, so no sub-task keeps writing
            // after the caller sees the failure.
            InnerStop();
            OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id)
            {
                State = KRDownloadState.FAILED,
                ErrorCode = KRDownloadError.STREAM_READ_BLOCK_TIMEOUT,
                ErrorMessage = $"Stream is blocked by Read call"
            });
            _readBlockTimeoutCallback?.Invoke();
        }

        public void OnResetReadBlockTimeout(object sender, KRDownloadProgressChangedEventArgs progressInfo)
        {
            // Subscribed to the batch progress event in Enqueue. For example, 150 of 400 bytes
            // restarts the countdown, while 400 of 400 leaves the timer stopped.
            _readBlockTimer?.Stop();
            if (progressInfo.ReceivedBytesSize == progressInfo.TotalBytesToReceive)
            {
                return;
            }
            _readBlockTimer?.Start();
        }

        // 入队执行任务
        public void Enqueue(
            EventHandler<KRDownloadProgressChangedEventArgs> downloadProgressChanged,
            EventHandler<KRDownloadStateChangedEventArgs> downloadStateChanged)
        {
            // Nothing in this class sets _state back to IDLE, so a batch can be enqueued only once
            // and later calls only log.
            if (_state != KRDownloadState.IDLE)
            {
                KRDownloadLogger.W(TAG, "TaskId: " + Id + ", is Downloading, Skip Enqueue");
                return;
            }

            // Captured on the calling thread before Task.Run, because the thread-pool thread would
            // not carry the caller's context.
            if (_syncContext == null && UseSyncContext)
            {
                _syncContext = SynchronizationContext.Current;
            }

            // Set synchronously so a repeat Enqueue returns early while the background build is
            // still running.
            _state = KRDownloadState.WAITTING;
            Task.Run(async () => {
                // The caller's progress handler is added alongside the timeout reset, but the
                // state handler is assigned. Passing null therefore removes any state subscribers
                // attached earlier.
                DownloadProgressChanged += downloadProgressChanged;
                DownloadProgressChanged += OnResetReadBlockTimeout;
                DownloadStateChanged = downloadStateChanged;
                // The countdown starts before the tasks are built, so slow building or a slow disk
                // check also counts toward the timeout.
                _readBlockTimer?.Start();
                BuildDownloadTasks();
                // Covers SetCancelled having run before or during the build; no sub-task is
                // started in that case.
                if (_cancelled)
                {
                    OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id) {
                        State = KRDownloadState.CANCELED,
                        ErrorCode = KRDownloadError.NO_ERROR,
                        ErrorMessage = ""
                    });
                    return;
                }
                // Runs after building, so the needed size already subtracts bytes found on disk.
                if (_diskSpaceCheckCallback != null && !_diskSpaceCheckCallback.Invoke(GetNeedDiskSize(), IsDownloadFinish()))
                {
                    // 磁盘空间检测失败
                    OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id) {
                        CSharpErrorCode = KRRetryHelper.ERROR_DISK_FULL,
                        ErrorCode = KRDownloadError.DISK_SPACE_CHECK_FAIL,
                        State = KRDownloadState.FAILED,
                        ErrorMessage = "Disk Space Check Fail"
                    });
                    return;
                }
                if (DownloadTasks != null)
                {
                    foreach (var t in DownloadTasks)
                    {
                        // Blocks while the shared pause token is paused, so remaining sub-tasks
                        // are not started during a pause.
                        await _pauseTokenSource.Token.WaitWhilePausedAsync();
                        // Each sub-task reports back through this class's own handlers, which then
                        // aggregate its progress and state.
                        if (t is KRChunkDownloadTask)
                        {
                            ((KRChunkDownloadTask) t).Enqueue(OnSingleDownloadProgressChanged,
                                OnSingleDownloadStateChanged);
                        }
                        else if (t is KRDownloadTask)
                        {
                            ((KRDownloadTask) t).Enqueue(OnSingleDownloadProgressChanged,
                                OnSingleDownloadStateChanged);
                        }
                        else
                        {
                            // 理论上不会匹配到其他任务
                            InnerStop();
                            OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id) {
                                State = KRDownloadState.FAILED,
                                ErrorCode = KRDownloadError.UNKNOWN,
                                ErrorMessage = "parse single task fail, unknown download tpye"
                            });
                            return;
                        }
                    }
                    // Publishes the seeded on-disk totals once every sub-task has been started;
                    // the usual throttle and repeat check still apply.
                    RefreshAndNotifyDownloadProgressInfo();

                    lock (_lockObject)
                    {
                        // Promote to DOWNLOADING only if still WAITTING, since a sub-task may
                        // already have failed or completed, or Stop may have run, while starting.
                        if (_state == KRDownloadState.WAITTING)
                        {
                            OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id) {
                                State = KRDownloadState.DOWNLOADING,
                                ErrorCode = KRDownloadError.NO_ERROR,
                                ErrorMessage = ""
                            });
                        }
                    }
                }
                else
                {
                    OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id) {
                        State = KRDownloadState.FAILED,
                        ErrorCode = KRDownloadError.PARSE_SINGLE_TASK_FAIL,
                        ErrorMessage = "create multi task fail"
                    });
                }
            });
        }

        /// <summary>
        /// Starts without caller handlers and clears any state handler subscribed earlier; progress
        /// subscribers are kept.
        /// </summary>
        public void Enqueue()
        {
            Enqueue(null, null);
        }

        // 暂停任务
        public void Pause()
        {
            lock (_lockObject)
            {
                // Only a running batch can pause. Pausing the shared token holds every sub-task,
                // and OnDownloadProgressChanged drops progress while PAUSED.
                if (_state == KRDownloadState.DOWNLOADING)
                {
                    _pauseTokenSource.Pause();
                    OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id) {
                        State = KRDownloadState.PAUSED,
                        ErrorCode = KRDownloadError.NO_ERROR,
                        ErrorMessage = ""
                    });
                }
            }
        }

        /// <summary>
        /// Forwards TryDispose to each built sub-task; entries of any other type are skipped.
        /// </summary>
        public void TryDispose()
        {
            if (DownloadTasks != null)
            {
                for (int i = 0; i < DownloadTasks.Count; i++)
                {
                    object obj = DownloadTasks[i];
                    if (obj is KRDownloadTask)
                    {
                        ((KRDownloadTask)obj).TryDispose();
                        continue;
                    }
                    if (obj is KRChunkDownloadTask)
                    {
                        ((KRChunkDownloadTask)obj).TryDispose();
                        continue;
                    }
                }
            }
        }

        // 纯粹取消操作，避免重复调用
        private bool InnerStop()
        {
            // Cancels the shared token only once, but disposes sub-tasks on every call. It resumes
            // the pause token so paused sub-tasks wake and see the cancellation, and returns true
            // while the batch is not yet terminal.
            lock (_lockObject)
            {
                if (!_cancellationTokenSource.IsCancellationRequested)
                {
                    _cancellationTokenSource.Cancel();
                    TryDispose();
                    _pauseTokenSource.Resume();
                }
                else
                {
                    TryDispose();
                }
                // 已经存在终态，取消失败，等终态回调后执行 stopCallback
                return _state != KRDownloadState.CANCELED & _state != KRDownloadState.FAILED & _state != KRDownloadState.COMPLETE;
            }
        }

        public bool IsCancelled()
        {
            // True once SetCancelled has run, which Stop always does first.
            return _cancelled;
        }

        public void SetCancelled()
        {
            // Set before the loop so a build still in progress sees it in Enqueue's _cancelled
            // check after BuildDownloadTasks.
            _cancelled = true;
            // isCancelled 可能在 Enqueue 之后调用，而 BuildDownloadTasks 是异步调用，此时可能 DownloadTasks 未创建出来，
            // 此时 _cancelled 已经被设置为 true 则创建的时候会取消新创建的任务
            // 如果 _cancelled 设置为 true 的时候任务已经创建，则不能避免 DownloadTasks 为 null， 所以需要 BuildDownloadTasks
            // 执行完再操作 DownloadTasks
            if (DownloadTasks != null && _hasBuildTaskFinished)
            {
                // Marks each built sub-task cancelled as well.
                foreach (var t in DownloadTasks)
                {
                    if (t is KRChunkDownloadTask)
                    {
                        ((KRChunkDownloadTask)t).SetCancelled();
                    }
                    else if (t is KRDownloadTask)
                    {
                        ((KRDownloadTask)t).SetCancelled();
                    }
                }
            }
        }

        /// <summary>
        /// Collects callbacks from every Stop call made while sub-tasks are still stopping;
        /// RefreshAndNotifyDownloadStateInfo runs it once and clears it.
        /// </summary>
        CallbackDelegate _stopCallback;

        // 停止任务
        public void Stop(CallbackDelegate stopCallback)
        {
            // If the batch is not yet terminal, the callback waits for every sub-task to stop.
            // Otherwise it runs at once, posted to the captured context when there is one.
            lock (_lockObject)
            {
                SetCancelled();
                if (InnerStop())
                {
                    // CANCELED and the stop callbacks are sent once every sub-task has stopped.
                    _stopCallback += stopCallback;
                    // Checked at once in case every sub-task is already IDLE or terminal (for
                    // example never started), which completes the stop without waiting for a
                    // report.
                    RefreshAndNotifyDownloadStateInfo(null);
                }
                else if (_syncContext != null)
                {
                    // The batch has already ended; the stop callback is posted to the captured
                    // context when there is one.
                    _syncContext?.Post((o) => { stopCallback?.Invoke(); }, null);
                }
                else
                {
                    // No captured context, so the callback runs on the calling thread while
                    // _lockObject is held.
                    stopCallback?.Invoke();
                }
            }
        }

        // 继续下载
        public void Resume()
        {
            lock (_lockObject)
            {
                // Only a paused batch resumes; releasing the shared token lets every sub-task
                // continue.
                if (_state == KRDownloadState.PAUSED)
                {
                    _pauseTokenSource.Resume();
                    OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id) {
                        State = KRDownloadState.DOWNLOADING,
                        ErrorCode = KRDownloadError.NO_ERROR,
                        ErrorMessage = ""
                    });
                }
            }
        }

        // 更新并通知下载进度变化
        private void RefreshAndNotifyDownloadProgressInfo()
        {
            // Sums per-task received bytes and session bytes. For example, received [100, 50] of
            // total 400 gives 150. It notifies when the configured interval has passed or
            // everything has arrived, and only if the sum changed since the last event.
            long nowTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();

            // 计算总的进度信息
            long summaryReceivedBytes = 0;
            foreach (var size in _singleReceivedBytesSizeList)
            {
                summaryReceivedBytes += size;
            }

            // 计算多任务总的下载字节数
            long totalBytesDownloadedThisTime = 0;
            foreach (var size in _singleDownloadedBytesSizeList)
            {
                totalBytesDownloadedThisTime += size;
            }

            if (nowTime - _lastNotifyProgressTime > KRDownloader.GetInstance().DownloadConfiguration().ProgressNotifyIntervalMillis
                || summaryReceivedBytes == _totalDownloadSize)
            {
                if (summaryReceivedBytes != _lastNotifyReceivedBytesSize)
                {
                    _lastNotifyProgressTime = nowTime;
                    _lastNotifyReceivedBytesSize = summaryReceivedBytes;
                    // Speed comes from the speed monitor fed with the batch's summed session
                    // bytes, keyed by the batch Id.
                    long downloadSpeed = KRDownloader.GetInstance().SpeedMonitor().CheckDownloadSpeed(Id, totalBytesDownloadedThisTime);
                    OnDownloadProgressChanged(new KRDownloadProgressChangedEventArgs(Id) {
                        TotalBytesToReceive = _totalDownloadSize,
                        ReceivedBytesSize = summaryReceivedBytes,
                        DownloadedBytesSizeThisTime = totalBytesDownloadedThisTime,
                        BytesPerSecondSpeed = downloadSpeed
                    });
                }
            }
        }

        // 更新并通知下载状态变化
        private void RefreshAndNotifyDownloadStateInfo(KRDownloadStateChangedEventArgs stateInfo)
        {
            // 当取消任务时，只有当前所有任务都完全停止(成功、失败、取消)才回调 stop 接口
            if (_cancellationTokenSource.IsCancellationRequested)
            {
                // Counts sub-tasks that have nothing left to stop. IDLE counts too, because a
                // never-started sub-task will never report a terminal state.
                int stopNum = 0;
                for (int i = 0; i < _singleDownloadStateList.Count; i++)
                {
                    var state = _singleDownloadStateList[i];
                    if (state == KRDownloadState.IDLE ||
                        state == KRDownloadState.COMPLETE ||
                        state == KRDownloadState.CANCELED ||
                        state == KRDownloadState.FAILED)
                    {
                        stopNum++;
                    }
                }

                if (stopNum == _singleDownloadStateList.Count)
                {
                    // CANCELED is only emitted when the batch is not already terminal, so an
                    // earlier FAILED or COMPLETE stays as the final state.
                    if (_state != KRDownloadState.FAILED && _state != KRDownloadState.CANCELED && _state != KRDownloadState.COMPLETE)
                    {
                        OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id) {
                            State = KRDownloadState.CANCELED,
                            ErrorCode = KRDownloadError.NO_ERROR,
                            ErrorMessage = ""
                        });
                    }
                    // _stopCallback is cleared before dispatch so it runs at most once.
                    CallbackDelegate stopCallback = _stopCallback;
                    _stopCallback = null;
                    if (stopCallback != null)
                    {
                        if (_syncContext != null)
                        {
                            _syncContext?.Post(o => {
                                stopCallback.Invoke();
                            }, null);
                            
                        }
                        else
                        {
                            stopCallback.Invoke();
                        }
                    }
                }
            }
        }

        // 更新并通知下载 Md5 进度信息
        private void RefreshAndNotifyDownloadMd5CheckProgressInfo(KRDownloadMd5CheckProgressChangedEventArgs md5CheckProgressInfo)
        {
            // Sums per-task checked bytes against _totalDownloadSize. Unlike download progress,
            // this has no repeat check, so equal totals can be sent again once the interval
            // passes.
            long nowTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();

            // 计算总的进度信息
            long summaryCompletedBytes = 0;
            foreach (var size in _singleMd5CheckBytesSizeList)
            {
                summaryCompletedBytes += size;
            }

            if (nowTime - _lastNotifyMd5CheckProgressTime > KRDownloader.GetInstance().DownloadConfiguration().ProgressNotifyIntervalMillis
                || summaryCompletedBytes == _totalDownloadSize)
            {
                _lastNotifyMd5CheckProgressTime = nowTime;
                KRDownloadLogger.I(TAG, "Md5 Check Progress: " + md5CheckProgressInfo.ProgressPercentage);
                OnMd5CheckProgressChanged(new KRDownloadMd5CheckProgressChangedEventArgs(Id) {
                    CompletedBytesSize = summaryCompletedBytes,
                    TotalBytes = _totalDownloadSize
                });
            }
        }

        private void OnSingleMd5CheckProgressChanged(object sendor, KRDownloadMd5CheckProgressChangedEventArgs md5CheckProgressInfo)
        {
            lock (_lockObject)
            {
                try
                {
                    // The sub-task index comes from the TaskId suffix; a parse or index error is
                    // only logged here and does not fail the batch.
                    int curTaskIndex = int.Parse(ParseTaskIndex(md5CheckProgressInfo.TaskId));
                    _singleMd5CheckBytesSizeList[curTaskIndex] = md5CheckProgressInfo.CompletedBytesSize;
                    RefreshAndNotifyDownloadMd5CheckProgressInfo(md5CheckProgressInfo);
                }
                catch (Exception e)
                {
                    // 如果子任务的 Id 拆分异常即解析出来的 index 越界，一定是构建任务出现逻辑错误，理论上永远不会发生
                    KRDownloadLogger.I(TAG, "Single Download TaskID: " +
                                                   md5CheckProgressInfo.TaskId + ", notify md5 check progress fail, errMsg: " + e);
                }
            }
        }

        // 单任务 Progress 回调
        private void OnSingleDownloadProgressChanged(object sender, KRDownloadProgressChangedEventArgs progressInfo)
        {
            lock (_lockObject)
            {
                try
                {
                    // Unlike the Md5 handler, a bad TaskId or index here stops and fails the whole
                    // batch.
                    int curTaskIndex = int.Parse(ParseTaskIndex(progressInfo.TaskId));
                    lock (_receivedBytesLock)
                    {
                        _singleReceivedBytesSizeList[curTaskIndex] = progressInfo.ReceivedBytesSize;
                    }
                    // Only progress events update the session counter; failures and completions
                    // leave it as last reported.
                    _singleDownloadedBytesSizeList[curTaskIndex] = progressInfo.DownloadedBytesSizeThisTime;
                    RefreshAndNotifyDownloadProgressInfo();
                }
                catch (Exception e)
                {
                    // 如果子任务的 Id 拆分异常即解析出来的 index 越界，一定是构建任务出现逻辑错误，理论上永远不会发生
                    KRDownloadLogger.I(TAG, "Single Download TaskID: " +
                                                   progressInfo.TaskId + ", notify progress fail, errMsg: " + e);
                    InnerStop();
                    OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id) {
                        State = KRDownloadState.FAILED,
                        ErrorCode = KRDownloadError.UNKNOWN,
                        CSharpErrorCode = e.HResult,
                        ErrorMessage = "notify progress fail, errMsg: " + e.ToString()
                    });
                }
            }
        }

        // 单任务状态回调
        private void OnSingleDownloadStateChanged(object sender, KRDownloadStateChangedEventArgs stateInfo)
        {
            lock (_lockObject)
            {
                // 记录状态
                int curTaskIndex = int.Parse(ParseTaskIndex(stateInfo.TaskId));
                // Recorded before anything else so the cancel accounting below sees this
                // sub-task's newest state.
                _singleDownloadStateList[curTaskIndex] = stateInfo.State;

                // True only for the first failure; later sub-task failures update sizes but
                // publish nothing new.
                bool isFailState = _state != KRDownloadState.FAILED && stateInfo.State == KRDownloadState.FAILED;
                if (isFailState)
                {
                    // 设置下载任务为失败状态
                    InnerStop();
                }

                // 更新终止状态下的文件大小
                if (stateInfo.State == KRDownloadState.FAILED)
                {
                    // After a failure, received bytes are re-read from disk so GetNeedDiskSize and
                    // GetRemainDownloadInfo match what is actually stored.
                    if (DownloadTasks?[curTaskIndex] is KRChunkDownloadTask chunkTask)
                    {
                        long receivedBytes = chunkTask.GetDiskFileSize();
                        lock (_receivedBytesLock)
                        {
                            _singleReceivedBytesSizeList[curTaskIndex] = receivedBytes;
                        }
                    }
                    else if (DownloadTasks?[curTaskIndex] is KRDownloadTask task)
                    {
                        long receivedBytes = task.GetDiskFileSize();
                        lock (_receivedBytesLock)
                        {
                            _singleReceivedBytesSizeList[curTaskIndex] = receivedBytes;
                        }
                    }
                }

                // The sub-task's error codes and message become the batch's, and this is published
                // after cancelling and size refresh.
                if (isFailState)
                {
                    // 直接分发失败状态
                    OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id)
                    {
                        State = KRDownloadState.FAILED,
                        ErrorCode = stateInfo.ErrorCode,
                        CSharpErrorCode = stateInfo.CSharpErrorCode,
                        ErrorMessage = stateInfo.ErrorMessage
                    });
                }
                
                if (stateInfo.State == KRDownloadState.COMPLETE)
                {
                    try
                    {
                        // 完成状态修改文件大小
                        lock (_receivedBytesLock)
                        {
                            // Received bytes are forced to FileSize so the totals reach
                            // _totalDownloadSize whatever the last progress event said.
                            _singleReceivedBytesSizeList[curTaskIndex] = _downloadInfoList[curTaskIndex].FileSize;
                        }
                        RefreshAndNotifyDownloadProgressInfo();
                        _completeDownloadCount++;
                        // For example, with three files the third COMPLETE report brings the count
                        // to 3 and publishes the batch COMPLETE.
                        if (_completeDownloadCount == _downloadInfoList.Count)
                        {
                            // 所有任务下载状态均为完成时，整体才能置为完成状态
                            OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id) {
                                State = KRDownloadState.COMPLETE,
                                ErrorCode = KRDownloadError.NO_ERROR,
                                ErrorMessage = ""
                            });
                        }
                    } 
                    catch (Exception e)
                    {
                        // 如果子任务的 Id 拆分异常即解析出来的 index 越界，一定是构建任务出现逻辑错误，理论上永远不会发生
                        KRDownloadLogger.I(TAG, "Single Download TaskID: " +
                                                       stateInfo.TaskId + ", notify state fail, errMsg: " + e);
                        InnerStop();
                        OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id) {
                            State = KRDownloadState.FAILED,
                            ErrorCode = KRDownloadError.UNKNOWN,
                            ErrorMessage = "notify state fail, errMsg: " + e.ToString()
                        });
                    }
                }

                // While cancelling, each sub-task report rechecks whether every sub-task has
                // stopped, so CANCELED and the stop callbacks are released by the last one.
                if (_cancelled)
                {
                    RefreshAndNotifyDownloadStateInfo(stateInfo);
                }
            }
        }

        // Md5 校验进度回调
        private void OnMd5CheckProgressChanged(
            KRDownloadMd5CheckProgressChangedEventArgs md5CheckProgressInfo)
        {
            // 任务取消不回调 md5 check progress
            if (_cancellationTokenSource.IsCancellationRequested)
            {
                // After cancellation, Md5 progress is dropped.
                KRDownloadLogger.I(TAG, "Task Has Been Cancelled, Id: " + Id + ", Skip Progress Info Callback");
                return;
            }

            if (DownloadMd5CheckProgressChanged != null)
            {
                if (_syncContext != null)
                {
                    _syncContext?.Post((o) =>
                    {
                        DownloadMd5CheckProgressChanged?.Invoke(this, md5CheckProgressInfo);
                    }, null);

                }
                else
                {
                    DownloadMd5CheckProgressChanged?.Invoke(this, md5CheckProgressInfo);
                }
            }
        }

        // 下载进度回调
        private void OnDownloadProgressChanged(KRDownloadProgressChangedEventArgs progressInfo)
        {
            // 任务取消不回调 Progress
            if (_cancellationTokenSource.IsCancellationRequested)
            {
                KRDownloadLogger.I(TAG, "Task Has Been Cancelled, Id: " + Id + ", Skip Progress Info Callback");
                return;
            }

            // 暂停不回调
            if (_state == KRDownloadState.PAUSED)
            {
                KRDownloadLogger.I(TAG, "Task Has Been Paused, Id: " + Id + ", Skip Progress Info Callback");
                return;
            }

            if (DownloadProgressChanged != null)
            {
                if (_syncContext != null)
                {
                    _syncContext?.Post((o) =>
                    {
                        DownloadProgressChanged?.Invoke(this, progressInfo);
                    }, null);

                }
                else
                {
                    DownloadProgressChanged?.Invoke(this, progressInfo);
                }
            }
        }

        // 下载状态回调
        private void OnDownloadStateChanged(KRDownloadStateChangedEventArgs stateInfo)
        {
            // _state is updated at once on the calling thread, before any posting, so later checks
            // in this class see the new state even if handlers run later.
            _state = stateInfo.State;
            // 如果任务失败、取消或完成
            // 重置下载速度数据
            if (stateInfo.State == KRDownloadState.FAILED || stateInfo.State == KRDownloadState.CANCELED || stateInfo.State == KRDownloadState.COMPLETE)
            {
                // Terminal states clear this batch Id's speed samples in the shared speed monitor.
                KRDownloader.GetInstance().SpeedMonitor().ResetSpeedData(Id);
            }
            if (DownloadStateChanged != null)
            {
                if (_syncContext != null)
                {
                    _syncContext?.Post((o) =>
                    {
                        DownloadStateChanged?.Invoke(this, stateInfo);
                    }, null);
                }
                else
                {
                    DownloadStateChanged?.Invoke(this, stateInfo);
                }
            }
        }

        // 获取下载任务需要预留的磁盘空间，单位字节
        public long GetNeedDiskSize()
        {
            // There are two modes. If every file is fully on disk, it reserves FileSize for each
            // sub-task not yet reported COMPLETE. Otherwise it returns total minus received; for
            // example, sizes 100 and 300 with received 100 and 120 need 400 − 220 = 180.
            long neededBytes = 0;
            // 如果下载完成，根据状态字段判断出需要预留的磁盘空间
            if (IsDownloadFinish())
            {
                for (int i = 0; i < _singleDownloadStateList.Count; i++)
                {
                    // 未完成的任务需要预留文件大小
                    if (_singleDownloadStateList[i] != KRDownloadState.COMPLETE)
                    {
                        neededBytes += _downloadInfoList[i].FileSize;
                    }
                }
            }
            // 下载未完成，取总文件、已经收到的字节之差
            else
            {
                long alreadyFileSize = 0;
                for (int i = 0; i < _singleReceivedBytesSizeList.Count; i++)
                {
                    alreadyFileSize += _singleReceivedBytesSizeList[i];
                }
                // 计算还需要预留的磁盘空间
                neededBytes = _totalDownloadSize - alreadyFileSize;
            }

            // Received bytes can exceed the expected sizes, so a negative result is clamped to 0.
            if (neededBytes < 0)
            {
                neededBytes = 0;
            }

            return neededBytes;
        }


        // 获取多任务剩余需要下载的信息，返回字节和个数
        public (long, int) GetRemainDownloadInfo()
        {
            // Only files still short are counted. For example, sizes 100 and 300 with received 100
            // and 120 give (180, 1).
            lock (_receivedBytesLock)
            {
                long remainFileSize = 0;
                int remainCount = 0;
                for (int i = 0; i < _singleReceivedBytesSizeList.Count; i++)
                {
                    long remainBytes = _downloadInfoList[i].FileSize - _singleReceivedBytesSizeList[i];
                    if (remainBytes > 0)
                    {
                        remainFileSize += remainBytes;
                        remainCount++;
                    }
                }
                return (remainFileSize, remainCount);
            }
        }

        // 是否下载完成
        public bool IsDownloadFinish()
        {
            // True only when every file's received bytes equal its FileSize exactly, and true for
            // an empty list.
            bool isFinish = true;
            for (int i = 0; i < _singleReceivedBytesSizeList.Count; i++)
            {
                var alreadyDownloadBytes = _singleReceivedBytesSizeList[i];
                var fileSize = _downloadInfoList[i].FileSize;
                if (alreadyDownloadBytes != fileSize)
                {
                    isFinish = false;
                    break;
                }
            }
            return isFinish;
        }

        /// <summary>
        /// Handed to sub-tasks only by BuildDownloadTasks, so it must be set before Enqueue.
        /// </summary>
        private KRDownloadDispatcher _innerDownloadDispatcher;

        public void SetDownloadDispatcher(KRDownloadDispatcher downloadDispatcher)
        {
            _innerDownloadDispatcher = downloadDispatcher;
        }
    }
}
