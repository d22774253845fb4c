/*
 * Picks a download base URL by timing a short trial download against each CDN in turn, then runs
 * the real download with the best-scoring URL first and the others as backups. StartAsync tests
 * the shuffled CDNs one at a time; each test ends on its timer, on completion or on failure, and
 * HandleTestCDNResult scores it, then starts the next test or, after the last one, StartDownload.
 * The shared fields _progressInfo, _startTestTimestamp and _currentCDNIdx carry each test's
 * measurements. Every outcome goes into one TaskCompletionSource that GetResultAsync awaits, and
 * only its first result counts.
 */
using MineVanUpdater.KRCommon;
using KRLogModule;
using KRSharedUtils;
using KRDownloader;
using System.Timers;

using DownloadError = KRDownloader.KRDownloadError;

namespace MineVanUpdater.KRDownload
{
    internal class KRCDNSelectDownloader
    {
        /// <summary>
        /// Raised through DownloadEventCallback: READ_BLOCK_TIMEOUT from the main download's
        /// read-block callback, DOWNDLOAD_ERROR from the event tracker set up in the constructor.
        /// </summary>
        public enum DownloadEvent {
            READ_BLOCK_TIMEOUT,
            DOWNDLOAD_ERROR,
        }
        /// <summary>
        /// Only TESTING lets HandleTestCDNResult act; Pause and Stop set CANCELED so late test
        /// callbacks are dropped, and Resume restarts testing from CANCELED.
        /// </summary>
        private enum CDN_SELECT_STATE
        {
            IDLE = 0,
            TESTING = 1,
            CANCELED = 2,
            COMPLETED = 3
        }

        private delegate void CDNSelectDownloadCallback(bool succ, long downloadBytes, long time);
        public delegate void ProgressChangedCallback(long total, long current);
        public delegate void CDNTestFinishedCallback(string bestCDNUrl);

        private readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRCDNSelectDownloader>();

        private List<KRCdnInfo> _cdnInfo = new List<KRCdnInfo>();
        /// <summary>
        /// Keyed by URL, so a rerun after Resume overwrites the earlier score for the same CDN
        /// instead of adding a duplicate.
        /// </summary>
        private Dictionary<string, double> _cdnScores = new Dictionary<string, double>();

        private CDN_SELECT_STATE _selectCdnState;
        /// <summary>
        /// Index into the shuffled _cdnInfo of the CDN under test; HandleTestCDNResult advances it.
        /// </summary>
        private int _currentCDNIdx;

        /// <summary>
        /// Completed once through SafeSetDownloadResult and awaited by GetResultAsync; later
        /// outcomes are ignored.
        /// </summary>
        private TaskCompletionSource<KRResult> _downloadResult = new TaskCompletionSource<KRResult>();
        private ProgressChangedCallback _progressChanged { get; set; }
        private List<KRDownloadInfo> _downloadInfo;
        private KRMultiDownloadTask? _multiDownloadTask = null;
        private long _startTestTimestamp = 0;
        /// <summary>
        /// Latest progress event from the running task; reset to null before each test so one CDN's
        /// byte count is not credited to the next.
        /// </summary>
        private KRDownloadProgressChangedEventArgs? _progressInfo = null;

        private System.Threading.Timer? _testCDNTimer = null;
        /// <summary>
        /// Length of each CDN test window in milliseconds; the constructor replaces it with
        /// testCdnDuration.
        /// </summary>
        private readonly long _testCDNDuration = 3000; // 3s

        private int _readBlockTimeoutRetryCnt = 0;
        /// <summary>
        /// Read-block timeouts in the main download restart it at most this many times; the counter
        /// is never reset, so the limit covers the whole download.
        /// </summary>
        private readonly int _readBlockTimeoutRetryMaxCnt = 5;

        // 添加同步锁对象
        private readonly object _lock = new object();

        /// <summary>
        /// Called with the best-scoring URL after the last test, or with an empty string when a
        /// test download already finished everything.
        /// </summary>
        public CDNTestFinishedCallback? OnCDNTestFinished = null;

