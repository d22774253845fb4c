/*
 * Downloads one file with a simple downloader and verifies it by MD5. RunImpl blocks on the
 * download, then waits on the pause event, then checks three things in order: the downloader's
 * error, cancellation, and the MD5 match. Only when all three pass does it return a default
 * KRResult. On an HTTP 416 result or an MD5 mismatch, the file at downloadPath is deleted before
 * the error is returned.
 */
using System;
using System.IO;
using KRLogModule;

namespace MineVanUpdater.KRTask;

using KRCommon;
using KREventArgs;
using KRDownload;

internal class KRFileDownloadTask : KRTaskBase
{
    private readonly KRSimpleDownloader downloader;
    private readonly string srcUrl;
    private readonly string downloadPath;
    private readonly string srcFileMd5;
    private readonly long srcFileSize;

    private readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRFileDownloadTask>()!;

    public KRFileDownloadTask(string srcUrl, string downloadPath, string srcFileMd5, long srcFileSize) : base(KRTaskType.DOWNLOAD_FILE_TASK)
    {
        downloader = new KRSimpleDownloader(DownloadProgressChanged);
        this.srcUrl = srcUrl;
        this.downloadPath = downloadPath;
        this.srcFileMd5 = srcFileMd5;
        this.srcFileSize = srcFileSize;
    }

    protected override KRResult RunImpl()
    {
        _logger.LogInformation("Start to download file, url: " + srcUrl);
        var task = downloader.StartAsync(srcUrl, downloadPath, srcFileSize, _cancellationTokenSource, _pauseEvent);
        task.Wait();
        // If the pause event is unsignaled, this blocks until it is set, so a pause that arrives
        // after the download finishes still holds back the result.
        _pauseEvent.WaitOne();

        if (task.Result.Error != KRError.NO_ERROR)
        {
            // 416 is HTTP's Range Not Satisfiable status.
            if (task.Result.Result == 416L)
            {
                DeleteCacheFile();
            }
            return task.Result;
        }
        // Cancellation is checked only after the downloader reports no error. The null test covers
        // a base class that has no cancellation source.
        if (_cancellationTokenSource is not null && _cancellationTokenSource.IsCancellationRequested)
        {
            _logger.LogWarning("User canceled the download");
            return new KRResult
            {
                Error = KRError.OPERATION_CANCELED
            };
        }
        var fileMd5 = KRUtils.GetFileMD5(downloadPath);
        _logger.LogInformation("file[" + downloadPath + "] md5: " + fileMd5);
        // The case-insensitive comparison lets an upper-case expected hash such as "AB12…" match a
        // lower-case computed "ab12…".
        if (!srcFileMd5.Equals(fileMd5, StringComparison.OrdinalIgnoreCase))
        {
            DeleteCacheFile();
            _logger.LogError("File verification failed");
            return new KRResult
            {
                Error = KRError.CHECK_FILE_MD5_FAILED,
                Message = "File md5 verification failed"
            };
        }

        return new KRResult();
    }

    /// <summary>
    /// A failed delete is only logged, so the caller still receives the original error result.
    /// </summary>
    private void DeleteCacheFile()
    {
        try
        {
            File.Delete(downloadPath);
        }
        catch (Exception e)
        {
            _logger.LogError("Failed to delete file[" + downloadPath + "]", exception: e);
        }
    }

    private void DownloadProgressChanged(long total, long current)
    {
        OnTaskProgressChanged(this, new KRProgressChangedEventArgs
        {
            Total = total,
            Current = current
        });
    }
}
