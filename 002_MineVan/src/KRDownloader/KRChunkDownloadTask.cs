/*
 * Downloads one file as several byte ranges in parallel. Each range is handled by its own
 * KRDownloadTask, which writes to a chunk file in a directory named FilePath + "_Chunks"; the
 * chunk files are then joined into the target file and the result is checked against Md5. Enqueue
 * either finishes at once, when a target of the expected size already exists (optionally after
 * hashing it on a background task), or it builds the chunk tasks and enqueues them with this
 * class's private chunk handlers. Those handlers run under _lockObject and fold each chunk's bytes
 * and state into the parent's progress and state. When the last chunk completes, the merge runs on
 * the downloader's merge task factory; a merged MD5 mismatch removes bad chunk files and
 * re-enqueues, up to MaxRetryCount times. Pause, Resume and Stop act on pause and cancellation
 * token sources that every chunk task shares, and outward events are posted to the
 * SynchronizationContext captured at the first Enqueue when UseSyncContext is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using KRSharedUtils;

namespace KRDownloader
{

    /// <summary>
    /// Moves through IDLE, WAITTING, DOWNLOADING, PAUSED and then one of COMPLETE, FAILED or
    /// CANCELED. _state changes through OnDownloadStateChanged, except that Enqueue sets WAITTING
    /// and RetryEnqueue sets IDLE directly without raising an event.
    /// </summary>
    public class KRChunkDownloadTask
    {
        /// <summary>
        /// Signature of the callback that Stop runs after it has cancelled. Stop posts it to the
        /// captured synchronization context when there is one and calls it inline otherwise.
        /// </summary>
        public delegate void CallbackDelegate();
        
        /// <summary>
        /// Enqueue assigns this event rather than adding to it, so a later Enqueue replaces the
        /// earlier handler. RetryEnqueue passes the current handler back in to keep it.
        /// </summary>
        public event EventHandler<KRDownloadProgressChangedEventArgs> DownloadProgressChanged;
        /// <summary>
        /// Follows the same replacement rule as DownloadProgressChanged. It receives every
        /// transition raised through OnDownloadStateChanged, including the terminal one.
        /// </summary>
        public event EventHandler<KRDownloadStateChangedEventArgs> DownloadStateChanged;
        /// <summary>
        /// Replaced, not added to, by SetMd5CheckProgressCallback. Reports from MergeChunk cover
        /// the copy and the MD5 pass as one combined range, and CheckAndRemoveErrorChunk also
        /// reports here.
        /// </summary>
        public event EventHandler<KRDownloadMd5CheckProgressChangedEventArgs> DownloadMd5CheckProgressChanged;
        private readonly string TAG = "KRChunkDownloadTask";
        // 任务状态
        private KRDownloadState _state = KRDownloadState.IDLE;
        // 分片任务
        public readonly List<KRChunkInfo> ChunkInfoList;
        // 下载地址
        public readonly string Url;
        // 备用下载地址
        public readonly List<string> BackUpUrls;
        // 文件路径
        public readonly string FilePath;
        // 文件大小
        public long FileSize = -1;
        // 文件md5
        public readonly string Md5;
        // 重试次数
        public int MaxRetryCount = int.MaxValue;
        // 任务取消tokenSource
        private readonly CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Holds one KRDownloadTask per ChunkInfoList entry in the same order, so position i here,
        /// in ChunkInfoList and in the per-chunk lists all refer to the file chunk_i. It is null
        /// until BuildChunkDownloadTasks runs.
        /// </summary>
        private List<KRDownloadTask> _chunkDownloadTasks;
        /// <summary>
        /// Counts RetryEnqueue calls on this instance and is compared with MaxRetryCount before
        /// each retry. The same-file MD5 check, merge errors and merged MD5 mismatches all share
        /// this counter.
        /// </summary>
        private int _currentRetryCount = 0;
        /// <summary>
        /// Serializes chunk callbacks, which arrive from chunk tasks on worker threads, with Pause,
        /// Resume, Stop and InnerStop. The chunk handlers update the per-chunk lists and the
        /// completion count while holding it.
        /// </summary>
        private readonly object _lockObject = new object();
        // Task Id,外部自定义传入
        public string Id;
        // 任务标签,用于删除时把符合标签Tag的任务全部删除
        public string Tag;
        // 使用同步线程上下文
        public bool UseSyncContext = true;
        /// <summary>
        /// Read only while the chunk tasks are being built, so DisableSpeedLimit has to be called
        /// before Enqueue to reach the chunks.
        /// </summary>
        private bool _enableLimitSpeed = true;
        // 写入的里程Bytes
        private readonly List<long> _chunkReceivedBytesSizeList;
        // 单次写入的Bytes
        private readonly List<long> _chunkDownloadedBytesSizeList;
        // 子下载任务的状态
        private readonly List<KRDownloadState> _chunkDownloadStateList;
        // 分片下载的并发控制令牌源
        private readonly KRPauseTokenSource _pauseTokenSource;

        /// <summary>
        /// Number of chunks that reported COMPLETE since the last Enqueue. Reaching
        /// ChunkInfoList.Count starts the merge or, when merging is skipped, raises COMPLETE.
        /// </summary>
        private int _completeDownloadChunkCount;
        /// <summary>
        /// Set by BuildChunkDownloadTasks. MergeChunk reports FAILED with "Chunk Dir is Null" if it
        /// was never set.
        /// </summary>
        private string _chunkFileDirPath;
        /// <summary>
        /// Unix milliseconds of the last download progress report that was forwarded. It throttles
        /// reports to ProgressNotifyIntervalMillis.
        /// </summary>
        private long _lastNotifyProgressTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        /// <summary>
        /// Same throttle clock, kept separately for MD5 check progress so the two kinds of report
        /// do not hold each other back.
        /// </summary>
        private long _lastNotifyMd5CheckProgressTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        // 同步线程上下文
        private SynchronizationContext _syncContext = null;
        // 是否已经取消
        private bool _cancelled;
        // 事件追踪回调
        private readonly IKREventTrackCallback _eventTrackCallback;
        
        // 是否跳过分片合并
        private bool _skipMergeChunk;
        // 合并时正在读取的chunk文件通道
        private FileStream _mergingChunkFileStream;
        // 合并时的目标文件通道
        private FileStream _targetFileStream;
        // md5校验时的文件通道(当存在子Task时使用)
        private FileStream _innerMd5CheckFileStream;
        // DownloadDispatcher
        private KRDownloadDispatcher _innerDownloadDispatcher;
        // 暂停回调
        private CallbackDelegate _stopCallback;
        
        public KRChunkDownloadTask(string url, string filePath, long fileSize, string md5, string id,
            List<KRChunkInfo> chunkInfoList, string tag, List<string> backUpUrls, int maxRetryCount,
            KRPauseTokenSource pauseTokenSource, CancellationTokenSource cancellationTokenSource, IKREventTrackCallback eventTrackCallback = null)
        {
            ChunkInfoList = chunkInfoList;
            // The three per-chunk lists only get a capacity here and stay empty until
            // InitChunkDownloadInfo fills them. Code that indexes them, such as
            // BuildChunkDownloadTasks, must therefore run after Enqueue has called it.
            _chunkReceivedBytesSizeList = new List<long>(ChunkInfoList.Count);
            _chunkDownloadStateList = new List<KRDownloadState>(ChunkInfoList.Count);
            _chunkDownloadedBytesSizeList = new List<long>(ChunkInfoList.Count);
            
            Url = url;
            FilePath = filePath;
            _cancellationTokenSource = cancellationTokenSource;
            _pauseTokenSource = pauseTokenSource;
            _eventTrackCallback = eventTrackCallback;
            FileSize = fileSize;
            MaxRetryCount = maxRetryCount;
            Md5 = md5;
            // A null id falls back to a hash of FilePath, which is why FilePath is assigned above
            // this line. The same path then always gives the same Id.
            if (id == null)
            {
                Id = GenerateTaskId();
            }
            else
            {
                Id = id;
            }
            BackUpUrls = backUpUrls;
        }

        /// <summary>
        /// Must be set before Enqueue, because BuildChunkDownloadTasks passes it to each chunk task
        /// as it creates them. Chunk tasks that already exist keep what they had.
        /// </summary>
        public void SetDownloadDispatcher(KRDownloadDispatcher downloadDispatcher)
        {
            _innerDownloadDispatcher = downloadDispatcher;
        }

        /// <summary>
        /// When set, the task reports COMPLETE as soon as every chunk finishes. The data is left in
        /// the chunk files under FilePath + "_Chunks" and FilePath is not created.
        /// </summary>
        public void SetSkipMergeChunk(bool skipMergeChunk)
        {
            _skipMergeChunk = skipMergeChunk;
        }

        
        /// <summary>
        /// Only acts while DOWNLOADING, which is still the state during the merge. Pausing the
        /// shared source halts every chunk task and the merge and MD5 loops that wait on it. The
        /// PAUSED state also makes OnDownloadProgressChanged drop progress reports until Resume.
        /// </summary>
        public void Pause()
        {
            lock (_lockObject)
            {
                if (_state == KRDownloadState.DOWNLOADING)
                {
                    _pauseTokenSource.Pause();
                    OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id)
                    {
                        State = KRDownloadState.PAUSED, ErrorCode = KRDownloadError.NO_ERROR, ErrorMessage = ""
                    });
                }
                else
                {
                    KRDownloadLogger.I(TAG, $"current state is {this._state}, should not pause");
                }
            }
        }

        /// <summary>
        /// 真正的同步停止任务
        /// </summary>
        /// <returns>是否发送停止事件</returns>
        private bool InnerStop()
        {
            lock (_lockObject)
            {
                // Each chunk task was built with this same source, so cancelling it stops them all
                // together. The check keeps a second stop from cancelling again, but the streams
                // are closed in both branches.
                if (!_cancellationTokenSource.IsCancellationRequested)
                {
                    _cancellationTokenSource.Cancel();
                    // Streams are closed first. The resume that follows wakes anything blocked in
                    // WaitWhilePausedAsync, so it can see the cancellation and leave instead of
                    // staying blocked.
                    TryDispose();
                    //continue all paused
                    _pauseTokenSource.Resume();
                } else {
                    TryDispose();
                }

                // Returns true when the task is not yet in a terminal state, meaning a caller
                // still has a stop event to raise. The cancel and cleanup above run either way.
                if (_state == KRDownloadState.CANCELED || _state == KRDownloadState.FAILED ||
                    _state == KRDownloadState.COMPLETE)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Marks this task and every built chunk task cancelled, then cancels and closes streams.
        /// It raises CANCELED whatever the earlier state was, then runs stopCallback, all while
        /// holding _lockObject.
        /// </summary>
        public void Stop(CallbackDelegate stopCallback)
        {
            lock (_lockObject)
            {
                SetCancelled();
                
                // The return value is not used here, since CANCELED is raised regardless.
                InnerStop();
                
                OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id)
                {
                    State = KRDownloadState.CANCELED,ErrorCode = KRDownloadError.NO_ERROR,ErrorMessage = ""
                });
                
                if (_syncContext != null)
                {
                    // When posted, the callback runs later on the context's thread, after Stop has
                    // returned and the lock has been released.
                    _syncContext?.Post(o => { stopCallback?.Invoke(); }, null);
                }
                else
                {
                    stopCallback?.Invoke();
                }
            }
        }

        /// <summary>
        /// Disposes the chunk tasks first, then closes the merge target, merge source and MD5
        /// streams. Closing them from this thread makes a read or write blocked on them in
        /// MergeChunk or an MD5 pass end with an exception.
        /// </summary>
        public void TryDispose()
        {
            if( _chunkDownloadTasks != null)
            {
                for (int i = 0; i < _chunkDownloadTasks.Count; i++)
                {
                    _chunkDownloadTasks[i].TryDispose();
                }
            }
            // The three Close calls share one try, so a stream error is only logged and TryDispose
            // itself does not throw because of it.
            try
            {
                // 关闭合并时的文件读取通道和写入通道，否则OSS会写入0字节，文件被锁定无法删除
                _targetFileStream?.Close();
                _mergingChunkFileStream?.Close();
                _innerMd5CheckFileStream?.Close();
            }
            catch (Exception ex)
            {
                KRDownloadLogger.W(TAG, $"TryDispose FileStream Fail, ErrorCode: {ex.HResult}, ErrorMessage: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Only leaves PAUSED. Resuming the shared source restarts every chunk task together, and
        /// the DOWNLOADING state lets progress reports through again.
        /// </summary>
        public void Resume()
        {
            lock (_lockObject)
            {
                if (_state == KRDownloadState.PAUSED)
                {
                    _pauseTokenSource.Resume();
                    OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id)
                    {
                        State = KRDownloadState.DOWNLOADING, ErrorCode = KRDownloadError.NO_ERROR, ErrorMessage = ""
                    });
                }
            }
        }
        
        // chunkTask的taskId: TaskId + "#chunk_" + index
        private string BuildChunkTaskId(int index)
        {
            // For example, Id "abc" and index 3 give "abc#chunk_3". ParseChunkTaskIndex reverses
            // this.
            return Id + "#chunk_" + index;
        }
        
        private string ParseChunkTaskIndex(string chunkTaskId)
        {
            // Takes the text after the last underscore, so an Id that itself contains underscores
            // still parses: "a_b#chunk_12" gives "12". The callers pass the result to int.Parse,
            // which throws on anything that is not a number.
            return chunkTaskId.Substring(chunkTaskId.LastIndexOf('_') + 1);
        }
        
        /// <summary>
        /// new一个Task内部需要的DownloadTask
        /// </summary>
        private bool BuildChunkDownloadTasks()
        {
            // Recreated on every Enqueue, retries included, so chunk task objects from an earlier
            // attempt are dropped.
            _chunkDownloadTasks = new List<KRDownloadTask>();
            var parentDir = Directory.GetParent(FilePath);
            // When FilePath has no parent, such as a root path, this returns false before any
            // directory is created, and Enqueue reports BUILD_CHUNK_TASKS_FAIL.
            if (parentDir == null)
            {
                return false;
            }
            
            _chunkFileDirPath = FilePath + "_Chunks";
            // GetDiskFileSize, IsChunkDownloadDirPathExist and MergeChunk all rely on this same
            // FilePath + "_Chunks" directory and on the "chunk_" + i file names.
            FileUtils.EnsureDir(_chunkFileDirPath);
            
            for (int i = 0; i < ChunkInfoList.Count; i++)
            {
                var chunkInfo = ChunkInfoList[i];
                var chunkFileName = "chunk_" + i;
                var chunkFilePath = Path.Combine(_chunkFileDirPath, chunkFileName);
                
                var builder = new KRDownloadTaskBuilder(Url, chunkFilePath);
                // Each chunk task covers only its chunk's Start to End range of Url and is given
                // the chunk's length, its MD5, the BackUpUrls and the retry limit. It shares this
                // task's pause and cancel sources, so Pause and Stop reach it. Its Tag is this
                // task's Id.
                var chunkDownloadTask = builder
                    .WithFileSize(chunkInfo.Length)
                    .WithMd5(chunkInfo.Md5)
                    .WithRangeBegin(chunkInfo.Start)
                    .WithRangeEnd(chunkInfo.End)
                    .WithBackUpUrls(BackUpUrls)
                    .WithMaxRetryCount(MaxRetryCount)
                    .WithTag(Id)
                    .WithId(BuildChunkTaskId(i))
                    .WithPauseTokenSource(_pauseTokenSource)
                    .WithCancelTokenSource(_cancellationTokenSource)
                    .WithEventTrackCallback(_eventTrackCallback)
                    .Build();
                
                if (_innerDownloadDispatcher != null)
                {
                    chunkDownloadTask.SetDownloadDispatcher(_innerDownloadDispatcher);
                }

                // The size the chunk task reports as already on disk seeds its progress slot, so
                // the first progress total of a resumed run includes data kept from earlier runs.
                // This index assignment needs InitChunkDownloadInfo to have filled the list.
                var chunkDiskFileSize = chunkDownloadTask.GetDiskFileSize();
                _chunkReceivedBytesSizeList[i] = chunkDiskFileSize;
                // 切片由主Task通知进度;
                chunkDownloadTask.UseSyncContext = false;
                // Each chunk task keeps its own speed-limit setting unless DisableSpeedLimit was
                // called on this task before the chunk tasks were built.
                if (!_enableLimitSpeed)
                {
                    chunkDownloadTask.DisableSpeedLimit();
                }
                
                _chunkDownloadTasks.Add(chunkDownloadTask);
            }
            return true;
        }
        
        /// <summary>
        /// 关闭下载限速能力(包括内部切片下载)
        /// </summary>
        public void DisableSpeedLimit()
        {
            // Only chunk tasks built after this call are affected; ones already built keep their
            // setting.
            _enableLimitSpeed = false;
        }
        
        /// <summary>
        /// 结合FilePath_Chunks文件夹里的所有chunk文件 获取当前Task已写盘的Bytes
        /// </summary>
        /// <returns></returns>
        public long GetDiskFileSize()
        {
            // A finished target file wins. Otherwise the sizes of chunk_0 through chunk_(n-1) are
            // summed, skipping missing files: with three chunks whose files hold 10 and 20 bytes
            // and the third missing, the result is 30. Any exception gives 0.
            try
            {
                var fileInfo = new FileInfo(FilePath);
                if (fileInfo.Exists)
                {
                    return fileInfo.Length;
                }
                
                var chunkDirPath = FilePath + "_Chunks";
                if (!Directory.Exists(chunkDirPath))
                {
                    return 0;
                }
                
                long size = 0;
                for (var i = 0; i < ChunkInfoList.Count; i++)
                {
                    var chunkFile = new FileInfo(Path.Combine(chunkDirPath, "chunk_" + i));
                    if (chunkFile.Exists)
                    {
                        size += chunkFile.Length;
                    }
                }

                KRDownloadLogger.I(TAG, "Check Disk Size: " + size + ", Path: " + chunkDirPath);
                return size;
            }
            catch
            {
                return 0;
            }
        }
        
        private void GetFileSize()
        {
            // Replaces FileSize with the sum of the chunk lengths; for example, chunks of 4, 4 and
            // 2 bytes give 10. Enqueue calls it only when FileSize is exactly 0.
            FileSize = 0;
            foreach (var chunkInfo in ChunkInfoList)
            {
                FileSize += chunkInfo.Length;
            }
        }

        public bool IsCancelled()
        {
            return _cancelled;
        }
        
        public void SetCancelled()
        {
            // Only chunk tasks that already exist are marked. The flag on this task is only ever
            // set to true here.
            _cancelled = true;

            if (_chunkDownloadTasks != null)
            {
                foreach (var chunkDownloadTask in _chunkDownloadTasks)
                {
                    chunkDownloadTask.SetCancelled();
                }
            }
        }

        /// <summary>
        /// Enqueue uses this check because an existing chunk directory means an earlier run did not
        /// finish merging and cleaning up, so an equal-sized target is not trusted.
        /// </summary>
        private bool IsChunkDownloadDirPathExist()
        {
            return Directory.Exists(FilePath + "_Chunks");
        }
        
        #region 初始化
        
        /// <summary>
        /// Gives each chunk one slot in each list, starting at zero bytes and IDLE, in
        /// ChunkInfoList order. Because it runs on every Enqueue, progress from any earlier attempt
        /// is reset.
        /// </summary>
        private void InitChunkDownloadInfo()
        {
            _chunkDownloadedBytesSizeList.Clear();
            _chunkDownloadStateList.Clear();
            _chunkReceivedBytesSizeList.Clear();
            for (var i = 0; i < ChunkInfoList.Count; i++)
            {
                _chunkReceivedBytesSizeList.Add(0);
                _chunkDownloadedBytesSizeList.Add(0);
                _chunkDownloadStateList.Add(KRDownloadState.IDLE);
            }
        }
        
        public void SetMd5CheckProgressCallback(EventHandler<KRDownloadMd5CheckProgressChangedEventArgs> md5CheckProgressChanged)
        {
            // The hash of an already present target in Enqueue passes no progress callback, so
            // this handler only hears from MergeChunk and CheckAndRemoveErrorChunk.
            DownloadMd5CheckProgressChanged = md5CheckProgressChanged;
        }
        /// <summary>
        /// 用于按文件分片的多线程下载
        /// </summary>
        public void Enqueue(EventHandler<KRDownloadProgressChangedEventArgs> downloadProgressChanged, 
            EventHandler<KRDownloadStateChangedEventArgs> downloadStateChanged)
        {
            // In any state other than IDLE, including a finished state, the call only logs and
            // returns. RetryEnqueue resets the state to IDLE first so that its own call gets
            // through.
            if (_state != KRDownloadState.IDLE)
            {
                KRDownloadLogger.W(TAG, "TaskId: " + Id + ", is Downloading, Skip Enqueue");
                return;
            }
            
            // The context is captured only once, on the first Enqueue made from a thread that has
            // one. Retries started from worker threads keep posting to that same context.
            if (_syncContext == null && UseSyncContext)
            {
                _syncContext = SynchronizationContext.Current;
            }
            
            // Set directly, so no WAITTING event is raised.
            _state = KRDownloadState.WAITTING;
            _completeDownloadChunkCount = 0;
            
            // Only exactly 0 causes the size to be derived from the chunk lengths; any other value
            // is used as given.
            if (FileSize == 0)
            {
                GetFileSize();
            }
            
            InitChunkDownloadInfo();

            // Passing null, as the parameterless Enqueue does, clears both handlers.
            DownloadProgressChanged = downloadProgressChanged;
            DownloadStateChanged = downloadStateChanged;
            
            // skip same file
            var fileInfo = new FileInfo(FilePath);
            // A target of the expected size with no leftover chunk directory is taken as already
            // downloaded, either directly or after an MD5 check.
            if (fileInfo.Exists && fileInfo.Length == FileSize && !IsChunkDownloadDirPathExist())
            {
                // Md5 为空 || 不开启sizeSameCheckMd5，不检查md5
                if (string.IsNullOrEmpty(Md5) || !KRDownloader.GetInstance().DownloadConfiguration().CheckMd5WhenSizeIsSame)
                {
                    // With no Md5, or with CheckMd5WhenSizeIsSame turned off, a full progress
                    // report and then COMPLETE are raised before Enqueue returns. The WAITTING
                    // state lets that progress report pass the filters.
                    OnDownloadProgressChanged(new KRDownloadProgressChangedEventArgs(Id)
                    {
                        ReceivedBytesSize = FileSize, TotalBytesToReceive = FileSize
                    });
                    OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id)
                    {
                        State = KRDownloadState.COMPLETE, ErrorCode = KRDownloadError.NO_ERROR, ErrorMessage = ""
                    });
                    return;
                }
                
                // Hashing runs on a thread-pool task so Enqueue returns at once. The stream is
                // kept in the field so that Stop can close it.
                _ = Task.Run(() =>
                {
                    var actualMd5 = "";
                    try
                    {
                        _innerMd5CheckFileStream = new FileStream(FilePath, FileMode.Open, FileAccess.Read);
                        actualMd5 = MD5Util.GetFileStreamMd5(_innerMd5CheckFileStream, _cancellationTokenSource, _pauseTokenSource, null);
                    }
                    catch (Exception md5Ex)
                    {
                        // 主动硬盘删文件，会出现 ERROR_ACCESS_DENIED，需要重试
                        if (!KRRetryHelper.CanRetry(KRDownloadError.NO_ERROR, md5Ex.HResult))
                        {
                            // A non-retryable error ends the task here. A retryable one is only
                            // logged, and the code goes on to the cancel check and the comparison
                            // below.
                            OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id)
                            {
                                State = KRDownloadState.FAILED, ErrorCode = KRDownloadError.CHECK_MD5_FAILED,
                                CSharpErrorCode = md5Ex.HResult,
                                ErrorMessage = "Get File Md5 Failed, ErrorMessage: " + md5Ex.Message
                            });
                            return;
                        }

                        KRDownloadLogger.W(TAG, $"Get File Md5 Failed, Path:{FilePath}, ErrorCode: {md5Ex.HResult}, ErrorMessage: {md5Ex.Message}");
                    }
                    finally
                    {
                        _innerMd5CheckFileStream?.Close();
                    }
                    
                    // Stop closes the stream, which can make the hash throw. This check turns that
                    // case into CANCELED instead of an MD5 mismatch.
                    if (_cancellationTokenSource.IsCancellationRequested)
                    {
                        OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id)
                        {
                            State = KRDownloadState.CANCELED, ErrorCode = KRDownloadError.NO_ERROR, ErrorMessage = ""
                        });
                        return;
                    }

                    if (string.Equals(actualMd5, Md5, StringComparison.OrdinalIgnoreCase))
                    {
                        OnDownloadProgressChanged(new KRDownloadProgressChangedEventArgs(Id)
                        {
                            ReceivedBytesSize = FileSize, TotalBytesToReceive = FileSize
                        });
                        OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id)
                        {
                            State = KRDownloadState.COMPLETE, ErrorCode = KRDownloadError.NO_ERROR, ErrorMessage = ""
                        });
                    }
                    else
                    {
                        // delete error file, and retry
                        try
                        {
                            // Deleting the target makes the retried Enqueue take the download
                            // branch. If the delete fails, the task ends as FAILED instead.
                            FileUtils.DeleteFile(FilePath);
                        }
                        catch (Exception deleteEx)
                        {
                            OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id)
                            {
                                State = KRDownloadState.FAILED, ErrorCode = KRDownloadError.DELETE_FILE_ERROR, CSharpErrorCode = deleteEx.HResult,
                                ErrorMessage = "check md5 fail and delete file fail, msg is " + deleteEx.Message
                            });
                            return;
                        }

                        // With MaxRetryCount 3, retries happen while the count is 0, 1 or 2, so
                        // there are at most three extra attempts before CHECK_MD5_FAILED.
                        if (_currentRetryCount < MaxRetryCount)
                        {
                            RetryEnqueue();
                        }
                        else
                        {
                            OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id)
                            {
                                State = KRDownloadState.FAILED, ErrorCode = KRDownloadError.CHECK_MD5_FAILED,
                                ErrorMessage = "check md5 fail and max retry count, expect md5 is " + Md5 + ", actual is " + actualMd5
                            });
                        }
                    }
                });
            }
            else
            {
                bool buildSuccess;
                
                try
                {
                    // Any stale target is removed before the chunks start. A failed delete is only
                    // logged, since MergeChunk deletes and recreates the file again later.
                    FileUtils.DeleteFile(FilePath);
                }
                catch (Exception e)
                {
                    KRDownloadLogger.W(TAG, $"Download File Fail, ErrorCode: " + e.HResult + ", ErrorMessage: " + e.Message);
                }
                
                // Raised before the chunk tasks are built, so Pause is accepted as soon as they
                // start and a build failure moves from DOWNLOADING to FAILED.
                OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id)
                {
                    State = KRDownloadState.DOWNLOADING, ErrorCode = KRDownloadError.NO_ERROR, ErrorMessage = ""
                });

                    
                try
                {
                    // An exception from creating the chunk directory or a chunk task ends the task
                    // here, carrying its HResult.
                    buildSuccess = BuildChunkDownloadTasks();
                }
                catch (Exception chunkBuildError)
                {
                    OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id)
                    {
                        State = KRDownloadState.FAILED, ErrorCode = KRDownloadError.BUILD_CHUNK_TASKS_FAIL, CSharpErrorCode = chunkBuildError.HResult,
                        ErrorMessage = "create chunk task fail"
                    });
                    return;
                }

                if (buildSuccess && _chunkDownloadTasks != null)
                {
                    foreach (var downloadTask in _chunkDownloadTasks)
                    {
                        // Each chunk reports to this task's private handlers, not to outside
                        // listeners; the parent turns those reports into its own events.
                        downloadTask.Enqueue(OnChunkDownloadProgressChanged, OnChunkDownloadStateChanged);
                    }
                }
                else
                {
                    OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id)
                    {
                        State = KRDownloadState.FAILED, ErrorCode = KRDownloadError.BUILD_CHUNK_TASKS_FAIL, ErrorMessage = "create chunk task fail"
                    });
                }
            }
        }
        #endregion

        private void RetryEnqueue()
        {
            // Going back to IDLE lets Enqueue's guard pass. The counter is raised before the call,
            // so a retry that fails the same way sees the higher count.
            _state = KRDownloadState.IDLE;
            _currentRetryCount++;
            KRDownloadLogger.W(TAG, $"retry Download, TaskId: {Id}, Retry Count: {_currentRetryCount}");
            Enqueue(DownloadProgressChanged, DownloadStateChanged);
        }
        public void Enqueue()
        {
            // Runs without outside handlers and clears any handlers set by an earlier Enqueue.
            Enqueue(null, null);
        }
        
        /// <summary>
        /// 发送进度回调
        /// </summary>
        private void OnDownloadProgressChanged(KRDownloadProgressChangedEventArgs progressInfo)
        {
            // Progress is dropped once cancel has been requested or while PAUSED, so a listener
            // sees no movement between PAUSED and the next DOWNLOADING.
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
                // With a captured context the event is posted and runs later on that context's
                // thread, where it may see a newer _state. Without one it runs inline on the
                // reporting thread, which can be a chunk callback or merge thread.
                if (_syncContext != null)
                {
                    _syncContext?.Post(o =>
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
        
        /// <summary>
        /// 发送下载状态变化回调，同时作为终态的唯一判断入口
        /// </summary>
        private void OnDownloadStateChanged(KRDownloadStateChangedEventArgs stateInfo)
        {
            // The state is stored before any listener is called, and even when none is attached,
            // so the checks in the chunk handlers and in Pause and Resume see it at once.
            _state = stateInfo.State;

            if (stateInfo.State == KRDownloadState.FAILED || stateInfo.State == KRDownloadState.CANCELED ||
                stateInfo.State == KRDownloadState.COMPLETE)
            {
                // A terminal state clears this Id's data in the downloader's speed monitor.
                KRDownloader.GetInstance().SpeedMonitor().ResetSpeedData(Id);
            }

            if (DownloadStateChanged != null)
            {
                if (_syncContext != null)
                {
                    _syncContext?.Post(o =>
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
        
        /// <summary>
        /// 发送md5进度回调
        /// </summary>
        /// <param name="md5CheckProgressInfo"></param>
        private void OnMd5CheckProgressChanged(KRDownloadMd5CheckProgressChangedEventArgs md5CheckProgressInfo)
        {
            // Dropped after cancel but, unlike download progress, not while paused.
            if (_cancellationTokenSource.IsCancellationRequested)
            {
                KRDownloadLogger.I(TAG, "Task Has Been Cancelled, Id: " + Id + ", Skip Md5 Check Progress Info Callback");
                return;
            }
            
            if (DownloadMd5CheckProgressChanged != null)
            {
                var currentTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                // Throttled by time. With a 500 ms interval and the last report at t=1000, a
                // report at t=1400 is dropped unless CompletedBytesSize equals FileSize; one at
                // t=1501 is sent and the clock restarts.
                if (currentTime - _lastNotifyMd5CheckProgressTime > KRDownloader.GetInstance().DownloadConfiguration().ProgressNotifyIntervalMillis || md5CheckProgressInfo.CompletedBytesSize == FileSize)
                {
                    _lastNotifyMd5CheckProgressTime = currentTime;
                    
                    if (_syncContext != null)
                    {
                        _syncContext?.Post(o =>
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
        }

        /// <summary>
        /// 通知进度
        /// </summary>
        private void RefreshAndNotifyDownloadProgressInfo()
        {
            // Sums the running totals and the this-time bytes over all chunks on every call, then
            // reports only when the interval has passed or the total equals FileSize. For example,
            // chunks at 100, 250 and 150 with FileSize 500 always report.
            var currentTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            var diffTime = currentTime - _lastNotifyProgressTime;

            long currentReceivedBytesSize = 0;
            foreach (var value in _chunkReceivedBytesSizeList)
            {
                currentReceivedBytesSize += value;
            }

            long downloadedBytesSizeThisTime = 0;
            foreach (var value in _chunkDownloadedBytesSizeList)
            {
                downloadedBytesSizeThisTime += value;
            }
            
            if (diffTime > KRDownloader.GetInstance().DownloadConfiguration().ProgressNotifyIntervalMillis || currentReceivedBytesSize == FileSize)
            {
                _lastNotifyProgressTime = currentTime;

                // The speed monitor only sees the summed this-time bytes when a report is actually
                // sent.
                var bytesPerSecondSpeed = KRDownloader.GetInstance().SpeedMonitor()
                    .CheckDownloadSpeed(Id, downloadedBytesSizeThisTime);

                OnDownloadProgressChanged(new KRDownloadProgressChangedEventArgs(Id)
                {
                    TotalBytesToReceive = FileSize, ReceivedBytesSize = currentReceivedBytesSize, 
                    DownloadedBytesSizeThisTime = downloadedBytesSizeThisTime, BytesPerSecondSpeed = bytesPerSecondSpeed
                });
            }
        }

        /// <summary>
        /// 通知状态
        /// </summary>
        private void RefreshAndNotifyDownloadStateInfo()
        {
            // Acts only after cancellation. It is the fallback that turns a fully stopped set of
            // chunks into one CANCELED event.
            if (_cancellationTokenSource.IsCancellationRequested)
            {
                var terminalCount = 0;
                for (var i = 0; i < _chunkDownloadStateList.Count; i++)
                {
                    var state = _chunkDownloadStateList[i];
                    // IDLE is counted together with the terminal states. With four chunks in
                    // CANCELED, COMPLETE, IDLE and DOWNLOADING only three count, so nothing
                    // happens until the last chunk reports.
                    if (state == KRDownloadState.CANCELED || state == KRDownloadState.COMPLETE ||
                        state == KRDownloadState.FAILED || state == KRDownloadState.IDLE)
                    {
                        terminalCount++;
                    }
                }

                // 兜底逻辑，防止走其它回调因为cancel或其它状态拦截不了，也确保所有chunk下载停止后，外面的Task状态更新及时返回
                if (terminalCount == _chunkDownloadStateList.Count &&
                    (_state != KRDownloadState.FAILED && _state != KRDownloadState.CANCELED))
                {
                    // The callback is cleared after it runs, so it fires at most once. With a
                    // context, both the call and the clearing happen inside the posted delegate.
                    if (_stopCallback != null)
                    {
                        if (_syncContext != null)
                        {
                            _syncContext?.Post(o =>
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
                    
                    OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id)
                    {
                        State = KRDownloadState.CANCELED, ErrorCode = KRDownloadError.NO_ERROR, ErrorMessage = ""
                    });
                }
            }
        }
        
        private void OnChunkDownloadProgressChanged(object sender, KRDownloadProgressChangedEventArgs progressInfo)
        {
            lock (_lockObject)
            {
                try
                {
                    // Chunk ids come from BuildChunkTaskId, so their suffix is the chunk's slot. A
                    // malformed id or an index out of range throws and is handled below as a task
                    // failure.
                    int index = int.Parse(ParseChunkTaskIndex(progressInfo.TaskId));
                    // Both values overwrite the chunk's slot: ReceivedBytesSize is the chunk's
                    // running total, and the this-time value is replaced rather than added.
                    _chunkReceivedBytesSizeList[index] = progressInfo.ReceivedBytesSize;
                    _chunkDownloadedBytesSizeList[index] = progressInfo.DownloadedBytesSizeThisTime;
                    RefreshAndNotifyDownloadProgressInfo();
                }
                catch (Exception e)
                {
                    KRDownloadLogger.E(TAG, "Chunk Download, notify progress fail: " + progressInfo.TaskId + ", errMsg: " + e.ToString());
                    // Any error here cancels every chunk through InnerStop and ends the task as
                    // FAILED with UNKNOWN.
                    InnerStop();
                    OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id)
                    {
                        State = KRDownloadState.FAILED, ErrorCode = KRDownloadError.UNKNOWN, CSharpErrorCode = e.HResult,
                        ErrorMessage = "notify progress fail, errMsg: " + e
                    });
                }
            }
        }
        
        private void OnChunkDownloadStateChanged(object sender, KRDownloadStateChangedEventArgs stateInfo)
        {
            lock (_lockObject)
            {
                int index = int.Parse(ParseChunkTaskIndex(stateInfo.TaskId));
                // Recorded before the cancel check, so the fallback counts this chunk's latest
                // state.
                _chunkDownloadStateList[index] = stateInfo.State;
                
                // After cancellation, chunk COMPLETE and FAILED reports are not acted on; only the
                // all-stopped check runs.
                if (_cancellationTokenSource.IsCancellationRequested)
                {
                    RefreshAndNotifyDownloadStateInfo();
                    return;
                }
                
                if (stateInfo.State == KRDownloadState.COMPLETE)
                {
                    try
                    {
                        //校验完成时进度不一定到100,完成则手动触发
                        _chunkReceivedBytesSizeList[index] = ChunkInfoList[index].Length;
                        RefreshAndNotifyDownloadProgressInfo();
                        
                        // For example, with 4 chunks the fourth COMPLETE starts the next step. The
                        // counter starts again at 0 on every Enqueue.
                        _completeDownloadChunkCount++;
                        if (_completeDownloadChunkCount == ChunkInfoList.Count)
                        {
                            // With merging skipped, COMPLETE is raised here and the chunk
                            // directory remains.
                            if (_skipMergeChunk)
                            {
                                OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id)
                                {
                                    State = KRDownloadState.COMPLETE, ErrorCode = KRDownloadError.NO_ERROR, ErrorMessage = ""
                                });
                            }
                            else
                            {
                                // MergeChunk only schedules the work and returns, so the lock is
                                // released before any file copying starts.
                                MergeChunk();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        KRDownloadLogger.E(TAG, "chunk complete handler fail, errMsg: " + e.ToString());
                        // An error while handling a completion cancels the other chunks and ends
                        // the task as FAILED with UNKNOWN.
                        InnerStop();
                        OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id)
                        {
                            State = KRDownloadState.FAILED, ErrorCode = KRDownloadError.UNKNOWN, CSharpErrorCode = e.HResult,
                            ErrorMessage = "chunk complete handler fail, errMsg: " + e.Message
                        });
                    }
                }
                else if (stateInfo.State == KRDownloadState.FAILED)
                {
                    KRDownloadLogger.E(TAG, $"TaskID: {stateInfo.TaskId} download fail, code: {stateInfo.ErrorCode}, Msg: {stateInfo.ErrorMessage}");
                    // Only the first chunk failure is reported. InnerStop cancels the shared
                    // source, so later chunk reports take the cancellation branch, and the
                    // fallback there leaves a FAILED state alone. The error code is always
                    // NETWORK, while the chunk's CSharpErrorCode and message are passed on.
                    if (_state != KRDownloadState.FAILED)
                    {
                        InnerStop();
                        OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id)
                        {
                            State = KRDownloadState.FAILED, ErrorCode = KRDownloadError.NETWORK, CSharpErrorCode =  stateInfo.CSharpErrorCode,
                            ErrorMessage = "chunk download fail, chunkId: " + stateInfo.TaskId + ", msg: " +
                                           stateInfo.ErrorMessage
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Runs after a merged MD5 mismatch so that only chunk files that still check out are left
        /// on disk for the retry's chunk tasks. A chunk with no expected MD5 cannot be checked, so
        /// its file is always deleted.
        /// </summary>
        private async Task CheckAndRemoveErrorChunk()
        {
            var currentCheckMd5Size = 0L;
            for (var i = 0; i < _chunkDownloadTasks?.Count; i++)
            {
                // Cancellation returns at once and leaves the later chunk files unchecked.
                if (_cancellationTokenSource.IsCancellationRequested)
                {
                    return;
                }

                // Waits between chunks while the shared source is paused.
                await _pauseTokenSource.Token.WaitWhilePausedAsync();

                var chunkInfo = ChunkInfoList[i];
                var chunkDownloadTask = _chunkDownloadTasks[i];
                var chunkFilePath = chunkDownloadTask.FilePath;
                var chunkMd5 = chunkDownloadTask.Md5;
                if (File.Exists(chunkFilePath))
                {
                    if (string.IsNullOrEmpty(chunkMd5))
                    {
                        FileUtils.DeleteFile(chunkFilePath);
                    }
                    else
                    {
                        var chunkFileInfo = new FileInfo(chunkFilePath);
                        // A size mismatch deletes the file without hashing it and skips this
                        // chunk's progress report. A chunk FileSize of 0 or less skips the size
                        // check and goes straight to the hash.
                        if (chunkDownloadTask.FileSize > 0 && chunkFileInfo.Length != chunkDownloadTask.FileSize)
                        {
                            FileUtils.DeleteFile(chunkFilePath);
                            continue;
                        }

                        var actualMd5 = MD5Util.SafeGetFileMd5(chunkFilePath);
                        // The comparison ignores case, and any difference deletes the chunk file.
                        if (!string.Equals(chunkMd5, actualMd5, StringComparison.OrdinalIgnoreCase)) 
                        {
                            FileUtils.DeleteFile(chunkFilePath);
                        }
                    }
                }
                // Progress advances by the chunk's planned length whether its file was kept,
                // deleted or never present.
                currentCheckMd5Size += chunkInfo.Length;
                OnMd5CheckProgressChanged(new KRDownloadMd5CheckProgressChangedEventArgs(Id)
                {
                    CompletedBytesSize = currentCheckMd5Size, TotalBytes = FileSize
                });
            }
        }

        private void MergeChunk()
        {
            // The work runs on the downloader's merge task factory, off the chunk callback thread
            // and outside _lockObject.
            KRDownloader.GetInstance().MergeChunkTaskFactory().StartNew(() =>
            {
                KRDownloadLogger.I(TAG, "start merge chunk");
                // The path is null only if BuildChunkDownloadTasks never reached its assignment.
                if (_chunkFileDirPath != null)
                {
                    FileStream targetFileStream = null;
                    try
                    {
                        // The target is deleted and recreated, so a partial file from an earlier
                        // merge is not mixed with the new data.
                        FileUtils.DeleteFile(FilePath);
                        targetFileStream = new FileStream(FilePath, FileMode.Create, FileAccess.Write);
                        // Kept in the field so TryDispose can close it when Stop is called.
                        _targetFileStream = targetFileStream;
                        Directory.GetFiles(_chunkFileDirPath, "chunk_*");
                        long alreadyCopyLength = 0;
                        // Chunks are appended strictly in index order, so ChunkInfoList must list
                        // its ranges in file order without gaps for the joined file to match the
                        // source.
                        for (int i = 0; i < _chunkDownloadTasks?.Count; i++)
                        {
                            string chunkFilePath = _chunkDownloadTasks[i].FilePath;
                            if (!File.Exists(chunkFilePath))
                            {
                                // A missing chunk throws into the catch below, which retries or
                                // reports MERGE_CHUNK_FAIL.
                                throw new FileNotFoundException();
                            }
                            // 这里当指针指向文件尾时，要做暂停或关闭处理，会导致以下异常：
                            // 1. Stream does not support reading. (强制关闭文件读写通道)
                            // 2. Cannot access a closed file. (快速cancel之后重新创建任务下载)
                            // 3. System.IO.IOException: 文件被另一个程序使用。 (删除文件时会报错)
                            using (FileStream chunkFileStream = new FileStream(chunkFilePath, FileMode.Open, FileAccess.Read))
                            {
                                _mergingChunkFileStream = chunkFileStream;
                                // Copies 1 MiB at a time. Pause and cancel are checked after each
                                // read, so a stop takes effect within one buffer.
                                byte[] tempBuffer = new byte[1024 * 1024];
                                int len = 0;
                                while ((len = chunkFileStream.Read(tempBuffer, 0, tempBuffer.Length)) > 0)
                                {
                                    // Blocks this merge thread synchronously while paused. The
                                    // resume in InnerStop releases it on Stop.
                                    _pauseTokenSource.WaitWhilePausedAsync().Wait();

                                    if (_cancellationTokenSource.IsCancellationRequested)
                                    {
                                        KRDownloadLogger.I(TAG,
                                            "when merging file, cancel is called, merge file is " + FilePath + ", taskId: " + Id);
                                        // 关闭文件通道，否则删不掉文件
                                        targetFileStream.Close();
                                        // On cancel, the partial target is deleted and CANCELED is
                                        // reported. If the delete fails, the task ends as FAILED
                                        // with DELETE_FILE_ERROR instead.
                                        try
                                        {
                                            FileUtils.DeleteFile(FilePath);
                                            OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id)
                                            {
                                                State = KRDownloadState.CANCELED, ErrorCode = KRDownloadError.NO_ERROR,
                                                ErrorMessage = ""
                                            });
                                        }
                                        catch (Exception deleteEx)
                                        {
                                            OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id)
                                            {
                                                State = KRDownloadState.FAILED, ErrorCode = KRDownloadError.DELETE_FILE_ERROR, CSharpErrorCode = deleteEx.HResult,
                                                ErrorMessage = "delete merge file fail, taskId: " + Id +
                                                               ", file path is " + FilePath
                                            });
                                        }
                                        return;
                                    }

                                    targetFileStream.Write(tempBuffer, 0, len);
                                    // 本地merge，计算md5
                                    alreadyCopyLength += len;
                                    // Copying counts as the first half of the combined progress:
                                    // with FileSize 200 MiB, 100 MiB copied reports 50 MiB, and
                                    // the MD5 pass below continues from the halfway mark.
                                    OnMd5CheckProgressChanged(new KRDownloadMd5CheckProgressChangedEventArgs(Id)
                                    {
                                        CompletedBytesSize = alreadyCopyLength / 2, TotalBytes = FileSize
                                    });
                                }
                            }
                        }
                        // Closed before hashing so the MD5 pass can open the finished file.
                        targetFileStream.Close();
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            // Closing and deleting the partial target are best effort; their own
                            // errors are only logged.
                            targetFileStream?.Close();
                        }
                        catch (Exception closeEx)
                        {
                            KRDownloadLogger.W(TAG, $"Merge File Fail, Close Merging File Fail, ErrorCode: {closeEx.HResult}, ErrorMessage: {closeEx.Message}");
                        }
                        try
                        {
                            KRDownloadLogger.W(TAG, "Merge File Fail, Try Delete Merging File");
                            FileUtils.DeleteFile(FilePath);
                        }
                        catch (Exception exception)
                        {
                            KRDownloadLogger.W(TAG, $"Merge File Fail, Try Delete Merging File Fail, ErrorCode: {exception.HResult}, ErrorMessage: {exception.Message}");
                        }
                        KRDownloadLogger.E(TAG, "merge chunk fail, errMsg: " + e.ToString());
                        // A cancel closes the merge streams, so the read or write throws; the task
                        // then ends as CANCELED, as it does when the loop sees the cancel.
                        if (_cancellationTokenSource.IsCancellationRequested)
                        {
                            OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id)
                            {
                                State = KRDownloadState.CANCELED, ErrorCode = KRDownloadError.NO_ERROR, ErrorMessage = ""
                            });
                            return;
                        }
                        // Errors that KRRetryHelper accepts as retryable go back through
                        // RetryEnqueue while retries remain, which rebuilds the chunk tasks. Other
                        // errors end as MERGE_CHUNK_FAIL.
                        if (_currentRetryCount < MaxRetryCount && KRRetryHelper.CanRetry(KRDownloadError.NO_ERROR, e.HResult))
                        {
                            if (targetFileStream != null)
                            {
                                targetFileStream.Close();
                            }
                            RetryEnqueue();
                        }
                        else
                        {
                            OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id)
                            {
                                State = KRDownloadState.FAILED, ErrorCode = KRDownloadError.MERGE_CHUNK_FAIL, CSharpErrorCode = e.HResult,
                                ErrorMessage = "merge chunk fail"
                            });
                        }
                        return;
                    }
                    
                    // Without an expected MD5, the merged file is accepted as it is.
                    if (!string.IsNullOrEmpty(Md5))
                    {
                        KRDownloadLogger.I(TAG, "get merge file md5 start");
                        var actualMd5 = "";
                        try
                        {
                            _innerMd5CheckFileStream = new FileStream(FilePath, FileMode.Open, FileAccess.Read);
                            // Second half of the progress: completed bytes are averaged with
                            // FileSize, so with FileSize 200 MiB, 100 MiB hashed reports (200 +
                            // 100) / 2 = 150 MiB and a full hash reaches 200.
                            actualMd5 = MD5Util.GetFileStreamMd5(_innerMd5CheckFileStream, _cancellationTokenSource,
                                _pauseTokenSource, ((completedSize, totalSize) =>
                                {
                                    OnMd5CheckProgressChanged(new KRDownloadMd5CheckProgressChangedEventArgs(Id)
                                    {
                                        CompletedBytesSize = (FileSize + completedSize) / 2, TotalBytes = totalSize
                                    });
                                }));
                        }
                        catch (Exception md5Ex)
                        {
                            // A non-retryable read error ends the task. A retryable one is only
                            // logged, and the code goes on to the cancel check and the comparison.
                            if (!KRRetryHelper.CanRetry(KRDownloadError.NO_ERROR, md5Ex.HResult))
                            {
                                OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id)
                                {
                                    State = KRDownloadState.FAILED, ErrorCode = KRDownloadError.CHECK_MD5_FAILED,
                                    CSharpErrorCode = md5Ex.HResult,
                                    ErrorMessage = "Get File Md5 Failed, ErrorMessage: " + md5Ex.Message
                                });
                                return;
                            }

                            KRDownloadLogger.W(TAG, $"Get File Md5 Failed, Path:{FilePath}, ErrorCode: {md5Ex.HResult}, ErrorMessage: {md5Ex.Message}");
                        }
                        finally
                        {
                            _innerMd5CheckFileStream?.Close();
                        }

                        // Stop closes the stream, which can make the hash throw. This check
                        // reports that case as CANCELED.
                        if (_cancellationTokenSource.IsCancellationRequested)
                        {
                            KRDownloadLogger.I(TAG, "get merge file md5 cancel");
                            OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id)
                            {
                                State = KRDownloadState.CANCELED, ErrorCode = KRDownloadError.NO_ERROR, ErrorMessage = ""
                            });
                            return;
                        }
                        KRDownloadLogger.I(TAG, "get merge file md5 end");

                        if (!string.Equals(actualMd5, Md5, StringComparison.OrdinalIgnoreCase))
                        {
                            // The mismatch is reported through the event tracker with the URL and
                            // both MD5 values before the task retries or fails.
                            KRDownloadEventTracker.Report(_eventTrackCallback, 50100, "dev_download_merge_exception",
                                new Dictionary<string, object>()
                                {
                                    ["file_url"] = this.Url,
                                    ["code"] = KRDownloadError.CHECK_MD5_FAILED,
                                    ["msg"] = "merge exception, actual md5: " + actualMd5 + ", expect md5: " + Md5
                                });
                            if (_currentRetryCount < MaxRetryCount)
                            {
                                KRDownloadLogger.E(TAG, $"merge chunk fail, expect md5 is " + Md5 + ", actual is " + actualMd5);
                                try
                                {
                                    // Blocks this merge thread until every chunk has been checked.
                                    // A throw from that check or from deleting the target ends the
                                    // task with DELETE_FILE_ERROR and no retry.
                                    CheckAndRemoveErrorChunk().GetAwaiter().GetResult();
                                    FileUtils.DeleteFile(FilePath);
                                }
                                catch (Exception deleteEx)
                                {
                                    OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id)
                                    {
                                        State = KRDownloadState.FAILED, ErrorCode = KRDownloadError.DELETE_FILE_ERROR, CSharpErrorCode = deleteEx.HResult,
                                        ErrorMessage = "check md5 fail and delete file fail, msg is " + deleteEx.Message
                                    });
                                    return;
                                }
                                RetryEnqueue();
                            }
                            else
                            {
                                // With no retries left, the bad target is removed on a best-effort
                                // basis and CHECK_MD5_FAILED is raised.
                                try
                                {
                                    FileUtils.DeleteFile(FilePath);
                                }
                                catch (Exception deleteEx)
                                {
                                    KRDownloadLogger.I(TAG, "delete file error, msg is " + deleteEx.Message);
                                }
                                OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id)
                                {
                                    State = KRDownloadState.FAILED, ErrorCode = KRDownloadError.CHECK_MD5_FAILED,
                                    ErrorMessage = "Merge Chunk, Check MD5 fail, expect md5 is " + Md5 +
                                                   ", actual is " + actualMd5
                                });
                            }
                            
                            return;
                        }
                    }
                    
                    try
                    {
                        // The chunk directory is removed before COMPLETE. If this fails, only a
                        // log is written, and the leftover directory makes a later Enqueue skip
                        // the same-file shortcut and rebuild the chunk tasks.
                        Directory.Delete(_chunkFileDirPath, true);
                    }
                    catch (Exception e)
                    {
                        KRDownloadLogger.E(TAG, $"TaskID: {Id} download fail,  delete chunk file dir fail, dir is ${_chunkFileDirPath} {e.Message}");
                    }
                    
                    OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id)
                    {
                        State = KRDownloadState.COMPLETE, ErrorCode = KRDownloadError.NO_ERROR, ErrorMessage = ""
                    });
                }
                else
                {
                    OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id)
                    {
                        State = KRDownloadState.FAILED, ErrorCode = KRDownloadError.UNKNOWN, ErrorMessage = "Chunk Dir is Null"
                    });
                }
            });
        }
        
        private string GenerateTaskId()
        {
            // Derived from FilePath alone, so the id stays the same for a given path across
            // instances.
            return MD5Util.GetMd5Hash(FilePath);
        }
    }
}
