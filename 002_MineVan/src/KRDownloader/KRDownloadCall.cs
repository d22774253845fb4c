/*
 * Downloads one KRDownloadTask over a single HTTP GET into the task's file, reporting through the
 * DownloadProgressChanged and DownloadStateChanged events. Execute makes sure the parent directory
 * exists and then runs DownloadFileAsync. That method may first probe the size, then keeps,
 * deletes or resumes an existing file, chooses a Range, and appends the body in reads sized by the
 * speed limiter. A DOWNLOADING event comes first, and most paths then end with one COMPLETE,
 * FAILED or CANCELED event. The live streams are registered under a lock so that TryDispose on
 * another thread can close them.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http.Headers;
using KRSharedUtils;

namespace KRDownloader 
{
    /// <summary>
    /// 下载调度类
    /// 其实是对HttpClient的一个包装
    /// </summary>
    public class KRDownloadCall
    {
        private readonly string TAG = nameof(KRDownloadCall);
        
        // 被包装的任务类
        private readonly KRDownloadTask _task;
        
        // 取消令牌
        private CancellationToken _cancellationToken;
        
        // HttpClient,用于下载
        private HttpClient _client;
        
        // 进度通知节流
        private long _lastNotifyDownloadProgressInfoTime = 0L;
        
        /// <summary>
        /// Both stream fields are set only by TryAttachStreams and closed only by CloseStreams,
        /// each while holding _closeLock. A close from another thread therefore sees either both
        /// streams or neither.
        /// </summary>
        private FileStream? _innerFileStream;
        private Stream? _innerNetworkStream;
        // 流是否已关闭
        private bool _streamsClosed = false;
        /// <summary>
        /// Guards _streamsClosed and both stream fields. _streamsClosed is set once and never
        /// cleared, so after CloseStreams or TryDispose this call can no longer attach streams. A
        /// later attach attempt returns false, and the download ends as cancelled.
        /// </summary>
        private readonly object _closeLock = new object();
        
        // 限制下载速度
        private readonly KRLimitSpeed _limitSpeed;
        /// <summary>
        /// When this is null, the singleton's configuration is looked up at each use. Changes to
        /// that configuration, such as the progress interval, then apply to a download that is
        /// already running.
        /// </summary>
        private readonly KRDownloadConfiguration _configuration;

        // 下载进度更新事件
        public event EventHandler<KRDownloadProgressChangedEventArgs>? DownloadProgressChanged;

        // 下载状态更新事件
        public event EventHandler<KRDownloadStateChangedEventArgs>? DownloadStateChanged;
        /// <summary>
        /// Leaves the limiter and configuration null, so both are taken from the KRDownloader
        /// singleton when needed.
        /// </summary>
        public KRDownloadCall(KRDownloadTask task, HttpClient client): this(task, client, null, null)
        {
        }

        public KRDownloadCall(KRDownloadTask task, HttpClient client, KRLimitSpeed? limitSpeed, KRDownloadConfiguration? configuration)
        {
            _task = task;
            // The token is copied once here. Cancelling the task's source later is still seen,
            // because the copied token refers to that same source.
            _cancellationToken = task.GetCancelToken();
            _client = client;
            _limitSpeed = limitSpeed;
            _configuration = configuration;
        }

        /// <summary>
        /// 检查任务是否可以进行
        /// </summary>
        private bool CheckTaskCancelled()
        {
            // Besides answering, this raises the CANCELED event. A caller that gets true only has
            // to return and must not send a state event of its own.
            if (_cancellationToken.IsCancellationRequested)
            {
                // 通知任务取消事件
                NotifyCancalEvent();
                
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// 获取调度的任务信息
        /// </summary>
        public KRDownloadTask GetTask()
        {
            return _task;
        }

        /// <summary>
        /// 通知任务取消
        /// </summary>
        public void NotifyCancalEvent()
        {
            // 取消应该 不算错误  
            OnDownloadStateChanged(new(_task.Id)
            {
                State = KRDownloadState.CANCELED,
                ErrorCode = KRDownloadError.NO_ERROR,
                ErrorMessage = KRDownloadError.NO_ERROR.ToDescription()
            });
        }
        
        /// <summary>
        /// 返回本次下载真正使用的Range，同时返回本次Range中，已经下载了的文件大小
        /// </summary>
        /// <param name="rangeBegin"></param>
        /// <param name="rangeEnd"></param>
        /// <param name="filePath"></param>
        /// <param name="expectFileSize">期望的文件大小</param>
        /// <param name="canUseSize"></param>
        /// <returns></returns>
        private RangeHeaderValue? TryGetRangeInfo(long rangeBegin, long rangeEnd,  string filePath, long expectFileSize, out long canUseSize)
        {
            // existLength stays 0 when the file is absent. In both modes the file's current length
            // is taken as the bytes already on disk, and canUseSize reports it so progress starts
            // from there. In whole-file mode a 300-byte file with an expected size of 1000 gives
            // the range 300..999 and a canUseSize of 300.
            long existLength = 0L;
            canUseSize = 0L;
            var fi = new FileInfo(filePath);
            if (fi.Exists)
            {
                existLength = fi.Length;
            }

            
            // An explicit range needs rangeBegin of 0 or more and rangeEnd above 0. Anything else
            // falls through to a whole-file request starting from the current length.
            if (rangeBegin >= 0 && rangeEnd > 0)
            {
                var rangeLength = rangeEnd - rangeBegin + 1;
                // 文件存在，且文件大小小于范围，使用Header的Range，继续下载
                if (existLength > 0)
                {
                    // A file as long as the range leaves nothing to resume, and a longer one cannot
                    // be resumed, so it is deleted and the full range is requested. A delete
                    // failure propagates to the caller.
                    if (existLength >= rangeLength)
                    {
                        // 存在的文件大小不小于Range，删除后使用原始Range下载
                        File.Delete(filePath);
                        return new(rangeBegin, rangeEnd);
                    }
                                    
                    
                    // 可用文件范围，是 已经下载的范围
                    canUseSize = existLength;
                    // The file holds only this range's bytes, so its length is an offset from
                    // rangeBegin. For range 100..199 with 40 bytes on disk, the request is
                    // 140..199 and canUseSize is 40. With 100 or more bytes on disk, the file is
                    // deleted above, 100..199 is requested, and canUseSize stays 0.
                    return new(rangeBegin + existLength, rangeEnd);
                }

                // 文件不存在，使用给定的Range下载
                return new(rangeBegin, rangeEnd);
            }
            
            // 可用文件范围，是 已经下载的范围
            canUseSize = existLength;
            // The range end is inclusive, so the last byte is expectFileSize - 1.
            return new(existLength, expectFileSize - 1);
        }
        
        /// <summary>
        /// 下载文件的方法
        /// </summary>
        /// <param name="task"></param>
        /// <exception cref="Exception"></exception>
        private async Task DownloadFileAsync(KRDownloadTask task)
        {
            // 下载之前，先等待任务结束暂停状态
            await task.WaitWhilePausedAsync();
            
            // 先快路径读取下载信息
            string taskId = task.Id;
            // Task values are read once into locals. fileSize may later be replaced by the size
            // the probe reports, and that size is not written back to the task.
            string filePath = task.FilePath;
            string url = task.Url;
            long fileSize = task.FileSize;

            // 发通知
            OnDownloadStateChanged(new(taskId)
            {
                State = KRDownloadState.DOWNLOADING,
                // 没错误默认
                ErrorCode = KRDownloadError.NO_ERROR,
                ErrorMessage = KRDownloadError.NO_ERROR.ToDescription(),
            });
            
            if (CheckTaskCancelled())
            {
                return;
            }

            // Declared outside the try so that the finally can dispose whichever response is still
            // held when a return or an exception leaves the method.
            HttpResponseMessage response = null;
            try
            {
                // 如果需要 查询下，找服务端拉 FileSize 长度
                // -1L 即为 尚未得到FileSize
                if (fileSize < 0 && task.CheckFileSize)
                {
                    try
                    {
                        // The probe is a full GET, but ResponseHeadersRead makes it complete once
                        // the headers arrive, and the body is never read: only Content-Length is
                        // used. Blocking on Result wraps any failure in an AggregateException,
                        // which is why that type is caught first.
                        response = _client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, _cancellationToken).Result;
                    }
                    // 异步合一 自动封装
                    catch (AggregateException aggregateException)
                    {
                        // 获取异常封装
                        // 检查是否可忽略的任务取消异常
                        foreach (var ex in aggregateException.InnerExceptions)
                        {
                            // A cancellation exception counts as a cancel only while the task
                            // itself is cancelled. HttpClient's own timeout also throws
                            // TaskCanceledException, but with the task not cancelled it falls
                            // through and is reported as a NETWORK failure.
                            if (ex is TaskCanceledException or OperationCanceledException && task.IsCancelled())
                            {
                                KRDownloadLogger.I(TAG, $"Task has be cancelled, trigger a cancelException, Message: {aggregateException.Message}");
                                
                                // 先把回调通知
                                OnDownloadStateChanged(new(taskId)
                                {
                                    State = KRDownloadState.CANCELED,
                                    // 直接用 CANCELED 更清晰
                                    ErrorCode = KRDownloadError.NO_ERROR,
                                    CSharpErrorCode = 0,
                                    // 取消不应该当作错误
                                    ErrorMessage = KRDownloadError.NO_ERROR.ToDescription(),
                                });
                                
                                return;
                            }
                        }
                        
                        // 通知获取client失败，返回
                        OnDownloadStateChanged(new(taskId)
                        {
                            State = KRDownloadState.FAILED,
                            // 精确化网络错误码
                            ErrorCode = KRDownloadError.NETWORK,
                            CSharpErrorCode = aggregateException.HResult,
                            ErrorMessage = aggregateException.Message,
                        });
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Failures raised without an AggregateException wrapper land here and are
                        // reported the same way, as NETWORK.
                        KRDownloadLogger.E(TAG, $"Network Error, ErrorCode: {ex.HResult}, ErrorMessage: {ex.Message}");
                        // 通知获取client失败，返回
                        OnDownloadStateChanged(new(taskId)
                        {
                            State = KRDownloadState.FAILED,
                            // 精确化网络错误码
                            ErrorCode = KRDownloadError.NETWORK,
                            CSharpErrorCode = ex.HResult,
                            ErrorMessage = ex.Message,
                        });
                        return;
                    }

                    // Only a 200 yields a size. Any other status, or a 200 without Content-Length,
                    // leaves fileSize at -1, and the check below then fails the task.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        // 保存数据到fileSize
                        fileSize = response.Content.Headers.ContentLength ?? -1;
                    }
                    
                    // Disposing drops the unread body before the real request is made. Setting the
                    // variable to null keeps the finally from disposing it a second time.
                    response.Dispose();
                    response = null;
                }

                // When CheckFileSize is false, an unknown size of -1 is accepted and the download
                // goes ahead without a known total.
                if (fileSize < 0 && task.CheckFileSize)
                {
                    // Client请求成功了，但没有获取 ContentLength
                    // 网络错误，获取资源 ContentLength 错误
                    OnDownloadStateChanged(new(taskId)
                    {
                        State = KRDownloadState.FAILED,
                        ErrorCode = KRDownloadError.GET_CONTENT_LENGTH_ERROR,
                        ErrorMessage = "download fail, get content length error",
                    });
                    return;
                }

                FileInfo tempFileInfo = new FileInfo(filePath);
                //文件已经存在，且大小一致,已经是下载完成的状态，直接返回
                if (tempFileInfo is { Exists: true, Length: var length } && length == fileSize)
                {
                    // 模拟进度
                    OnDownloadProgressChanged(new(taskId)
                    {
                        ReceivedBytesSize = fileSize, TotalBytesToReceive = fileSize
                    });
                    OnDownloadStateChanged(new(taskId)
                    {
                        State = KRDownloadState.COMPLETE,
                        ErrorCode = KRDownloadError.NO_ERROR,
                        ErrorMessage = KRDownloadError.NO_ERROR.ToDescription(),
                    });
                    return;
                }
                else if (fileSize > 0 && tempFileInfo is { Exists: true, Length: var existingLength} && existingLength > fileSize)
                {
                    // 文件大小不对，删除文件
                    KRDownloadLogger.W(TAG, $"file size invalid, delete invalid file");
                    try
                    {
                        FileUtils.DeleteFile(filePath);
                    }
                    catch (Exception ex)
                    {
                        KRDownloadLogger.W(TAG, $"file size invalid, but try delete file fail, Msg: {ex.Message}");
                    }
                }

                // 使用哪个范围去下载这次的资源
                RangeHeaderValue? rangeToUse = null;
                long canUseSize = 0;
                
                // 使用Range进行下载
                if (task.UseDownloadRange())
                {
                    // 尝试获取文件Range
                    try
                    {
                        // Any exception from TryGetRangeInfo, including its delete of a file that
                        // already fills the range, is reported as DELETE_FILE_ERROR.
                        rangeToUse = TryGetRangeInfo(task.RangeBegin, task.RangeEnd, filePath, fileSize, out canUseSize);
                    }
                    // 可能没有删除成功，捕获异常，通知错误
                    catch (Exception ex)
                    {
                        OnDownloadStateChanged(new(taskId)
                        {
                            State = KRDownloadState.FAILED,
                            ErrorCode = KRDownloadError.DELETE_FILE_ERROR,
                            CSharpErrorCode = ex.HResult,
                            ErrorMessage = $"download not use range, delete exist file error, msg is ${ex.Message}",
                        });
                        return;
                    }

                    try
                    {
                        var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, url)
                        {
                            Headers =
                            {
                                Range = rangeToUse
                            },
                        };
                        // The ranged request follows the same cancel-versus-failure rules as the
                        // probe.
                        response = _client.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseHeadersRead, _cancellationToken).Result;
                    }
                    // 异步合一 自动封装
                    catch (AggregateException aggregateException)
                    {
                        // 检查是否可忽略的任务取消异常
                        foreach (var ex in aggregateException.InnerExceptions)
                        {
                            if (ex is TaskCanceledException or OperationCanceledException && task.IsCancelled())
                            {
                                KRDownloadLogger.I(TAG, $"Task has been cancelled, trigger a cancelException, Message: {aggregateException.Message}");
                                
                                OnDownloadStateChanged(new(taskId)
                                {
                                    State = KRDownloadState.CANCELED,
                                    ErrorCode = KRDownloadError.NO_ERROR,
                                    CSharpErrorCode = 0,
                                    ErrorMessage = KRDownloadError.NO_ERROR.ToDescription(),
                                });
                                
                                return;
                            }
                            
                        }

                        // 通知获取client失败，返回
                        OnDownloadStateChanged(new(taskId)
                        {
                            State = KRDownloadState.FAILED,
                            // 精确化网络错误码
                            ErrorCode = KRDownloadError.NETWORK,
                            CSharpErrorCode = aggregateException.HResult,
                            ErrorMessage = aggregateException.Message,
                        });
                        return;
                    }
                    catch (Exception ex)
                    {
                        KRDownloadLogger.I(TAG, $"request Fail, Message: {ex.Message}, Exception: ");
                        // 通知获取client失败，返回
                        OnDownloadStateChanged(new(taskId)
                        {
                            State = KRDownloadState.FAILED,
                            // 精确化网络错误码
                            ErrorCode = KRDownloadError.NETWORK,
                            CSharpErrorCode = ex.HResult,
                            ErrorMessage = ex.Message,
                        });
                        return;
                    }
                }
                // 不使用Range
                else
                {
                    // Without a range there is no resume. Any existing file is removed so that the
                    // full body is written from byte 0, and canUseSize stays 0.
                    if (File.Exists(filePath))
                    {
                        try
                        {
                            File.Delete(filePath);
                        }
                        // 可能没有删除成功，捕获异常，通知错误
                        catch (Exception ex)
                        {
                            OnDownloadStateChanged(new(taskId)
                            {
                                State = KRDownloadState.FAILED,
                                ErrorCode = KRDownloadError.DELETE_FILE_ERROR,
                                CSharpErrorCode = ex.HResult,
                                ErrorMessage = $"download not use range, delete exist file error, msg is ${ex.Message}",
                            });
                            return;
                        }
                    }

                    try
                    {
                        response = _client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, _cancellationToken).Result;
                    }
                    // 异步合一 自动封装
                    catch (AggregateException aggregateException)
                    {
                        // 检查是否可忽略的任务取消异常
                        foreach (var ex in aggregateException.InnerExceptions)
                        {
                            if (ex is TaskCanceledException or OperationCanceledException && task.IsCancelled())
                            {
                                KRDownloadLogger.I(TAG, $"Task has been cancelled, trigger a cancelException, Message: {aggregateException.Message}");
                                
                                OnDownloadStateChanged(new(taskId)
                                {
                                    State = KRDownloadState.CANCELED,
                                    ErrorCode = KRDownloadError.NO_ERROR,
                                    CSharpErrorCode = 0,
                                    ErrorMessage = KRDownloadError.NO_ERROR.ToDescription(),
                                });
                                
                                return;
                            }
                        }

                        // 通知获取client失败，返回
                        OnDownloadStateChanged(new(taskId)
                        {
                            State = KRDownloadState.FAILED,
                            // 精确化网络错误码
                            ErrorCode = KRDownloadError.NETWORK,
                            CSharpErrorCode = aggregateException.HResult,
                            ErrorMessage = aggregateException.Message,
                        });
                        return;
                    }
                    catch (Exception ex)
                    {
                        KRDownloadLogger.I(TAG, $"request Fail, Message: {ex.Message}, Exception: ");
                        // 通知获取client失败，返回
                        OnDownloadStateChanged(new(taskId)
                        {
                            State = KRDownloadState.FAILED,
                            // 精确化网络错误码
                            ErrorCode = KRDownloadError.NETWORK,
                            CSharpErrorCode = ex.HResult,
                            ErrorMessage = ex.Message,
                        });
                        return;
                    }
                }

                
                // Cancellation is checked again once the headers are in, before any file stream is
                // opened.
                if (CheckTaskCancelled())
                {
                    return;
                }

                // 请求失败
                if (response == null)
                {
                    OnDownloadStateChanged(new(taskId)
                    {
                        State = KRDownloadState.FAILED,
                        ErrorCode = KRDownloadError.UNKNOWN,
                        ErrorMessage = $"network error, response is null",
                    });
                    return;
                }
                
                // 支持使用Range进行文件下载，会使用206响应，其他响应均是异常
                if (response.StatusCode is (HttpStatusCode.OK or HttpStatusCode.PartialContent))
                {
                    
                    // 200，但是使用Range下载，表示此服务器不支持Range
                    // 其他告诉用户，网站不支持 Rang 下载方式
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        // A 200 to a range request with a known size is rejected, because
                        // appending a whole body to a partial file would corrupt it. In every
                        // other case, any existing file is deleted so the full body is written
                        // from the start.
                        if (task.UseDownloadRange() && fileSize > 0)
                        {
                            OnDownloadStateChanged(new(taskId)
                            {
                                State = KRDownloadState.FAILED,
                                ErrorCode = KRDownloadError.NOT_SUPPORT_DOWNLOAD_RANGE,
                                ErrorMessage = "use download range, but response not support",
                            });
                            return;
                        }
                        else
                        {
                            if (File.Exists(filePath))
                            {
                                try
                                {
                                    File.Delete(filePath);
                                }
                                // 可能没有删除成功，捕获异常，通知错误
                                catch (Exception ex)
                                {
                                    OnDownloadStateChanged(new(taskId)
                                    {
                                        State = KRDownloadState.FAILED,
                                        ErrorCode = KRDownloadError.DELETE_FILE_ERROR,
                                        CSharpErrorCode = ex.HResult,
                                        ErrorMessage = "response 200, delete stale file error, msg is " + ex.Message,
                                    });
                                    return;
                                }
                            }
                        }

                    }
                    
                    if (CheckTaskCancelled())
                    {
                        return;
                    }
                    
                    // 实现限速逻辑：每次
                    var limitSpeed = _limitSpeed ?? KRDownloader.GetInstance().LimitSpeed();
                
                    // 检查限速：
                    // 只控制专有的
                    if (task.EnableLimitSpeed)
                    {
                        // 先检查下，发现限速，先睡下
                        var checkSleep = limitSpeed.CheckSleep();
                        // Thread.Sleep blocks the current thread rather than yielding, for the
                        // milliseconds that CheckSleep returned.
                        if (checkSleep > 0)
                        {
                            Thread.Sleep(checkSleep);
                        }
                    }
                    

                    // The body stream is obtained by blocking, like the requests above.
                    var stream = response.Content.ReadAsStreamAsync().Result;
                    FileStream? fileStream = null;

                    // 运行时可调
                    var runtimeConfiguration = _configuration ?? KRDownloader.GetInstance().DownloadConfiguration();
                    // The buffer size is read from the configuration as it is at this moment. It
                    // fixes both the file stream's buffer and the read buffer for the rest of this
                    // download.
                    var bufferSize = runtimeConfiguration.DownloadReadBufferSize;
                    try
                    {
                        // A false result means CloseStreams already ran or the token is set. The
                        // response stream was never registered, so it is closed here, and the run
                        // ends as cancelled.
                        if (!TryAttachStreams(stream, filePath, bufferSize, out fileStream))
                        {
                            // 立即关闭网络流
                            stream.Close();
                            // 已关闭或已取消，发送取消通知并退出
                            NotifyCancalEvent();
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        stream.Close();
                        fileStream?.Close();
                        OnDownloadStateChanged(new(taskId)
                        {
                            State = KRDownloadState.FAILED,
                            ErrorCode = KRDownloadError.CREATE_FILE_STREAM_FAILED,
                            CSharpErrorCode = ex.HResult,
                            ErrorMessage = "create file stream fial, msg is " + ex.Message,
                        });
                        return;
                    }

                    
                    // 分段读取数据
                    var buffer = new Byte[bufferSize];
                    int bytesRead = 0;
                    // 总共下载的字节数量 = 这次下载的字节数量 + 已经存在的
                    long totalBytesRead = 0;
                    // For a range download this is still the whole file's size, while
                    // ReceivedBytesSize below counts only this range's bytes, including those
                    // already on disk.
                    long totalBytes = fileSize; // Estimate total bytes (could be -1 if unknown)
                    while (true)
                    {
                        // Pausing is honoured before each read. A read already in progress is not
                        // interrupted.
                        await task.WaitWhilePausedAsync();
                        
                        // Stream is closed, so this will throw error, this is expected
                        try
                        {
                            // 读到的字节数，是我最终写到文件里的字节数
                            bytesRead = stream.Read(buffer, 0, Math.Min(limitSpeed.GetReadBufferSize(), buffer.Length));
                        }
                        catch (Exception ex)
                        {
                            KRDownloadLogger.E(TAG, $"Read NetWork Stream Error, Msg is {ex.Message}");
                            
                            // Streams are closed before the token check, so both outcomes leave
                            // nothing open.
                            CloseStreams(); 
                            // A Stop closes the streams, so the read fails: that is a cancel.
                            if (CheckTaskCancelled())
                            {
                                return;
                            }
                            OnDownloadStateChanged(new(taskId)
                            {
                                State = KRDownloadState.FAILED,
                                ErrorCode = KRDownloadError.NETWORK,
                                CSharpErrorCode = ex.HResult,
                                ErrorMessage = $"Read NetWork Stream Error, Msg is {ex.Message}",
                            });  
                            return;
                        }

                        // 遇到流结束符，跳出循环，发送完成通知
                        if (bytesRead <= 0)
                        {
                            break;
                        }
                        
                        // 检查任务是否被取消可以最后判断
                        if (_cancellationToken.IsCancellationRequested)
                        {
                            CloseStreams();
                            // 通知外层，任务取消
                            OnDownloadStateChanged(new(taskId)
                            {
                                State = KRDownloadState.CANCELED,
                                ErrorCode = KRDownloadError.NO_ERROR,
                                ErrorMessage = KRDownloadError.NO_ERROR.ToDescription(),
                            });  
                            return;
                        }

                        // 将读到的数据写入到目标文件中
                        // 将目标文件写入并且发出进度通知策略
                        try
                        {
                            // The file stream was opened in Append mode, so bytes land after what
                            // is already on disk. This matches the offset the Range request
                            // resumed from.
                            fileStream.Write(buffer, 0, bytesRead); // Write to file
                        }
                        catch (Exception ex)
                        {
                            CloseStreams();
                            OnDownloadStateChanged(new(taskId)
                            {
                                State = KRDownloadState.FAILED,
                                ErrorCode = KRDownloadError.WRITE_FILE_FAIL,
                                CSharpErrorCode = ex.HResult,
                                ErrorMessage = "write file fail, msg is " + ex.Message ,
                            }); 
                            return;
                        }
                        
                        
                        // 更新下载总数据量
                        totalBytesRead += bytesRead;

                        // Example: with 40 bytes reused and 4096 read so far, ReceivedBytesSize is
                        // 4136 and DownloadedBytesSizeThisTime is 4096. These events pass through
                        // the throttle in OnDownloadProgressChanged, so many of them are dropped.
                        OnDownloadProgressChanged(new(taskId)
                        {
                            TotalBytesToReceive = totalBytes,
                            ReceivedBytesSize = totalBytesRead + canUseSize,
                            DownloadedBytesSizeThisTime = totalBytesRead
                        });
                        
                        // 限速
                        if (task.EnableLimitSpeed)
                        {
                            // The limiter is told how many bytes were just written, and it may
                            // then ask for a pause before the next read.
                            limitSpeed.ReceiveBytes(bytesRead);
                            var sleep = limitSpeed.CheckSleep();
                            if (sleep > 0)
                            {
                                Thread.Sleep(sleep);
                            }
                        }

                    }
                    // Closing the file stream also flushes its buffer, so the file holds every
                    // byte before COMPLETE is raised.
                    CloseStreams();

                    // 告知 下载完成，或 已经完成，发起回调即可
                    OnDownloadStateChanged(new(taskId)
                    {
                        State = KRDownloadState.COMPLETE,
                        ErrorCode = KRDownloadError.NO_ERROR,
                        ErrorMessage = KRDownloadError.NO_ERROR.ToDescription(),
                    });
                    return;
                }
                else
                {
                    // Any other status, such as 404 or 416, is reported as a NETWORK failure with
                    // the status in the message.
                    OnDownloadStateChanged(new(taskId)
                    {
                        State = KRDownloadState.FAILED,
                        ErrorCode = KRDownloadError.NETWORK,
                        ErrorMessage = $"network error, code is {response.StatusCode}",
                    });
                    return;
                }

            }
            finally
            {
                // Runs after every return above and disposes the response the download used. The
                // probe response was already disposed and set to null.
                response?.Dispose();
            }
        }

        /// <summary>
        /// 释放资源。
        /// </summary>
        public void TryDispose()
        {
            // Can be called from another thread while the read loop runs. Closing the streams
            // makes the pending read throw, which is reported as a cancel when the token is set
            // and as a NETWORK failure otherwise. If called before the streams exist, it stops
            // them from ever being attached.
            CloseStreams();
        }

        private bool TryAttachStreams(
            Stream networkStream,
            string filePath,
            int bufferSize,
            [NotNullWhen(true)] out FileStream? fileStream)
        {
            // The flag check and the stream registration happen under the same lock as
            // CloseStreams. A concurrent close either happens first and is seen here, or happens
            // afterwards and closes these streams.
            lock (_closeLock)
            {
                // 内部已关闭或外部已取消：通知调用方放弃
                if (_streamsClosed || _cancellationToken.IsCancellationRequested)
                {
                    fileStream = null;
                    return false;
                }

                // FileMode.Append creates the file when it is missing and positions writes at its
                // end. FileShare.None makes other attempts to open the file fail while this stream
                // is open.
                fileStream = new FileStream(
                    filePath,
                    FileMode.Append,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize,
                    useAsync: false);
                _innerNetworkStream = networkStream;
                _innerFileStream = fileStream;
                return true;
            }
        }
        
        // 关闭文件流和网络流
        private void CloseStreams()
        {
            // Only the first call does any work, and later calls return at once. Close failures
            // are logged, not thrown, so a failing file close still lets the network stream be
            // closed.
            lock (_closeLock)
            {
                if (_streamsClosed)
                {
                    return;
                }

                _streamsClosed = true;

                if (_innerFileStream != null)
                {
                    try
                    {
                        _innerFileStream.Close();
                    }
                    catch (Exception ex)
                    {
                        KRDownloadLogger.W(TAG, "Try Close File Stream Fail, ErrorCode: "
                                                + ex.HResult + ", ErrorMessage: " + ex.Message);
                    }
                }

                if (_innerNetworkStream != null)
                {
                    try
                    {
                        _innerNetworkStream.Close();
                    }
                    catch (Exception ex)
                    {
                        KRDownloadLogger.W(TAG, "Try Close Network Stream Fail, ErrorCode: "
                                                + ex.HResult + ", ErrorMessage: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// 开始下载
        /// </summary>
        public async Task Execute()
        {
            // 先检查下，没有被取消
            if (CheckTaskCancelled())
            {
                return;
            }
            
            // 确保下载目标目录存在
            try
            {
                // A null parent directory is turned into an exception so that it is reported as
                // MAKE_DIR_FAILED, the same as a failure inside EnsureDir.
                var parentDir = PathUtils.GetParentDir(_task.FilePath) ?? throw new Exception("get parent dir fail, dir is empty");
                FileUtils.EnsureDir(parentDir);
            }
            catch (Exception ex)
            {
                OnDownloadStateChanged(new(_task.Id)
                {
                    State = KRDownloadState.FAILED,
                    ErrorCode = KRDownloadError.MAKE_DIR_FAILED,
                    CSharpErrorCode = ex.HResult,
                    ErrorMessage = $"create target dir fail, file is {_task.FilePath}, err msg is {ex.Message}",
                });
                return;
            }

            // Execute finishes only when the whole download has finished, which is what the
            // dispatcher's continuation waits for.
            await DownloadFileAsync(_task);
        }

                                        
        /// <summary>
        /// Uses the two-argument constructor, so a call made here takes its limiter and
        /// configuration from the singleton.
        /// </summary>
        public static KRDownloadCall Create(KRDownloadTask task, HttpClient client)
        {
            return new KRDownloadCall(task, client);
        }

        /// <summary>
        /// 获取任务取消的令牌
        /// </summary>
        public CancellationToken GetCancelToken()
        {
            // The dispatcher reads this token to drop cancelled calls from its ready list and to
            // cancel a Task.Run that has not yet started.
            return _cancellationToken;
        }

        /// <summary>
        /// 发送进度通知
        /// </summary>
        private void OnDownloadProgressChanged(KRDownloadProgressChangedEventArgs progressInfo)
        {
            // Example: with an interval of 100 and the last event at 1000 ms, an event at 1050 is
            // dropped unless ReceivedBytesSize equals TotalBytesToReceive, while one at 1101 is
            // raised. The last-notify time starts at 0, so the first event passes for any ordinary
            // interval.
            var now = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            // 纯运行时
            var interval = (_configuration ?? KRDownloader.GetInstance().DownloadConfiguration()).ProgressNotifyIntervalMillis;
            if (now - _lastNotifyDownloadProgressInfoTime > interval ||
                progressInfo.ReceivedBytesSize == progressInfo.TotalBytesToReceive)
            {
                DownloadProgressChanged?.Invoke(this, progressInfo);
                _lastNotifyDownloadProgressInfoTime = now;
            }
        }

        /// <summary>
        /// 发送状态改变的通知
        /// </summary>
        private void OnDownloadStateChanged(KRDownloadStateChangedEventArgs stateInfo)
        {
            // Handlers run synchronously on the downloading thread. A slow handler stalls the
            // download, and an exception from a handler propagates into the download code.
            DownloadStateChanged?.Invoke(this, stateInfo);
        }
    }
}
