/*
 * Downloads a file over HTTP into a local path and resumes from whatever bytes that path already
 * holds, reporting progress through an optional callback. StartAsync checks the existing file,
 * sends a GET with a Range header when resuming, and appends the response body to the file chunk
 * by chunk. The static SendAsync, ReadAsync and WriteAsync helpers add the caller's cancellation
 * token only when one is supplied. All requests share one static HttpClient. Exceptions are caught
 * and turned into KRResult values with an error category, the exception HResult or HTTP status,
 * and a message.
 */
using KRLogModule;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System;
using static MineVanUpdater.KRCommon.KRFileDownloader;

namespace MineVanUpdater.KRCommon
{
    class KRFileDownloader
    {
        /// <summary>
        /// Receives the total and the current byte counts. The first call from StartAsync passes
        /// the caller's fileSize as the total; later calls pass the total derived from the
        /// response.
        /// </summary>
        public delegate void ProgressChangedCallback(long total, long current);

        /// <summary>
        /// Sizes both the read buffer and the file stream buffer, so each loop pass moves at most
        /// 8192 bytes.
        /// </summary>
        private const int BUFF_SIZE = 8192;

        /// <summary>
        /// Compared with IOException.HResult in StartAsync to pick DISK_SPACE_INSUFFICIENT over
        /// NETWORK_ERROR.
        /// </summary>
        private const int E_DISK_FULL = unchecked((int)0x80070070);

        /// <summary>
        /// Invoked synchronously on the thread running the download loop; when it is null, progress
        /// is not reported.
        /// </summary>
        public ProgressChangedCallback? ProgressChanged { set; get; } = null;

        private readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRFileDownloader>();

        public KRFileDownloader(ProgressChangedCallback? progressChanged = null)
        {
            ProgressChanged = progressChanged;
        }

        /// <summary>
        /// Failures come back in the KRResult's Error, Result and Message rather than being thrown.
        /// pauseEvent is checked after each chunk is read, and cancellationTokenSource is only
        /// read, never cancelled here.
        /// </summary>
        public async Task<KRResult> StartAsync(string url, string dstPath, long fileSize, CancellationTokenSource? cancellationTokenSource = null, ManualResetEvent? pauseEvent = null)
        {
            OnProgressChanged(fileSize, 0);
            long downloadedBytes = 0;
            try
            {
                // An existing file is treated as a partial download. With fileSize 1000, a
                // 1000-byte file returns at once, a 400-byte file resumes at offset 400, and a
                // 1200-byte file is deleted and the download restarts from 0.
                if (File.Exists(dstPath))
                {
                    downloadedBytes = new FileInfo(dstPath).Length;
                    if (downloadedBytes == fileSize)
                    {
                        OnProgressChanged(fileSize, downloadedBytes);
                        return new KRResult();
                    }
                    else
                    {
                        _logger.LogInformation($"The length of file[{dstPath}] is {downloadedBytes}");
                        if (downloadedBytes > fileSize)
                        {
                            _logger.LogError($"The length of file[{dstPath}] is larger than {fileSize}, remove");
                            File.Delete(dstPath);
                            downloadedBytes = 0;
                        }
                    }
                }

                HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Get, url);
                // For a 400-byte partial file this sends "Range: bytes=400-", asking the server
                // for everything from offset 400 onward.
                if (downloadedBytes > 0)
                {
                    requestMessage.Headers.Range = new RangeHeaderValue(downloadedBytes, null);
                }
                HttpResponseMessage response = await SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead, cancellationTokenSource);
                _logger.LogInformation($"status code of response: {response.StatusCode}");
                // Any status other than 200 or 206 is returned as NETWORK_ERROR, with the numeric
                // status in Result.
                if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.PartialContent)
                {
                    _logger.LogError($"Failed to send request, status code: {response.StatusCode}");
                    return new KRResult()
                    {
                        Error = KRError.NETWORK_ERROR,
                        Result = (int)response.StatusCode,
                        Message = "Network error"
                    };
                }