        private KRDownloadLoggerImpl _downloadLoggerImpl;
        private KRDownloadEventTrackerImpl _downloadEventTrackerImpl;
        public Action<DownloadEvent, Dictionary<string, object>>? DownloadEventCallback = null;
        /// <summary>
        /// Installs the logger and event tracker on the downloader, turns on the MD5 check for
        /// same-size files on the instance returned by GetInstance, and shuffles the CDN list.
        /// Nothing is downloaded until StartAsync.
        /// </summary>
        public KRCDNSelectDownloader(
            List<KRCdnInfo> cdnInfo,
            List<KRDownloadInfo> downloadInfo,
            ProgressChangedCallback? progressChanged = null,
            long testCdnDuration = 3000)
        {
            _cdnInfo = cdnInfo;
            _downloadInfo = downloadInfo;
            _progressChanged = progressChanged;
            _testCDNDuration = testCdnDuration;
            _downloadLoggerImpl = new KRDownloadLoggerImpl(_logger);
            KRDownloader.KRDownloadLogger.SetLogCallback(_downloadLoggerImpl);

            _downloadEventTrackerImpl = new KRDownloadEventTrackerImpl((eventId, eventName, eventParams) =>
            {
                _logger.LogInformation($"eventId: {eventId}, eventName: {eventName}, params: {KRSharedUtils.JsonUtils.SafeSerialize(eventParams)}");

                // Only event id 40314 is forwarded to DownloadEventCallback; every event is
                // logged.
                if (eventId == 40314) {
                    DownloadEventCallback?.Invoke(DownloadEvent.DOWNDLOAD_ERROR, eventParams);
                }

            });

            KRDownloader.KRDownloadEventTracker.SetEventTrackCallback(_downloadEventTrackerImpl);

            KRDownloader.KRDownloader.GetInstance().DownloadConfiguration().CheckMd5WhenSizeIsSame = true;

            ShuffleCdnConfigList();
        }

        /// <summary>
        /// Copies the entries into a new list before shuffling, so the shuffle runs on the copy and
        /// not on the list the caller passed in.
        /// </summary>
        private void ShuffleCdnConfigList()
        {
            var oldList = _cdnInfo;
            _logger.LogInformation("Default CdnConfigList: " + string.Join<KRCdnInfo>(";", _cdnInfo));

            _cdnInfo = [];
            for (int i = 0; i < oldList.Count; i++) {
                _cdnInfo.Add(oldList[i]);
            }
            KRListUtils.ShufferList(_cdnInfo);
            _logger.LogInformation("Shuffle CdnConfigList: " + string.Join<KRCdnInfo>(";", _cdnInfo));
        }

        /// <summary>
        /// Resets the state and index and tests the first CDN, so _cdnInfo must hold at least one
        /// entry. Resume also calls this, restarting the tests from index 0.
        /// </summary>
        public void StartAsync()
        {
            _selectCdnState = CDN_SELECT_STATE.IDLE;
            _currentCDNIdx = 0;
            StartTestCDN(_cdnInfo[_currentCDNIdx].Url);
        }

        /// <summary>
        /// Exceptions from the awaited task are returned as a KRResult with Error UNKNOWN and the
        /// exception's HResult and message, not rethrown.
        /// </summary>
        public async Task<KRResult> GetResultAsync() {
            try {
                return await _downloadResult.Task;
            } catch (Exception ex) {
                _logger.LogInformation("Catch exception", default, null, ex);
                return new KRResult() {
                    Error = KRError.UNKNOWN,
                    Result = ex.HResult,
                    Message = ex.Message,
                };
            }
        }

