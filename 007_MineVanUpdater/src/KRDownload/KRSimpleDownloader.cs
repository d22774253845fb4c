/*
 * Downloads one URL to a file with resume support. The length of an existing file becomes the
 * start of a Range request, and the body is appended to that file. Every exception is mapped to a
 * KRResult error code instead of being thrown. Progress goes through the ProgressChanged callback,
 * first against the expected fileSize, then against bytes already on disk plus the response
 * length. All instances share one static HttpClient.
 */
using System.Net;
using System.Net.Http;
using MineVanUpdater.KRCommon;

namespace MineVanUpdater.KRDownload;

internal class KRSimpleDownloader
{
    /// <summary>
    /// Shared across all instances so connections are reused.
    /// </summary>
    private static readonly HttpClient HttpCli = NewHttpCli();

    private readonly KRLogModule.KRLogger _logger = KRLogModule.KRLog.Factory.CreateLogger<KRSimpleDownloader>();

    public KRSimpleDownloader(ProgressChangedCallback? progressChanged = null)
    {
        ProgressChanged = progressChanged;
    }

    public delegate void ProgressChangedCallback(long total, long current);

    public ProgressChangedCallback? ProgressChanged { get; set; }

    /// <summary>
    /// fileSize is used to skip a complete file, discard an oversized one, and report the first
    /// progress value. A null cancellation source or pause event disables that control.
    /// </summary>
    public async Task<KRResult> StartAsync(string url,
                                           string dstPath,
                                           long fileSize,
                                           CancellationTokenSource? cancellationTokenSource = null,
                                           ManualResetEvent? pauseEvent = null)
    {
        OnProgressChanged(fileSize, 0);

        long downloadedBytes = 0;
        try
        {
            if (File.Exists(dstPath))
            {
                // Example: fileSize 1000 with 400 bytes on disk requests bytes=400-, and a 206
                // reply with a 600-byte length gives a progress total of 1000.
                downloadedBytes = new FileInfo(dstPath).Length;

                // Equal length counts as finished without contacting the server or checking the
                // content.
                if (downloadedBytes == fileSize)
                {
                    OnProgressChanged(fileSize, downloadedBytes);
                    return new KRResult();
                }

                _logger.LogInformation($"The length of file[{dstPath}] is {downloadedBytes}");

                // A longer file cannot be a prefix of the target, so it is deleted and the
                // download restarts from zero.
                if (downloadedBytes > fileSize)
                {
                    _logger.LogError($"The length of file[{dstPath}] is larger than {fileSize}, remove");
                    File.Delete(dstPath);
                    downloadedBytes = 0;
                }
            }

            var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (downloadedBytes > 0)
                request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(downloadedBytes, null);

            // Returns once headers arrive, so the body is streamed rather than buffered in memory.
            var response = await SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationTokenSource)
               .ConfigureAwait(false);

            _logger.LogInformation($"status code of response: {response.StatusCode}");

            // Any other status, such as 404, is reported with the status code in Result.
            if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.PartialContent)
            {
                _logger.LogError($"Failed to send request, status code: {response.StatusCode}");
                return new KRResult
                {
                    Error = KRError.NETWORK_ERROR,
                    Result = (int)response.StatusCode,
                    Message = "Network error"
                };
            }

            //请求有范围，但是返回的是OK，表示服务器不支持范围下载
            if (downloadedBytes > 0 && response.StatusCode == HttpStatusCode.OK)
            {
                // Returns before opening the file, so the partial data is kept for a later
                // attempt.
                _logger.LogError("The service does not support range downloads");
                return new KRResult
                {
                    Error = KRError.UNSUPPORT_RANGE_DOWNLOAD,
                    Result = (int)response.StatusCode,
                    Message = "The service does not support range downloads"
                };
            }

            await using var contentStream = await response.Content.ReadAsStreamAsync();

            // Append mode places resumed bytes after the existing ones and creates the file on a
            // fresh download; FileShare.Read lets others read it during writing.
            await using var fileStream = KRUtils.OpenFile(dstPath,
                FileMode.Append,
                FileAccess.Write,
                FileShare.Read,
                8192,
                true);
            long totalBytes = downloadedBytes;
            if (response.Content.Headers.ContentLength == null)
                _logger.LogWarning($"Failed to get the length of content");

            // Without a length header, total equals only the bytes already on disk, so current can
            // exceed total during progress.
            totalBytes += response.Content.Headers.ContentLength ?? 0;

