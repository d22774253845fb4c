/*
 * Downloads a file, then verifies it against an expected MD5. RunImpl blocks on the asynchronous
 * download, then on the pause event, then returns a KRResult. A download error, a pending
 * cancellation, a failed hash calculation or a hash mismatch each end the task early. The local
 * file is deleted on an HTTP 416 response or a hash mismatch.
 */
using System;
using System.IO;
using MineVan.KRComponentUpdate.KRCommon;
using MineVan.KRComponentUpdate.KRModel;
using MineVan.KRComponentUpdate.KREventArgs;

namespace MineVan.KRComponentUpdate.KRTask
{
    internal class KRFileDownloadTask : KRTaskBase
    {
       private readonly KRFileDownloader downloader;
       private readonly string srcUrl;
       private readonly string downloadPath;
       private readonly string srcFileMd5;
       private readonly long srcFileSize;
       private readonly KRLogModule.KRLogger _logger = KRLogModule.KRLog.Factory.CreateLogger<KRFileDownloadTask>();

        public KRFileDownloadTask(string srcUrl, string downloadPath, string srcFileMd5, long srcFileSize)
            :base(KRTaskType.DOWNLOAD_FILE_TASK)
        {
            // The progress callback is bound here, so one downloader instance serves every run of
            // this task.
            downloader = new KRFileDownloader(DownloadProgressChanged);
            this.srcUrl = srcUrl;
            this.downloadPath = downloadPath;
            this.srcFileMd5 = srcFileMd5;
            this.srcFileSize = srcFileSize;
        }

        protected override KRResult RunImpl()
        {
            _logger.LogInformation($"Start to download file, url: {srcUrl}");
            var job =  downloader.StartAsync(srcUrl, downloadPath, srcFileSize, _cancellationTokenSource, _pauseEvent);
            // RunImpl is synchronous, so it blocks until the download task finishes.
            job.Wait();
            // A paused task does not return, even after the download ends, until the pause event
            // is set again.
            _pauseEvent.WaitOne();


            if (job.Result.Error != KRError.NO_ERROR)
            {
                // A 416 (Range Not Satisfiable) status means the existing partial file cannot be
                // resumed, so it is removed before the error is returned.
                if(job.Result.Result == (long)System.Net.HttpStatusCode.RequestedRangeNotSatisfiable) {
                    DeleteCacheFile();
                }
                return job.Result;
            }

            // Cancellation is checked only after the download returns without error, so a canceled
            // run never reaches the MD5 step.
            if (_cancellationTokenSource != null && _cancellationTokenSource.IsCancellationRequested)
            {
                _logger.LogWarning("User canceled the download");
                // 用户取消了下载
                return new KRResult
                {
                    Error = KRError.OPERATION_CANCELED,
                };
            }

			string localFileMd5;
			try
            {
                localFileMd5 = KRComponentUpdate.KRCommon.KRUtils.GetFileMD5(downloadPath);

            }
            catch(Exception e)
            {
                // A file that cannot be read for hashing is reported as an MD5 failure and is left
                // on disk.
                _logger.LogError($"File md5 calculation failed, file[{downloadPath}]", null, null, e);
                return new KRResult
                {
                    Error = KRError.CHECK_FILE_MD5_FAILED,
					Message = "File md5 calculation failed",
                    Result = e.HResult,
				};
			}
            // 校验md5
            _logger.LogInformation($"file[{downloadPath}] md5: {localFileMd5}");
            // The comparison ignores case, so an expected "AB12…" matches a computed "ab12…".
            if (!srcFileMd5.Equals(localFileMd5, StringComparison.OrdinalIgnoreCase))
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
        /// Failures are logged and swallowed, so deleting never changes the KRResult that the
        /// caller returns.
        /// </summary>
        private void DeleteCacheFile()
        {
            try
            {
                // File.Delete does not throw when the file is already absent.
                System.IO.File.Delete(downloadPath);
            }
            catch (Exception e) {
                _logger.LogError($"Failed to delete file[{downloadPath}]", null, null, e);
            }
        }


        private void DownloadProgressChanged(long total, long current)
        {
            OnTaskProgressChanged(this, new KRProgressChangedEventArgs
            {
                Total  = total,
                Current = current
            });
        }
    }
}