        /// <summary>
        /// Starts a trial download of the real files from one CDN with retries off, no speed limit
        /// and chunk merging skipped, under a one-shot timer of _testCDNDuration ms. Whichever ends
        /// first (timer, completion, cancel or failure) sets isTestFinished, and the other paths
        /// then skip their handling.
        /// </summary>
        private void StartTestCDN(string baseUrl)
        {
            _logger.LogInformation($"Start to test cdn[{baseUrl}]");
            _selectCdnState = CDN_SELECT_STATE.TESTING;

            var tb = new KRMultiDownloadTaskBuilder(_downloadInfo);
            tb.WithBaseUrl(baseUrl);
            tb.WithMaxRetryCount(0);
            _multiDownloadTask = tb.Build();
            _multiDownloadTask.DisableSpeedLimit();
            _multiDownloadTask.SetSkipMergeChunk(true);

            // Copy of the index taken now, so log lines in the callbacks name this test even after
            // _currentCDNIdx has moved on.
            int id = _currentCDNIdx;
            bool isTestFinished = false;
            var onTestTimeout = new System.Threading.TimerCallback((_unused) => {
                _logger.LogInformation($"CDN Test timeout, id: {id}");
                lock (_lock) {
                    // Turns the one-shot timer off before anything else.
                    _testCDNTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                    if (isTestFinished) {
                        _logger.LogInformation("CDN Test already finished, Skip timeout handle");
                        return;
                    }

                    // Stop reports back through a callback, possibly after the state callback has
                    // already handled the test, so isTestFinished is checked again inside it.
                    _multiDownloadTask?.Stop(() => {
                        _logger.LogInformation($"Stop CDN test task successful, id: {id}");

                        if (isTestFinished) {
                            _logger.LogInformation("CDN Test already finished, Skip timeout handle");
                            return;
                        }
                        isTestFinished = true;

                        long timeCostInMS = DateTimeOffset.Now.ToUnixTimeMilliseconds() - _startTestTimestamp;
                        long downSize = (_progressInfo == null) ?
                            0 : _progressInfo.DownloadedBytesSizeThisTime;
                        // A test cut off by the timer counts as successful but not finished; its
                        // score comes from the bytes received within the window.
                        HandleTestCDNResult(true, false, downSize, timeCostInMS);
                    });
                }
            });

            // Replaces the previous test's timer under the lock; Change with Infinite as the
            // period makes it fire only once.
            lock (_lock) {
                _testCDNTimer?.Dispose();
                _testCDNTimer = new System.Threading.Timer(onTestTimeout);
                _testCDNTimer.Change(_testCDNDuration, Timeout.Infinite);
            }

            EventHandler<KRDownloadStateChangedEventArgs> stateCallback = (_unused, e) =>
            {
                _logger.LogInformation($"Download state changed: {e.State}, id: {id}");
                lock (_lock) {

                    if (isTestFinished) {
                        _logger.LogInformation("CDN Test already finished, Skip timeout handle");
                        return;
                    }

                    // CANCELED is treated like COMPLETE here, since a stopped test still yields
                    // bytes and time to score.
                    if (e.State == KRDownloadState.COMPLETE || e.State == KRDownloadState.CANCELED) {
                        _testCDNTimer!.Change(Timeout.Infinite, Timeout.Infinite);
                        isTestFinished = true;

                        long timeCostInMS = DateTimeOffset.Now.ToUnixTimeMilliseconds() - _startTestTimestamp;
                        long downSize = (_progressInfo == null) ?
                            0 : _progressInfo.DownloadedBytesSizeThisTime;
                        bool completed = e.State == KRDownloadState.COMPLETE;
                        if (e.State == KRDownloadState.COMPLETE) {
                            _logger.LogInformation("Download Complete When test CDN");
                        }
                        HandleTestCDNResult(true, completed, downSize, timeCostInMS);

                    } else if (e.State == KRDownloadState.FAILED) {
                        _testCDNTimer!.Change(Timeout.Infinite, Timeout.Infinite);
                        isTestFinished = true;
                        _logger.LogInformation($"Failed to test cdn, error: {e.ErrorCode}, msg: {e.ErrorMessage}");
                        // A full disk ends the whole operation with that error instead of moving
                        // to the next CDN.
                        if (e.CSharpErrorCode == KRRetryHelper.ERROR_DISK_FULL) {
                            SafeSetDownloadResult(ConvertKRDownloadErrorToKRResult(e));
                            return;
                        }

                        long timeCostInMS = DateTimeOffset.Now.ToUnixTimeMilliseconds() - _startTestTimestamp;
                        long downSize = (_progressInfo == null) ?
                            0 : _progressInfo.DownloadedBytesSizeThisTime;
                        // A failed CDN is still scored from whatever bytes arrived before the
                        // failure, so it can rank above one that delivered nothing.
                        HandleTestCDNResult(false, false, downSize, timeCostInMS);
                    }
                }
            };

            // Measurements must be reset before Enqueue, since progress callbacks begin writing
            // _progressInfo once the task runs.
            _progressInfo = null;
            _startTestTimestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            _multiDownloadTask.Enqueue(OnProgressChanged, stateCallback);
        }