            int bytesRead = 0;
            byte[] buffer = new byte[8192];
            while ((bytesRead = await ReadAsync(contentStream, buffer, 0, buffer.Length, cancellationTokenSource)) > 0)
            {
                // WaitOne blocks the thread synchronously, pausing between chunks after one has
                // been read but before it is written.
                if (pauseEvent is not null) pauseEvent.WaitOne();

                await WriteAsync(fileStream, buffer.AsMemory(0, bytesRead), cancellationTokenSource);
                downloadedBytes += bytesRead;

                OnProgressChanged(totalBytes, downloadedBytes);
            }

            // Flushed and closed explicitly so the data is complete before success is returned;
            // the await using disposals then act on closed streams.
            fileStream.Flush();
            fileStream.Close();
            contentStream.Close();
        }
        catch (HttpRequestException e)
        {
            // Covers failures such as DNS or connection errors.
            _logger.LogError($"Failed to send request, result: {e.HResult}, msg: {e.Message}");
            return new KRResult
            {
                Error = KRError.NETWORK_ERROR,
                Result = e.HResult,
                Message = e.Message
            };
        }
        catch (OperationCanceledException e)
        {
            _logger.LogError($"download canceled: {e.HResult}, msg: {e.Message}");

            // A timeout of the HttpClient also throws this exception but leaves the source
            // uncancelled, so it is reported as NETWORK_ERROR.
            if (cancellationTokenSource is not null && cancellationTokenSource.IsCancellationRequested)
            {
                return new KRResult
                {
                    Error = KRError.OPERATION_CANCELED,
                    Result = e.HResult,
                    Message = e.Message
                };
            }

            return new KRResult
            {
                Error = KRError.NETWORK_ERROR,
                Result = e.HResult,
                Message = e.Message
            };
        }
        catch (IOException e)
        {
            // Only the disk-full HRESULT maps to DISK_SPACE_INSUFFICIENT; any other I/O failure is
            // reported as NETWORK_ERROR.
            var error = e.HResult == unchecked((int)SysErr.DISK_NOT_SPACE) ? KRError.DISK_SPACE_INSUFFICIENT : KRError.NETWORK_ERROR;
            _logger.LogError("catch IOException", exception: e);
            return new KRResult
            {
                Error = error,
                Result = e.HResult,
                Message = e.Message
            };
        }
        catch (UnauthorizedAccessException e)
        {
            // Raised, for example, when the destination file or folder cannot be written.
            _logger.LogError($"catch UnauthorizedAccessException, file: {dstPath}, result={e.HResult}, msg: {e.Message}");
            return new KRResult
            {
                Error = KRError.UNAUTHORIZED_ACCESS,
                Result = e.HResult,
                Message = e.Message
            };
        }
        catch (Exception e)
        {
            _logger.LogError($"catching excetion, result: {e.HResult}, msg: {e.Message}", exception: e);
            return new KRResult
            {
                Error = KRError.NETWORK_ERROR,
                Result = e.HResult,
                Message = e.Message
            };
        }

        return new KRResult();
    }

    private void OnProgressChanged(long total, long current)
    {
        ProgressChanged?.Invoke(total, current);
    }

    private Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
                                                HttpCompletionOption completionOption,
                                                CancellationTokenSource? cancellationTokenSource)
    {
        // A null source selects the overload without a token, making the request uncancellable.
        if (cancellationTokenSource is null)
            return HttpCli.SendAsync(request, completionOption);

        return HttpCli.SendAsync(request, completionOption, cancellationTokenSource.Token);
    }

    /// <summary>
    /// Uses the token overload only when a source is given, so a null source reads without
    /// cancellation.
    /// </summary>
    private static Task<int> ReadAsync(Stream stream,
                                       byte[] buff,
                                       int offset,
                                       int count,
                                       CancellationTokenSource? cancellationTokenSource)
    {
        if (cancellationTokenSource is null)
            return stream.ReadAsync(buff, offset, count);
        return stream.ReadAsync(buff,
            offset,
            count,
            cancellationTokenSource.Token);
    }

    /// <summary>
    /// Same pattern as ReadAsync: the token is passed only when a source exists.
    /// </summary>
    private static ValueTask WriteAsync(Stream stream,
                                        ReadOnlyMemory<byte> buff,
                                        CancellationTokenSource? cancellationTokenSource)
    {
        if (cancellationTokenSource is null)
            return stream.WriteAsync(buff);
        return stream.WriteAsync(buff, cancellationTokenSource.Token);
    }

    private static HttpClient NewHttpCli()
    {
        return new HttpClient
        {
            /* 此变量只用于建立连接过程中超时 */
            Timeout = TimeSpan.FromSeconds(10)
        };
    }
}
