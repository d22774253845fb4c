/*
 * Describes one file download and drives it through a dispatcher, adding retries, URL rotation,
 * MD5 verification, pause, stop and event delivery. Enqueue passes the task to a dispatcher
 * together with two private wrappers. The dispatcher's progress reports gain a speed figure, and
 * its state reports are checked for a retry or a hash check before the user's handlers see them.
 * The dispatcher's workers share this task's pause and cancellation sources through
 * WaitWhilePausedAsync and GetCancelToken, while _state holds the last reported state and gates
 * Enqueue, Pause, Resume and progress delivery. Events are posted to the SynchronizationContext
 * captured at the first Enqueue when there is one, and KRDownloadTaskBuilder fills in defaults and
 * token sources before calling the constructor.
 */
using System.Net.Http;
using System.Text.Json;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using KRSharedUtils;

namespace KRDownloader
{
    public class KRDownloadTask
    {
        public void Enqueue(EventHandler<KRDownloadProgressChangedEventArgs>? downloadProgressChanged, EventHandler<KRDownloadStateChangedEventArgs>? downloadStateChanged)
        {
            // Only an IDLE task is accepted. RetryEnqueue sets IDLE first so that a retry passes
            // this check, while any other repeated call is logged and ignored.
            if (_state != KRDownloadState.IDLE)
            {
                KRDownloadLogger.W(TAG, "TaskId: " + Id + ", is Downloading, Skip Enqueue");
                return;
            }

            // The context is captured only once, so a retry started from a worker thread keeps
            // posting events to the first caller's context.
            if (_syncContext == null && UseSyncContext)
            {
                _syncContext = SynchronizationContext.Current;
            }
            
            _state = KRDownloadState.WAITTING;
            // Plain assignment replaces any handlers added earlier with +=. The parameterless
            // Enqueue passes null and so clears them, while RetryEnqueue passes the current
            // handlers back in.
            DownloadStateChanged = downloadStateChanged;
            DownloadProgressChanged = downloadProgressChanged;

            FileInfo finfo = new FileInfo(FilePath);
            // A file already on disk with exactly FileSize bytes is reported as 100% and COMPLETE
            // at once, unless the configuration asks for MD5 even when the size is equal. This
            // path bypasses the wrapper, so no hash is checked and no dispatcher is used. The
            // default FileSize of -1 never matches a file length.
            if (finfo.Exists && finfo.Length == FileSize && !KRDownloader.GetInstance().DownloadConfiguration().CheckMd5WhenSizeIsSame)
            {
                OnDownloadProgressChanged(new KRDownloadProgressChangedEventArgs(Id)
                { ReceivedBytesSize = FileSize, TotalBytesToReceive = FileSize });
                OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id){ State = KRDownloadState.COMPLETE, ErrorCode = KRDownloadError.NO_ERROR, ErrorMessage = "" });
            }
            else if (_innerDownloadDispatcher != null)
            {
                // Dispatchers are chosen in this order: the one set by SetDownloadDispatcher, else
                // a new dispatcher created on each Enqueue (retries included), else the shared
                // one. Each receives the wrappers, not the user's handlers.
                _innerCall = _innerDownloadDispatcher.Enqueue(this, DownloadProgressChangedWrapper, DownloadStateChangedWrapper);
            }
            else if (_useIndependentDispatcher)
            {
                _innerCall = new KRDownloadDispatcher().Enqueue(this, DownloadProgressChangedWrapper, DownloadStateChangedWrapper);
            }
            else
            {
                _innerCall = KRDownloader.GetInstance().DownloadDispatcher().Enqueue(this, DownloadProgressChangedWrapper, DownloadStateChangedWrapper);
            }
        }

        public void SetDownloadDispatcher(KRDownloadDispatcher downloadDispatcher)
        {
            _innerDownloadDispatcher = downloadDispatcher;
        }

        public void UseIndependentDownloadDispatcher(bool enable)
        {
            _useIndependentDispatcher = enable;
        }

        public void DisableDownloadRange()
        {
            _enableDownloadRange = false;
        }

        public void DisableSpeedLimit()
        {
            EnableLimitSpeed = false;
        }

        public void DisableCheckFileSize()
        {
            CheckFileSize = false;
        }

        /// <summary>
        /// Releases the dispatcher call and any MD5 stream. A failure to close the stream is
        /// logged, not rethrown, and a task that never reached a dispatcher has no call to release.
        /// </summary>
        public void TryDispose()
        {
            if (_innerCall != null)
            {
                _innerCall.TryDispose();
            }
            try
            {
                if (_innerMd5CheckFileStream != null)
                {
                    _innerMd5CheckFileStream.Close();
                }
            }
            catch (Exception e)
            {
                KRDownloadLogger.W(TAG, "TryDispose FileStream Fail, ErrorCode: " + e.HResult.ToString() + ", ErrorMessage: " + e.Message);
            }
        }

        /// <summary>
        /// Runs under the task lock. It resets the state, picks the next URL using the retry count
        /// before it is incremented, then enqueues again with the same handlers.
        /// </summary>
        private void RetryEnqueue()
        {
            lock (_lockObject)
            {
                _state = KRDownloadState.IDLE;
                Url = GetRetryUrl();
                _currentRetryCount++;
                KRDownloadLogger.W(TAG, $"retry Download, TaskId: {Id}, Retry Count: {_currentRetryCount}, Retry Url is {Url}");
                Enqueue(DownloadProgressChanged, DownloadStateChanged);
            }
        }

        private void DownloadStateChangedWrapper(object sender, KRDownloadStateChangedEventArgs stateInfo)
        {
            // Any end state clears the speed monitor data kept under this Id.
            if (stateInfo.State == KRDownloadState.FAILED || stateInfo.State == KRDownloadState.CANCELED || stateInfo.State == KRDownloadState.COMPLETE)
            {
                KRDownloader.GetInstance().SpeedMonitor().ResetSpeedData(Id);
            }
            if (stateInfo.State == KRDownloadState.FAILED)
            {
                // A failure is retried only while the count is below MaxRetryCount, which defaults
                // to int.MaxValue, and only if KRRetryHelper accepts the error pair. Otherwise it
                // goes to the user unchanged.
                if (_currentRetryCount < MaxRetryCount && KRRetryHelper.CanRetry(stateInfo.ErrorCode, stateInfo.CSharpErrorCode))
                {
                    KRDownloadLogger.E(TAG, $"Download Error, TaskId: {stateInfo.TaskId}, Code: {stateInfo.ErrorCode}, Msg: {stateInfo.ErrorMessage}, CSharpErrorCode: {stateInfo.CSharpErrorCode}");
                    // Each failure that leads to a retry is logged and sent to the event tracker;
                    // a failure that is passed on is not reported here.
                    KRDownloadEventTracker.Report(
                        _eventTrackCallback,
                        40314,
                        "starter_game_down_error",
                        new Dictionary<string, object?>
                        {
                            {"file_url", Url},
                            {"kr_error_code", stateInfo.ErrorCode},
                            {"error_code", stateInfo.CSharpErrorCode},
                            {"error_msg", stateInfo.ErrorMessage},
                        });

                    RetryEnqueue();
                }
                else
                {
                    OnDownloadStateChanged(stateInfo);
                }
            }
            else if (stateInfo.State == KRDownloadState.COMPLETE && !string.IsNullOrEmpty(Md5))
            {
                // Verification runs synchronously on the thread that delivered COMPLETE, and the
                // user sees COMPLETE only after the hashes match.
                long md5CheckStart = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                KRDownloadLogger.I(TAG, "Download Finish, Start Check Md5");
                string md5 = "";
                try
                {
                    // The stream is kept in a field so TryDispose can close it from another
                    // thread. The task's cancellation and pause sources are passed to the hash
                    // routine as well.
                    _innerMd5CheckFileStream = new FileStream(FilePath, FileMode.Open, FileAccess.Read);
                    md5 = MD5Util.GetFileStreamMd5(_innerMd5CheckFileStream, _cancellationTokenSource, _pauseTokenSource, (completedSize, totalSize) =>
                    {
                        OnMd5CheckProgressChanged(new KRDownloadMd5CheckProgressChangedEventArgs(Id) { CompletedBytesSize = completedSize, TotalBytes = totalSize });
                    });
                }
                catch (Exception e)   
                {
                    // A non-retryable error fails the task with CHECK_MD5_FAILED. A retryable one
                    // is only logged, leaving md5 empty so that the comparison below fails and the
                    // delete-and-retry path runs.
                    if (!KRRetryHelper.CanRetry(KRDownloadError.NO_ERROR, e.HResult))
                    {
                        OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id) { State = KRDownloadState.FAILED, 
                            ErrorCode = KRDownloadError.CHECK_MD5_FAILED, CSharpErrorCode = e.HResult, 
                            ErrorMessage = "Get File Md5 Failed, ErrorMessage: " + e.Message });
                        return;
                    }
                    KRDownloadLogger.W(TAG, "Get File Md5 Failed, Path:" + FilePath + ", ErrorCode: "  + e.HResult.ToString() + ", ErrorMessage: " + e.Message);
                }
                finally
                {
                    if (_innerMd5CheckFileStream != null)
                    {
                        _innerMd5CheckFileStream.Close();
                    }
                }
                // A cancel during hashing reports CANCELED instead of comparing hashes, and that
                // report also releases any pending stop callback.
                if (_cancellationTokenSource.IsCancellationRequested)
                {
                    OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id) { State = KRDownloadState.CANCELED, ErrorCode = KRDownloadError.NO_ERROR, ErrorMessage = "Task has been cancelled" });
                    return;
                }
                long md5CheckCostTime = DateTimeOffset.Now.ToUnixTimeMilliseconds() - md5CheckStart;
                KRDownloadLogger.I(TAG, "Check Md5 cost Time: " + md5CheckCostTime.ToString() + " ms, FilePath: " + FilePath);
                // Hex case is ignored, so an upper-case expected value still matches; the original
                // COMPLETE info is forwarded.
                if (string.Equals(md5, Md5, StringComparison.OrdinalIgnoreCase))
                {
                    OnDownloadStateChanged(stateInfo);
                }
                else
                {
                    if (_currentRetryCount < MaxRetryCount)
                    {
                        // The bad file is removed before retrying, because with MD5-on-equal-size
                        // turned off, Enqueue's size check would otherwise report the same file as
                        // COMPLETE. If removal fails, the task fails with DELETE_FILE_ERROR
                        // instead of retrying.
                        bool deleteSuccess = false;
                        int errorCode = 0;
                        string errMsg = "";
                        try
                        {
                            FileUtils.DeleteFile(FilePath);
                            deleteSuccess = true;
                        }
                        catch (Exception ex)
                        {
                            deleteSuccess = false;
                            errMsg = ex.Message;
                            errorCode = ex.HResult;
                        }
                        if (!deleteSuccess)
                        {
                            OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(stateInfo.TaskId) { State = KRDownloadState.FAILED, 
                                ErrorCode = KRDownloadError.DELETE_FILE_ERROR, CSharpErrorCode = errorCode, ErrorMessage = $"check md5 fail, expect：{Md5}, actual: {md5} and delete old file fail, msg is {errMsg},"});
                        }
                        else
                        {  
                            KRDownloadLogger.E(TAG, $"Download Error, TaskId: {stateInfo.TaskId}, Code: {KRDownloadError.CHECK_MD5_FAILED}, Msg: check md5 fail, expect：{Md5}, actual: {md5}");
                            KRDownloadEventTracker.Report(
                                _eventTrackCallback,
                                40314,
                                "starter_game_down_error",
                                new Dictionary<string, object?>
                                {
                                    {"file_url", Url},
                                    {"kr_error_code", KRDownloadError.CHECK_MD5_FAILED},
                                    {"error_code", KRDownloadError.CHECK_MD5_FAILED},
                                    {"error_msg", $"check md5 fail, expect：{Md5}, actual: {md5}"},
                                });
                            RetryEnqueue();
                        }
                    }
                    else
                    {
                        // Once retries are used up, removal is best effort and only logged, and
                        // the task always ends FAILED with CHECK_MD5_FAILED.
                        try
                        {
                            FileUtils.DeleteFile(FilePath);
                        }
                        catch (Exception ex)
                        {
                            KRDownloadLogger.E(TAG, "Delete File Error, msg is " +  ex.Message);
                        }
                        OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(stateInfo.TaskId) { State = KRDownloadState.FAILED, ErrorCode = KRDownloadError.CHECK_MD5_FAILED, ErrorMessage = "retry max time, check md5 fail, expect：" + Md5 + ", actual: " + md5});
                    }
                }
            }
            else
            {
                // All other states, including COMPLETE when no MD5 is set, pass through unchanged.
                OnDownloadStateChanged(stateInfo);
            }
        }

        private void DownloadProgressChangedWrapper(object sender, KRDownloadProgressChangedEventArgs progressInfo)
        {
            // Speed is computed per task Id from the bytes fetched in this run, before the report
            // is forwarded.
            progressInfo.BytesPerSecondSpeed = KRDownloader.GetInstance().SpeedMonitor().CheckDownloadSpeed(Id, progressInfo.DownloadedBytesSizeThisTime);
            OnDownloadProgressChanged(progressInfo);
        }

     
        /// <summary>
        /// Returns 0 both for a missing file and for any error reading its info, so 0 does not
        /// prove that the file is absent.
        /// </summary>
        public long GetDiskFileSize()
        {
            try
            {
                FileInfo f = new FileInfo(FilePath);
                if (f.Exists)
                {
                    return f.Length;
                }
                else
                {
                    return 0;
                }
            }
            catch
            {
                return 0;
            } 
        }

        public void Enqueue()
        {
            Enqueue(null, null);
        }

        public void SetId(string id)
        {
            Id = id;
        }

        public void Pause()
        {
            // Only a running download pauses. The pause source is set first so that workers
            // awaiting WaitWhilePausedAsync hold, then PAUSED is reported, which updates _state
            // and stops progress delivery.
            if (_state == KRDownloadState.DOWNLOADING)
            {
                _pauseTokenSource.Pause();
                OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id) { State = KRDownloadState.PAUSED, ErrorCode = KRDownloadError.NO_ERROR, ErrorMessage = "" });
            }
        }

        public delegate void CallbackDelegate();

        public void Stop(CallbackDelegate stopCallback)
        {
            // The cancelled flag is set in every case. A task that is still queued or running
            // keeps the callback until a CANCELED report reaches OnDownloadStateChanged, and
            // resuming the pause source lets a paused worker wake and see the cancel.
            SetCancelled();
            if (_state != KRDownloadState.CANCELED && _state != KRDownloadState.FAILED && _state != KRDownloadState.COMPLETE)
            {
                _stopCallback = stopCallback;
                _cancellationTokenSource.Cancel();
                _pauseTokenSource.Resume();
            }
            else
            {
                // A task already in an end state runs the callback straight away, posted to the
                // captured context when there is one.
                if (_state == KRDownloadState.CANCELED || _state == KRDownloadState.FAILED || _state == KRDownloadState.COMPLETE)
                {
                    if (_syncContext != null)
                    {
                        _syncContext?.Post(o => stopCallback?.Invoke(), null);
                    }
                    else
                    {
                        stopCallback?.Invoke();
                    }
                }
            }
        }

        public bool IsCancelled()
        {
            return _cancelled;
        }

        public void SetCancelled()
        {
            _cancelled = true;
        }

        public void Resume()
        {
            // DOWNLOADING is reported before the pause source is released, so progress from the
            // resumed workers is not dropped as paused.
            if (_state == KRDownloadState.PAUSED)
            {
                OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id) { State = KRDownloadState.DOWNLOADING, ErrorCode = KRDownloadError.NO_ERROR, ErrorMessage = "" });
                _pauseTokenSource.Resume();
            }
        }

        public Task WaitWhilePausedAsync()
        {
            return _pauseTokenSource.Token.WaitWhilePausedAsync();
        }

        public CancellationToken GetCancelToken()
        {
            return _cancellationTokenSource.Token;
        }

        public CancellationTokenSource GetCancellationTokenSource()
        {
            return _cancellationTokenSource;
        }

        private string GenerateTaskId()
        {
            // Without an explicit id, tasks for the same path get the same Id and so share speed
            // monitor data.
            return MD5Util.GetMd5Hash(FilePath);
        }

        public bool UseDownloadRange()
        {
            return _enableDownloadRange;
        }

        private string GetRetryUrl()
        {
            // Rotates through the list by retry count. The constructor appends Url last, so with
            // backups [A, B] and Url C the retries use A, B, C, A and so on.
            var index = _currentRetryCount % BackUpUrls.Count;
            if (index < 0 || index > BackUpUrls.Count)
            {
                return Url;
            }
            return BackUpUrls[index];
        }

        public void SetMd5CheckProgressCallback(EventHandler<KRDownloadMd5CheckProgressChangedEventArgs>? md5CheckProgressChanged)
        {
            DownloadMd5CheckProgressChanged = md5CheckProgressChanged;
        }

        private void OnMd5CheckProgressChanged(KRDownloadMd5CheckProgressChangedEventArgs md5CheckProgressInfo)
        {
            if (DownloadMd5CheckProgressChanged != null)
            {
                var nowTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                // Notifies when more than the configured interval has passed since the last
                // notice, or when the completed size equals FileSize. With a 200 ms interval and a
                // notice at 1000, a call at 1150 is skipped and one at 1201 fires.
                if ((nowTime - _lastNotifyMd5CheckProgressTime) > KRDownloader.GetInstance().DownloadConfiguration().ProgressNotifyIntervalMillis 
                    || (md5CheckProgressInfo.CompletedBytesSize == FileSize))
                {
                    _lastNotifyMd5CheckProgressTime = nowTime;
                    if (_syncContext != null)
                    {
                        _syncContext?.Post(o => DownloadMd5CheckProgressChanged?.Invoke(this, md5CheckProgressInfo), null);
                    }
                    else
                    {
                        DownloadMd5CheckProgressChanged?.Invoke(this, md5CheckProgressInfo);
                    }
                }
            }
        }

        private void OnDownloadProgressChanged(KRDownloadProgressChangedEventArgs progressInfo)
        {
            // Progress is dropped once cancellation is requested or while the task is paused, so
            // no progress reaches the user after Stop or Pause.
            if (_cancellationTokenSource.IsCancellationRequested)
            {
                KRDownloadLogger.I(TAG, "Task Has Been Cancelled, Id: " + Id + ", Skip Progress Info Callback");
                return;
            }
            if (_state == KRDownloadState.PAUSED)
            {
                KRDownloadLogger.I(TAG, "Task Has Been Paused, Id: " + Id + ", Skip Progress Info Callback");
                return;
            }
            if (DownloadProgressChanged != null)
            {
                if (_syncContext != null)
                {
                    _syncContext?.Post(o => DownloadProgressChanged?.Invoke(this, progressInfo), null);
                }
                else
                {
                    DownloadProgressChanged?.Invoke(this, progressInfo);
                }
            }
        }

        private void OnDownloadStateChanged(KRDownloadStateChangedEventArgs stateInfo)
        {
            // The stop callback fires only for a CANCELED report after cancellation, and it is
            // cleared once it has run.
            if (_cancellationTokenSource.IsCancellationRequested && stateInfo.State == KRDownloadState.CANCELED && _stopCallback != null)
            {
                if (_syncContext != null)
                {
                    _syncContext?.Post((o) =>
                    {
                        _stopCallback?.Invoke();
                        _stopCallback = null;
                    }, null);
                }
                else
                {
                    _stopCallback?.Invoke();
                    _stopCallback = null;
                }
            }
            // The state is set on the reporting thread before the handler is posted, so Pause,
            // Resume, Stop and Enqueue see it at once.
            _state = stateInfo.State;

            if (DownloadStateChanged != null)
            {
                if (_syncContext != null)
                {
                    _syncContext?.Post(o => DownloadStateChanged?.Invoke(this, stateInfo), null);
                }
                else
                {
                    DownloadStateChanged?.Invoke(this, stateInfo);
                }
            }
        }

        public KRDownloadTask(string url, string filePath, long fileSize, string md5, string id, long rangeBegin, long rangeEnd,
            string tag, List<string>? backUpUrls, int maxRetryCount, KRPauseTokenSource pauseTokenSource, CancellationTokenSource cancellationTokenSource, IKREventTrackCallback? eventTrackCallback = null)
        {
            FilePath = filePath;
            Url = url;
            Tag = tag;
            FileSize = fileSize;
            Md5 = md5;
            RangeBegin = rangeBegin;
            RangeEnd = rangeEnd;
            MaxRetryCount = maxRetryCount;
            // Backups are copied into a new list and Url is appended last. The list therefore has
            // at least one entry, and later changes to the caller's list do not reach the task.
            BackUpUrls = new List<string>();
            _pauseTokenSource = pauseTokenSource;
            _cancellationTokenSource = cancellationTokenSource;
            _eventTrackCallback = eventTrackCallback;

            // A null id, which the builder passes when WithId was not called, falls back to the
            // MD5 of FilePath.
            if (id == null)
            {
                Id = GenerateTaskId();
            }
            else 
            {
                Id = id;
            }
            if (backUpUrls != null)
            {
                foreach (var backUrl in backUpUrls)
                {
                    BackUpUrls.Add(backUrl);
                }
            }

            BackUpUrls.Add(Url);
        }


        public event EventHandler<KRDownloadProgressChangedEventArgs>? DownloadProgressChanged;
        public event EventHandler<KRDownloadStateChangedEventArgs>? DownloadStateChanged;
        public event EventHandler<KRDownloadMd5CheckProgressChangedEventArgs>? DownloadMd5CheckProgressChanged;  
        public string Id;
        public string FilePath;
        public string Url;
        public List<string> BackUpUrls;
        public string Tag = "";
        public bool CheckFileSize = true;
        public string Md5;
        /// <summary>
        /// -1 is the unset size, and no file length equals it.
        /// </summary>
        public long FileSize = -1;
        public long RangeBegin;
        public long RangeEnd;
        /// <summary>
        /// Unless a limit is set, failures that the helper accepts and MD5 mismatches are retried
        /// with no practical bound.
        /// </summary>
        public int MaxRetryCount = int.MaxValue;
        private int _currentRetryCount = 0;
        private bool _enableDownloadRange = true;
        /// <summary>
        /// Only RetryEnqueue takes this lock.
        /// </summary>
        private readonly object _lockObject = new object();
        private readonly string TAG = "KRDownloadTask";
        private KRDownloadState _state = KRDownloadState.IDLE;
        /// <summary>
        /// Captured at the first Enqueue when UseSyncContext is true; null means handlers run on
        /// the reporting thread.
        /// </summary>
        private SynchronizationContext? _syncContext;
        private long _lastNotifyMd5CheckProgressTime = 0;
        private KRPauseTokenSource _pauseTokenSource;
        private CancellationTokenSource _cancellationTokenSource;
        public bool UseSyncContext = true;
        public bool EnableLimitSpeed = true;
        private bool _cancelled = false;
        private bool _useIndependentDispatcher = false;
        private KRDownloadCall? _innerCall;
        private FileStream? _innerMd5CheckFileStream;
        private KRDownloadDispatcher? _innerDownloadDispatcher;
        private KRDownloadTask.CallbackDelegate? _stopCallback;
        private readonly IKREventTrackCallback? _eventTrackCallback;
    }

    public class KRDownloadTaskBuilder
    {
        readonly string _url;
        readonly string _filePath;
        List<string>? _backUpUrls;
        string? _tag;
        string? _md5;
        string? _id;
        /// <summary>
        /// Unset values reach the task as given here: size -1, range 0 to 0, unbounded retries, and
        /// null for the tag, MD5, id and backups.
        /// </summary>
        long _fileSize = -1;
        long _rangeBegin = 0;
        long _rangeEnd = 0;
        int _maxRetryCount = int.MaxValue;
        KRPauseTokenSource? _pauseTokenSource;
        CancellationTokenSource? _cancellationTokenSource;
        IKREventTrackCallback? _eventTrackCallback;
        /// <summary>
        /// Token sources created here are stored in the builder. A second Build from the same
        /// builder therefore shares them with the first task, and cancelling one cancels both.
        /// </summary>
        public KRDownloadTask Build()
        {
            if (_cancellationTokenSource == null)
            {
                _cancellationTokenSource = new CancellationTokenSource();
            }
            if (_pauseTokenSource == null)
            {
                _pauseTokenSource = new KRPauseTokenSource();
            }
            return new KRDownloadTask(_url, _filePath, _fileSize, _md5, _id, _rangeBegin, _rangeEnd, _tag, _backUpUrls, _maxRetryCount, _pauseTokenSource, _cancellationTokenSource, _eventTrackCallback);
        }
        public KRDownloadTaskBuilder WithFileSize(long fileSize)
        {
            _fileSize = fileSize;
            return this;
        }
        public KRDownloadTaskBuilder(string url, string filePath)
        {
            _url = url;
            _filePath = filePath;
        }
        public KRDownloadTaskBuilder WithTag(string tag)
        {
            _tag = tag;
            return this;
        }
        public KRDownloadTaskBuilder WithId(string id)
        {
            _id = id;
            return this;
        }
        public KRDownloadTaskBuilder WithMd5(string md5)
        {
            _md5 = md5;
            return this;
        }
        public KRDownloadTaskBuilder WithRangeBegin(long rangeBegin)
        {
            _rangeBegin = rangeBegin;
            return this;
        }
        public KRDownloadTaskBuilder WithRangeEnd(long rangeEnd)
        {
            _rangeEnd = rangeEnd;
            return this;
        }
        public KRDownloadTaskBuilder WithMaxRetryCount(int maxRetryCount)
        {
            _maxRetryCount = maxRetryCount;
            return this;
        }
        public KRDownloadTaskBuilder WithPauseTokenSource(KRPauseTokenSource pauseTokenSource)
        {
            _pauseTokenSource = pauseTokenSource;
            return this;
        }
        public KRDownloadTaskBuilder WithBackUpUrls(List<string> backUpUrls)
        {
            _backUpUrls = backUpUrls;
            return this;
        }
        /// <summary>
        /// A blank URL is ignored. Otherwise any earlier list, including one from WithBackUpUrls,
        /// is replaced by this single URL.
        /// </summary>
        public KRDownloadTaskBuilder WithBackUpUrl(string backUpUrl)
        {
            if (string.IsNullOrWhiteSpace(backUpUrl))
            {
                return this;
            }

            _backUpUrls = new List<string> { backUpUrl };
            return this;
        }


        public KRDownloadTaskBuilder WithCancelTokenSource(CancellationTokenSource? cancellationTokenSource)
        {
            _cancellationTokenSource = cancellationTokenSource;
            return this;
        }
        public KRDownloadTaskBuilder WithEventTrackCallback(IKREventTrackCallback? eventTrackCallback)
        {
            _eventTrackCallback = eventTrackCallback;
            return this;
        }
    }
}