        /// <summary>
        /// Orders scores highest first: the top URL becomes the main base URL and the rest are
        /// backups in score order. For scores {a: 900, b: 400, c: 650} the main URL is a and the
        /// backups are c, b.
        /// </summary>
        private void StartDownload()
        {
            var backupUrl = new List<string>();
            string? selectedUrl = null;
            foreach (var item in _cdnScores.OrderByDescending(pair => pair.Value)) {
                if (selectedUrl == null) {
                    selectedUrl = item.Key;
                } else {
                    backupUrl.Add(item.Key);
                }
            }
            // No scores means no CDN was tested, so the operation ends with INTERNAL_ERROR.
            if (selectedUrl == null) {
                SafeSetDownloadResult(new KRResult() {
                    Error = KRError.INTERNAL_ERROR,
                    Message = "BaseUrl is Empty",
                });
                return;
            }

            _logger.LogInformation("main url: " + selectedUrl + ", backup: " + string.Join(", ", backupUrl));


            var tb = new KRMultiDownloadTaskBuilder(_downloadInfo);
            tb.WithBaseUrl(selectedUrl);
            tb.WithBackUpBaseUrls(backupUrl);
            // Retry limit equals the number of backup URLs, e.g. 3 scored CDNs give 2 backups and
            // 2 retries.
            tb.WithMaxRetryCount(_cdnScores.Count - 1);
            _multiDownloadTask = tb.Build();
            _multiDownloadTask.DisableSpeedLimit();
            _multiDownloadTask.SetReadBlockTimeout(10);
            // Only reports the timeout to listeners; the restart logic is in
            // OnDownloadStateChanged.
            _multiDownloadTask.SetReadBlockTimeoutCallback(() => {
                _logger.LogError("Trigger read block timeout hander");
                DownloadEventCallback?.Invoke(DownloadEvent.READ_BLOCK_TIMEOUT, new Dictionary<string, object>());
            });

            _multiDownloadTask.Enqueue(OnProgressChanged, OnDownloadStateChanged);
        }

        /// <summary>
        /// Runs once per finished test. The succ flag does not change the flow here; bytes and time
        /// decide the score.
        /// </summary>
        private void HandleTestCDNResult(bool succ, bool downloadFinished, long downloadBytes, long time)
        {
            // After Pause or Stop the state is CANCELED, so a test that ends later is not scored
            // and does not start the next one.
            if (_selectCdnState != CDN_SELECT_STATE.TESTING) {
                // user cancel or pause
                _logger.LogWarning("State of selecting cdn is not TESTING, skip result");
                return;
            }

            // The trial download fetched everything, so no scoring or main download is needed and
            // the operation succeeds at once.
            if (downloadFinished) {
                OnCDNTestFinished?.Invoke(string.Empty);
                SafeSetDownloadResult(new KRResult());
                return;
            }

            var value = CalculateCDNScore(_cdnInfo[_currentCDNIdx], downloadBytes, time);
            _cdnScores[_cdnInfo[_currentCDNIdx].Url] = value;
            _logger.LogInformation($"Test CDN [{_cdnInfo[_currentCDNIdx].Url}] finished, it's value is {value}");

            _currentCDNIdx++;
            // Tests run one at a time; the next one starts only after this one is scored.
            if (_currentCDNIdx < _cdnInfo.Count) {
                StartTestCDN(_cdnInfo[_currentCDNIdx].Url);
            } else {
                // The dictionary is non-empty here because the current CDN was just scored.
                OnCDNTestFinished?.Invoke(_cdnScores.OrderByDescending(pair => pair.Value).First().Key);
                _selectCdnState = CDN_SELECT_STATE.COMPLETED;
                StartDownload();
            }
        }

