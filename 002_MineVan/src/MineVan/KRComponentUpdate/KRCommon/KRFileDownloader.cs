/*
 * Downloads one file over HTTP into a local path, resuming from the bytes the file already holds
 * by sending a Range header and appending the body. StartAsync checks the local file, sends a GET
 * through the shared HttpClient, then copies the body in 8192-byte chunks, honoring an optional
 * pause event and cancellation source and reporting (total, current) through ProgressChanged.
 * Failures are caught and returned as a KRResult rather than thrown.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using KRLogModule;

namespace MineVan.KRComponentUpdate.KRCommon;

internal class KRFileDownloader
{
    public ProgressChangedCallback? ProgressChanged { get; set; }
    private readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRFileDownloader>();
    /// <summary>
    /// One client is shared by all instances; its 10-second Timeout bounds SendAsync, and a timeout
    /// arrives as an OperationCanceledException that StartAsync maps to NETWORK_ERROR because the
    /// caller's source was not cancelled.
    /// </summary>
    private static readonly HttpClient HttpCli = new()
    {
        Timeout = TimeSpan.FromSeconds(10),
    };
    
    public delegate void ProgressChangedCallback(long total, long current);

    public KRFileDownloader(ProgressChangedCallback? progressChanged = null)
    {
        ProgressChanged = progressChanged;
    }

    /// <summary>
    /// fileSize is the expected full length, and a local file already that long counts as done with
    /// no request. Example: fileSize 1000 with 400 bytes on disk sends Range bytes=400-, and a 206
    /// reply with Content-Length 600 gives a progress total of 400 + 600 = 1000.
    /// </summary>
    public async Task<KRResult> StartAsync(string url, string dstPath, long fileSize,
        CancellationTokenSource? cancellationTokenSource = null, 
        ManualResetEvent? pauseEvent = null)
    {
        OnProgressChanged(fileSize, 0);
        long downloadedBytes = 0;
        try
        {
            // check the file with same name in local disk
            if (File.Exists(dstPath))
            {
                downloadedBytes = new FileInfo(dstPath).Length;
                if (downloadedBytes == fileSize)
                {
                    OnProgressChanged(fileSize, downloadedBytes);
                    return new KRResult();
                }
                
                _logger.LogInformation($"The length of file[{dstPath}] is {downloadedBytes}");
                // A local file longer than expected cannot be a prefix of the target, so it is
                // deleted and the download restarts from byte 0 without a Range header.
                if (downloadedBytes > fileSize)
                {
                    _logger.LogError($"The length of file[{dstPath}] is larger than {fileSize}, remove");
                    File.Delete(dstPath);
                    downloadedBytes = 0;
                }
            }

            var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (downloadedBytes > 0)
            {
                request.Headers.Range = new RangeHeaderValue(downloadedBytes, null);
            }
            var response = await SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationTokenSource);
            _logger.LogInformation($"status code of response: {response.StatusCode}");
            // Any status other than 200 or 206 fails, with Result carrying the numeric HTTP
            // status, for example 404.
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

            // A 200 reply to a range request carries the whole file, and appending it after the
            // bytes on disk would duplicate the start, so the download stops and leaves the
            // partial file as it is.
            if (downloadedBytes > 0 && response.StatusCode == HttpStatusCode.OK)
            {
                _logger.LogError("The service does not support range downloads");
                return new KRResult
                {
                    Error = KRError.UNSUPPORT_RANGE_DOWNLOAD,
                    Result = (int)response.StatusCode,
                    Message = "The service does not support range downloads"
                };
            }
            using var contentStream = await response.Content.ReadAsStreamAsync();
            // Append mode, which only allows write access, continues after the existing bytes or
            // creates the file; OpenFile creates the parent directory first.
            using var fileStream = KRUtils.OpenFile(dstPath, FileMode.Append, FileAccess.Write, FileShare.Read, 8192, true);
            var totalBytes =  downloadedBytes;
            if(response.Content.Headers.ContentLength == null) _logger.LogWarning("Failed to get the length of content");
            // With no Content-Length the total stays at the bytes already on disk, so current can
            // exceed total in later progress reports.
            totalBytes +=  response.Content.Headers.ContentLength ?? 0;
            int bytesRead;
            var buffer = new byte[8192];
            while ((bytesRead = await ReadAsync(contentStream, buffer, 0, 8192, cancellationTokenSource)) > 0)
            {
                // The pause check sits after a chunk is read and before it is written; WaitOne
                // blocks the calling thread while the event is reset, holding that chunk in the
                // buffer.
                if (pauseEvent != null)
                {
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
            // Only a cancel on the caller's source counts as OPERATION_CANCELED; other
            // cancellations, such as the client timeout, become NETWORK_ERROR.
            if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested)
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
            // SysErr is a uint enum whose disk-full HRESULT exceeds int.MaxValue, so the unchecked
            // cast yields the negative int that HResult holds; every other IOException maps to
            // NETWORK_ERROR.
            KRError error = e.HResult == unchecked((int)SysErr.DISK_NOT_SPACE) ? KRError.DISK_SPACE_INSUFFICIENT : KRError.NETWORK_ERROR;
            _logger.LogError("catch IOException",ex: e);
            return new KRResult
            {
                Error = error,
                Result = e.HResult,
                Message = e.Message
            };
        }
        catch (UnauthorizedAccessException e)
        {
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
            _logger.LogError($"catching excetion, result: {e.HResult}, msg: {e.Message}", ex: e);
            return new KRResult
            {
                Error = KRError.NETWORK_ERROR,
                Result = e.HResult,
                Message = e.Message
            };
        }
        // Reached once the body stream ends; the default KRResult has Error NO_ERROR, Result 0 and
        // a null Message.
        return new KRResult();
    }
    
    private void OnProgressChanged(long total, long current)
    {
        ProgressChanged?.Invoke(total, current);
    }
    
    // suport cancel
    private Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        HttpCompletionOption completionOption,
        CancellationTokenSource? cancellationTokenSource)
    {
        // Passes a token only when a source was given; a cancel then throws
        // OperationCanceledException into the catch in StartAsync.
        return cancellationTokenSource == null
            ? HttpCli.SendAsync(request, completionOption)
            : HttpCli.SendAsync(request, completionOption, cancellationTokenSource.Token);
    }

    // suport cancel
    private static Task<int> ReadAsync(Stream stream, byte[] buff, int offset, int count,
        CancellationTokenSource? cancellationTokenSource)
    {
        return cancellationTokenSource == null
            ? stream.ReadAsync(buff, offset, count)
            : stream.ReadAsync(buff, offset, count, cancellationTokenSource.Token);
    }

    // suport cancel
    private static ValueTask WriteAsync(Stream stream, ReadOnlyMemory<byte> buff,
        CancellationTokenSource? cancellationTokenSource)
    {
        return cancellationTokenSource == null
            ? stream.WriteAsync(buff)
            : stream.WriteAsync(buff, cancellationTokenSource.Token);
    }
}