                // A 200 reply to a ranged request carries the whole file from its start. Appending
                // it to the partial file would duplicate bytes, so the method returns before the
                // file is opened.
                if (downloadedBytes > 0 && response.StatusCode == HttpStatusCode.OK)
                {
                    _logger.LogError($"The service does not support range downloads");
                    return new KRResult()
                    {
                        Error = KRError.UNSUPPORT_RANGE_DOWNLOAD,
                        Result = (int)response.StatusCode,
                        Message = "The service does not support range downloads"
                    };
                }
                using Stream contentStream = await response.Content.ReadAsStreamAsync();
                using FileStream fileStream = KRUtils.OpenFile(dstPath, System.IO.FileMode.Append, System.IO.FileAccess.Write, FileShare.Read, BUFF_SIZE, true);
                // Content-Length of a 206 reply counts only the remaining bytes, so the prior
                // length is added. For example, 400 existing bytes plus a Content-Length of 600
                // gives a total of 1000.
                long totalBytes = downloadedBytes;
                // Without Content-Length, totalBytes stays at the resumed length, so the reported
                // total can fall below the current count.
                if (response.Content.Headers.ContentLength == null)
                {
                    _logger.LogWarning($"Failed to get the length of content");
                }
                totalBytes += response.Content.Headers.ContentLength ?? 0;
                int bytesRead = 0;
                byte[] buffer = new byte[BUFF_SIZE];
                // Ends when a read returns 0 at the end of the response body. A cancelled token
                // ends it with an OperationCanceledException instead.
                while ((bytesRead = await ReadAsync(contentStream, buffer, 0, BUFF_SIZE, cancellationTokenSource)) > 0)
                {
                    if (pauseEvent != null)
                    {
                        // Blocks this thread until the event is set, so a reset event holds the
                        // download between a read and its write.
                        pauseEvent.WaitOne();
                    }
                    await WriteAsync(fileStream, buffer.AsMemory(0, bytesRead), cancellationTokenSource);
                    downloadedBytes += bytesRead;
                    OnProgressChanged(totalBytes, downloadedBytes);
                }
                fileStream.Flush();
                fileStream.Close();
                contentStream.Close();
            }
            catch (HttpRequestException e)
            {
                _logger.LogError($"Failed to send request, result: {e.HResult}, msg: {e.Message}");
                return new KRResult()
                {
                    Error = KRError.NETWORK_ERROR,
                    Result = e.HResult,
                    Message = e.Message
                };
            }
            catch (OperationCanceledException e)
            {
                _logger.LogError($"download canceled: {e.HResult}, msg: {e.Message}");
                // Cancellation the caller requested becomes OPERATION_CANCELED. Any other
                // cancellation, such as the HttpClient timeout, is reported as NETWORK_ERROR.
                if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested)
                {
                    return new KRResult()
                    {
                        Error = KRError.OPERATION_CANCELED,
                        Result = e.HResult,
                        Message = e.Message
                    };
                }
                return new KRResult()
                {
                    Error = KRError.NETWORK_ERROR,
                    Result = e.HResult,
                    Message = e.Message
                };
            }
            catch (IOException e)
            {
                // Only the disk-full HResult maps to DISK_SPACE_INSUFFICIENT; every other
                // IOException counts as a network error.
                KRError error = e.HResult == E_DISK_FULL ? KRError.DISK_SPACE_INSUFFICIENT : KRError.NETWORK_ERROR;
                _logger.LogError($"catch IOException", e);
                return new KRResult()
                {
                    Error = error,
                    Result = e.HResult,
                    Message = e.Message
                };
            }
            catch (UnauthorizedAccessException e)
            {
                _logger.LogError($"catch UnauthorizedAccessException, file: {dstPath}, result={e.HResult}, msg: {e.Message}");
                return new KRResult()
                {
                    Error = KRError.UNAUTHORIZED_ACCESS,
                    Result = e.HResult,
                    Message = e.Message
                };
            }
            catch (Exception e)
            {
                _logger.LogError($"catching excetion, result: {e.HResult}, msg: {e.Message}", e);
                return new KRResult()
                {
                    Error = KRError.NETWORK_ERROR,
                    Result = e.HResult,
                    Message = e.Message
                };
            }
            // Reached after the whole body has been written; it returns the same default KRResult
            // as the already-complete case.
            return new KRResult();
        }

        private void OnProgressChanged(long total, long current)
        {
            ProgressChanged?.Invoke(total, current);
        }


        /// <summary>
        /// Shared by all instances so requests reuse one client. The 10-second timeout surfaces as
        /// an OperationCanceledException that StartAsync maps to NETWORK_ERROR.
        /// </summary>
        private static readonly HttpClient HttpCli = new HttpClient() { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>
        /// Headers-only completion lets StartAsync stream the body instead of buffering it in
        /// memory.
        /// </summary>
        private Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption completionOption, CancellationTokenSource? cancellationTokenSource)
        {
            if (cancellationTokenSource == null)
            {
                return HttpCli.SendAsync(request, completionOption);
            }
            return HttpCli.SendAsync(request, completionOption, cancellationTokenSource.Token);
        }

        /// <summary>
        /// Wraps Stream.ReadAsync so a null source means the read cannot be cancelled.
        /// </summary>
        private static Task<int> ReadAsync(Stream stream, byte[] buff, int offset, int count, CancellationTokenSource? cancellationTokenSource)
        {
            if (cancellationTokenSource == null)
            {
                return stream.ReadAsync(buff, offset, count);
            }
            return stream.ReadAsync(buff, offset, count, cancellationTokenSource.Token);
        }

        /// <summary>
        /// Same pattern as ReadAsync for writes, using the ReadOnlyMemory overload that returns a
        /// ValueTask.
        /// </summary>
        private static ValueTask WriteAsync(Stream stream, ReadOnlyMemory<byte> buff, CancellationTokenSource? cancellationTokenSource)
        {
            if (cancellationTokenSource == null)
            {
                return stream.WriteAsync(buff);
            }
            return stream.WriteAsync(buff, cancellationTokenSource.Token);
        }

    }
}