        private double CalculateCDNScore(KRCdnInfo cdnInfo, long downloadBytes, long time)
        {
            if (time <= 0) {
                time = 1;
            }
            // Integer bytes per millisecond, with time at least 1 to avoid dividing by zero. For
            // example, 1,500,000 bytes in 3000 ms gives 500, logged as 500000 bytes/s.
            long avgBytes = downloadBytes / time;
            _logger.LogInformation($"CDN[{cdnInfo.Url}] speed: {avgBytes * 1000} bytes/s");

            // With K1 = 2, P = 100 and K2 = 3, a speed of 500 scores 500*2 - 100*3 = 700.
            return avgBytes * cdnInfo.K1 - cdnInfo.P * cdnInfo.K2;
        }

        /// <summary>
        /// Shared by the test and main downloads: stores the latest event for scoring and forwards
        /// total and received bytes to the caller's callback.
        /// </summary>
        private void OnProgressChanged(object? sender, KRDownloadProgressChangedEventArgs e)
        {
            _progressInfo = e;
            _progressChanged?.Invoke(e.TotalBytesToReceive, e.ReceivedBytesSize);
        }

        /// <summary>
        /// Handles the main download only. Two failure kinds restart it with a reset HTTP client
        /// instead of ending the operation.
        /// </summary>
        private void OnDownloadStateChanged(object? sender, KRDownloadStateChangedEventArgs e)
        {
            _logger.LogInformation($"Download state changed: {e.State}");
            switch (e.State) {
                case KRDownloadState.FAILED: {
                        _logger.LogInformation($"Failed to download file, error: {e.ErrorCode}, CSharpError: {e.CSharpErrorCode}, msg: {e.ErrorMessage}");
                        // For example, the first five read-block timeouts each restart the
                        // download; the sixth is converted to NETWORK_ERROR and ends it.
                        if (e.ErrorCode == DownloadError.STREAM_READ_BLOCK_TIMEOUT &&
                            _readBlockTimeoutRetryCnt < _readBlockTimeoutRetryMaxCnt) {
                            _readBlockTimeoutRetryCnt++;
                            KRDownloader.KRDownloader.GetInstance().ResetHttpClient(false);
                            StartDownload();
                        } else if (e.CSharpErrorCode == KRRetryHelper.ERROR_PROXY_EXCEPTION &&
                            KRDownloader.KRDownloader.GetInstance().AllowUseProxy()) {
                            // Proxy exceptions restart the download only while the downloader
                            // reports that a proxy may be used.
                            KRDownloader.KRDownloader.GetInstance().ResetHttpClient(false);
                            StartDownload();
                        } else {
                            var result = ConvertKRDownloadErrorToKRResult(e);
                            // Cached files are deleted after an MD5 failure so later attempts do
                            // not reuse them.
                            if (result.Error == KRError.CHECK_FILE_MD5_FAILED) {
                                RemoveDownloadCacheFiles();
                            }
                            SafeSetDownloadResult(result);
                        }
                        break;
                    }
                 case KRDownloadState.COMPLETE:
                    SafeSetDownloadResult(new KRResult());
                    break;
            }
        }


        /// <summary>
        /// Deletion errors are logged and skipped, so one locked file does not stop the others from
        /// being removed.
        /// </summary>
        private void RemoveDownloadCacheFiles() {
            foreach (var info in _downloadInfo) {
                if (File.Exists(info.FilePath)) {
                    try {
                        File.Delete(info.FilePath);
                        _logger.LogInformation("Delete download cache file: " + info.FilePath);
                    }
                    catch (Exception ex) {
                        _logger.LogError("Failed to delete download cache file: " + info.FilePath, default, null, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Maps a downloader error to a KRResult error code. NO_ERROR returns an empty result with
        /// no code or message copied; every other case also carries the C# error code and message.
        /// </summary>
        private static KRResult ConvertKRDownloadErrorToKRResult(KRDownloadStateChangedEventArgs e) {
            var result = new KRResult();
            switch (e.ErrorCode) {
                case KRDownloadError.NO_ERROR:
                    return result;
                case KRDownloadError.DISK_SPACE_CHECK_FAIL:
                    result.Error = KRError.DISK_SPACE_INSUFFICIENT;
                    break;
                case KRDownloadError.WRITE_FILE_FAIL:
                    // A write failure counts as low disk space only when the C# error code is the
                    // disk-full code.
                    if (e.CSharpErrorCode == KRRetryHelper.ERROR_DISK_FULL) {
                        result.Error = KRError.DISK_SPACE_INSUFFICIENT;
                    } else {
                        result.Error = KRError.UNKNOWN;
                    }
                    break;
                case KRDownloadError.CREATE_FILE_STREAM_FAILED:
                    result.Error = KRError.UNAUTHORIZED_ACCESS;
                    break;
                case KRDownloadError.STREAM_READ_BLOCK_TIMEOUT:
                case KRDownloadError.NETWORK:
                    result.Error = KRError.NETWORK_ERROR;
                    break;
                case KRDownloadError.NOT_SUPPORT_DOWNLOAD_RANGE:
                    result.Error = KRError.UNSUPPORT_RANGE_DOWNLOAD;
                    break;
                case KRDownloadError.CHECK_MD5_FAILED:
                    result.Error = KRError.CHECK_FILE_MD5_FAILED;
                    break;
                default:
                    result.Error = KRError.UNKNOWN;
                    break;
            }
            result.Result = e.CSharpErrorCode;
            result.Message = e.ErrorMessage;
            return result;
        }

        /// <summary>
        /// Outside testing this only pauses the running task. During testing it stops the timer,
        /// marks the state CANCELED and stops the test task, so Resume starts the CDN tests over.
        /// </summary>
        public void Pause()
        {
            if (_selectCdnState != CDN_SELECT_STATE.TESTING) {
                _multiDownloadTask?.Pause();
                return;
            }

            lock (_lock) {
                _testCDNTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            }
            _selectCdnState = CDN_SELECT_STATE.CANCELED;

            _multiDownloadTask?.Pause();
            _multiDownloadTask?.Stop(() =>
            {
                _logger.LogInformation("Stop CDN test");
            });
        }

        /// <summary>
        /// Cancels testing if it is in progress, then stops the current task; the result becomes
        /// OPERATION_CANCELED only when the task's stop callback runs.
        /// </summary>
        public void Stop()
        {
            if (_selectCdnState == CDN_SELECT_STATE.TESTING) {
                _selectCdnState = CDN_SELECT_STATE.CANCELED;
                lock (_lock) {
                    _testCDNTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }

            _multiDownloadTask?.Stop(() =>
            {
                _logger.LogInformation("Stop CDN test");
                SafeSetDownloadResult(new KRResult() {
                    Error = KRError.OPERATION_CANCELED,
                    Message = "Operation canceled",
                });
            });
        }

        /// <summary>
        /// A paused main download resumes where it was; a canceled CDN test restarts from the first
        /// CDN.
        /// </summary>
        public void Resume()
        {
            if (_selectCdnState != CDN_SELECT_STATE.CANCELED) {
                _logger.LogInformation("Resume download");
                _multiDownloadTask?.Resume();
            } else {
                _logger.LogInformation("Restart to test cdn");
                StartAsync();
            }
        }

        /// <summary>
        /// Only the first result counts, so a late callback cannot overwrite an outcome already
        /// seen by GetResultAsync.
        /// </summary>
        private void SafeSetDownloadResult(KRResult result)
        {
            if (!_downloadResult.Task.IsCompleted) {
                _downloadResult.TrySetResult(result);
            }
        }
    }
}
