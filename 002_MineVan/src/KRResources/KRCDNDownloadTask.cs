/*
 * Runs a resource download across several CDN base URLs in two phases. First it can benchmark each
 * CDN with a short, time-limited test download, then pick a primary URL and ordered backups
 * through KRCdnScoreSelector. Then it starts the real multi-file download with failover. Enqueue
 * drives the flow: each test download's result goes to a shared callback, which starts the next
 * CDN's test or, after the last one, runs the scoring and starts the formal download.
 * _multiDownloadTask holds whichever task is current, and handlers of earlier tasks compare
 * against it to ignore late events. Pause, Resume and Stop consult _selectCdnState, so a pause
 * during testing restarts selection on resume.
 */
using KRDownloader;
using MineVan.KRConfig;
using MineVan.KRTrack;
using KRLogModule;
using KRTrackReportModule;
using KRUtils;
using KRSharedUtils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Timers;

namespace KRResources
{
    /// <summary>
    /// The CDN list, file list and paths are fixed at construction. Score config, skip size,
    /// dispatcher, tracking info, disk ratio and MD5 callback come through setters and are read
    /// when tasks are built, so they should be set before Enqueue.
    /// </summary>
    public class KRCDNDownloadTask
    {
        /// <summary>
        /// Holds the CDN list after the constructor's reorder; test order, aggregation slots and
        /// report indexes all refer to this order.
        /// </summary>
        private List<KRCdnConfig> _cdnConfigList;
        /// <summary>
        /// Holds bytes downloaded per CDN, parallel to _cdnConfigList by index. It is filled only
        /// when a download completes, by matching each sub-task URL against the CDN base URLs.
        /// </summary>
        private List<long> _cdnDownloadAggregation;
        private string _basePath;
        private string _baseDestPath;
        private List<KRDownloadInfo> _downloadInfoList;
        private KRDownloader.KRMultiDownloadTask _multiDownloadTask;
        private SynchronizationContext _syncContext;
        /// <summary>
        /// Multiplier applied to the required size during the disk-space check; zero or negative
        /// values leave the size unchanged.
        /// </summary>
        private double _diskSpaceCalculationRatio;
        public string Id;
        /// <summary>
        /// Passed only to the formal download task, whose timeout callback is OnReadBlockTimeout;
        /// test tasks do not get it.
        /// </summary>
        private long _readBlockTimeout;
        /// <summary>
        /// Scoring configuration string handed to KRCdnScoreSelector.Select; null until
        /// SetCdnScoreCfg is called.
        /// </summary>
        private string _cdnScoreCfg = null;
        /// <summary>
        /// Total-size threshold passed to KRCdnScoreSelector.ShouldSkipTest, which decides whether
        /// the test phase runs.
        /// </summary>
        private long _cdnSelectSkipSize = 0L;
        /// <summary>
        /// Length of each CDN test in milliseconds, used as the System.Timers.Timer interval.
        /// </summary>
        private long _cdnSelectTestDuration;

        /// <summary>
        /// Last state forwarded by OnDownloadStateChanged or set by Enqueue;
        /// OnDownloadProgressChanged drops progress while it is PAUSED.
        /// </summary>
        private KRDownloadState _state;
        private Dictionary<string, object> _trackExtInfos;
        private KRTrackGameContext _trackGameContext;
        private IKREventTrackCallback _eventTrackCallback;

        private KRDownloadDispatcher _downloadDispatcher;
        /// <summary>
        /// The closure built in Enqueue that records one test result and advances to the next CDN.
        /// It is kept in a field so the lambda can pass itself on to the next
        /// StartCDNSelectDownload call.
        /// </summary>
        private CDNSelectDownloadCallback callback;

        private readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRCDNDownloadTask>();
        /// <summary>
        /// Per-URL retry budget, which StartFormalDownload scales by the number of URLs; the
        /// constructor argument replaces this initializer.
        /// </summary>
        private int _maxRetryCount = int.MaxValue;
        /// <summary>
        /// Copies the inputs and records each URL's position in the caller's order before
        /// reordering. It then sizes the aggregation list with one zero per CDN.
        /// </summary>
        public KRCDNDownloadTask(string id,
            List<KRCdnConfig> cdnConfigList,
            List<KRDownloadInfo> downloadInfoList,
            string tag,
            int maxRetryCount,
            string basePath,
            string baseDestPath,
            long readBlockTimeout,
            long cdnSelectTestDuration)
        {
            this._cdnConfigList = cdnConfigList;
            this._basePath = basePath;
            this._baseDestPath = baseDestPath;
            this._downloadInfoList = downloadInfoList;
            this._maxRetryCount = maxRetryCount;
            this._readBlockTimeout = readBlockTimeout;
            this._cdnSelectTestDuration = cdnSelectTestDuration;
            Id = id;

            for (int i = 0; i < cdnConfigList.Count; i++)
            {
                // TryAdd keeps the first position when two configs share a URL, so a duplicated
                // URL maps to its earlier index.
                _cdnOriginalIndexMap.TryAdd(cdnConfigList[i].Url, i);
            }

            // Runs after the index map is filled, so the map reflects the order the caller
            // supplied rather than the reordered one.
            ShufferCdnConfigList();

            // One zero slot per CDN; OnDownloadStateChanged indexes this list with the same j it
            // uses for _cdnConfigList.
            _cdnDownloadAggregation = new List<long>();
            foreach (var _ in cdnConfigList)
            {
                _cdnDownloadAggregation.Add(0);
            }
        }

        public void SetCdnScoreCfg(string cdnScoreCfg)
        {
            this._cdnScoreCfg = cdnScoreCfg;
        }

        public void SetCdnSelectSkipSize(long cdnSelectSkipSize)
        {
            this._cdnSelectSkipSize = cdnSelectSkipSize;
        }

        /// <summary>
        /// Factory passed to KRCdnScoreSelector.Select. Remaining bytes come from the current task
        /// (the last test task at that point) and are converted to KB, e.g. 3,145,728 bytes gives
        /// 3072.0. With no task, both values stay 0. The network type argument is always 0.
        /// </summary>
        private KRCdnScoreContext CreateCdnScoreContext()
        {
            long remainSize = 0;
            int remainFileCount = 0;
            if (_multiDownloadTask != null)
            {
                (remainSize, remainFileCount) = _multiDownloadTask.GetRemainDownloadInfo();
            }
            var remainSizeKb = remainSize / 1024.0;
            _logger.LogInformation($"CDN Score Context, RemainSize(KB): {remainSizeKb}, FileCount: {remainFileCount}, NetworkType: {0}");
            return new KRCdnScoreContext(remainSizeKb, remainFileCount, 0);
        }

        /// <summary>
        /// Maps a config back to its position in the caller's list, so test results carry the
        /// original numbering. Falls back to the given index when the URL was never recorded.
        /// </summary>
        private int GetOriginalCdnIndex(KRCdnConfig cdnConfig, int fallbackIndex)
        {
            if (!_cdnOriginalIndexMap.TryGetValue(cdnConfig.Url, out var index))
            {
                return fallbackIndex;
            }

            return index;
        }

        public void SetDownloadDispatcher(KRDownloadDispatcher downloadDispatcher)
        {
            this._downloadDispatcher = downloadDispatcher;
        }

        /// <summary>
        /// With a null dictionary, every tracking report here except the read-block-timeout one is
        /// skipped, and GetTrackExtInfo returns defaults. The event tracker for download tasks
        /// exists only when a game context is supplied.
        /// </summary>
        public void SetExtInfos(Dictionary<string, object> trackExtInfos, KRTrackGameContext trackGameContext = null)
        {
            this._trackExtInfos = trackExtInfos;
            this._trackGameContext = trackGameContext;
            this._eventTrackCallback = trackGameContext == null ? null : new LauncherDownloadEventTracker(trackGameContext);
        }

        /// <summary>
        /// Replaces _cdnConfigList with a new list holding the same entries and reorders that copy,
        /// so the caller's list object keeps its order. The constructor enumerates that caller's
        /// list afterwards.
        /// </summary>
        private void ShufferCdnConfigList()
        {
            List<KRCdnConfig> rawCdnConfigList = this._cdnConfigList;
            _logger.LogInformation("Default CdnConfigList: " + string.Join(";", _cdnConfigList));
            this._cdnConfigList = new List<KRCdnConfig>();
            for (int i = 0; i < rawCdnConfigList.Count; i++)
            {
                this._cdnConfigList.Add(rawCdnConfigList[i]);
            }
            KRListUtils.ShufferList(this._cdnConfigList);
            _logger.LogInformation("Shuffer CdnConfigList: " + string.Join(";", _cdnConfigList));
        }

        public void SetDiskSpaceCalculationRatio(double diskSpaceCalculationRatio)
        {
            this._diskSpaceCalculationRatio = diskSpaceCalculationRatio;
        }

        /// <summary>
        /// Stored as an event and handed only to the formal download task; test tasks don't receive
        /// it.
        /// </summary>
        public void SetMd5CheckProgressCallback(EventHandler<KRDownloadMd5CheckProgressChangedEventArgs> md5CheckProgressChanged)
        {
            _md5CheckProgressChanged = md5CheckProgressChanged;
        }

        /// <summary>
        /// Invoked through the formal task's read-block-timeout callback. It reports the last
        /// reported progress percentage with the disk and download-type tags, and sends this even
        /// when no tracking info was set.
        /// </summary>
        private void OnReadBlockTimeout()
        {
            string downloadType = GetTrackExtInfo("download_type", "");
            string diskProperties = GetTrackExtInfo("disk_properties", "");
            KRTrackReport.Report(new KRTrackReportEvent(50400, "dev_download_read_block_timeout", new Dictionary<string, object>
            {
                { "disk_properties", diskProperties },
                { "download_type", downloadType},
                { "game_down_percentage", _lastReportProgress}
            }, _trackGameContext));
        }

        /// <summary>
        /// Starts or restarts the whole flow; Resume calls it again after a pause during testing.
        /// It resets the stopwatch and selection state and stores the caller's handlers. It then
        /// either goes straight to the formal download or begins testing _cdnConfigList[0],
        /// returning once the first task is queued; the rest proceeds through callbacks.
        /// </summary>
        public void Enqueue(EventHandler<KRDownloadProgressChangedEventArgs> downloadProgressChanged, EventHandler<KRDownloadStateChangedEventArgs> downloadStateChanged)
        {
            _downloadStopWatch.Restart();
            _selectCdnState = STATE_SELECT_CDN_IDLE;
            _state = KRDownloadState.DOWNLOADING;
            _syncContext = SynchronizationContext.Current ?? new SynchronizationContext();

            _downloadProgressChanged = downloadProgressChanged;
            _downloadStateChanged = downloadStateChanged;

            // 计算新增下载量的总大小
            long totalSize = _downloadInfoList.Sum(downloadInfo => downloadInfo.FileSize);

            // 小于阈值时跳过CDN选择测速流程，直接使用Select得到的主备CDN列表进行下载
            bool skipTest = KRCdnScoreSelector.ShouldSkipTest(totalSize, _cdnSelectSkipSize);
            if (skipTest)
            {
                // Marked complete before the formal download starts, so Pause and Stop treat it as
                // the formal phase.
                _selectCdnState = STATE_SELECT_CDN_COMPLETE;
                var directResult = KRCdnScoreSelector.SelectWithoutTest(_cdnConfigList);
                _logger.LogInformation($"CDN Select Skipped, TotalDownloadSize: {totalSize}, SkipSize: {_cdnSelectSkipSize}, Url: {directResult.PrimaryUrl}");
                // checkDiskSpace is true here because no test task ran to install the disk-space
                // check.
                StartFormalDownload(directResult.PrimaryUrl, new List<string>(directResult.BackUpUrls), true);
                return;
            }

            // 最优CDN选择逻辑
            int cdnCount = _cdnConfigList.Count;
            // Captured and advanced by the callback closure below; each incoming result is
            // attributed to the CDN at this index.
            int currentCdnIndex = 0;
            // Filled by KRCdnScoreSelector.Select, keyed by CDN URL, and read afterwards for
            // logging and the ChooseCDN report.
            var cdnTrackParams = new Dictionary<string, Dictionary<string, object>>();
            // Cleared because an Enqueue rerun from Resume rebuilds the results from scratch.
            _cdnTestResults.Clear();

            _logger.LogInformation("Start CDN Select Download");

            callback = (bool succ, long downloadBytes, long time) =>
            {
                // Drops results arriving after a pause or stop changed the state, or after
                // selection has finished.
                if (_selectCdnState != STATE_SELECT_CDN_TESTING)
                {
                    _logger.LogWarning("Current Select CDN State Not Testing, Skip Callback");
                    return;
                }
                _logger.LogInformation("callback Index: " + currentCdnIndex);
                var currentCdnConfig = _cdnConfigList[currentCdnIndex];
                _cdnTestResults.Add(new KRCdnTestResult(
                    currentCdnConfig,
                    GetOriginalCdnIndex(currentCdnConfig, currentCdnIndex),
                    downloadBytes,
                    time)
                );

                // Tests run one after another: each finished test starts the next CDN's test from
                // inside this callback. With three CDNs the index goes 0, 1, 2, and the result for
                // index 2 moves on to scoring.
                currentCdnIndex++;
                if (currentCdnIndex < cdnCount)
                {
                    StartCDNSelectDownload(_cdnConfigList[currentCdnIndex].Url,
                        (object sendor, KRDownloadProgressChangedEventArgs progressInfo) =>
                        {
                            OnDownloadProgressChanged(progressInfo);
                        },
                        callback
                    );
                }
                else
                {
                    // Set before scoring so any later result is rejected by the state check at the
                    // top of the callback.
                    _selectCdnState = STATE_SELECT_CDN_COMPLETE;
                    var selectResult = KRCdnScoreSelector.Select(
                        _cdnTestResults,
                        _cdnScoreCfg,
                        CreateCdnScoreContext,
                        cdnTrackParams);
                    LogCdnTestInfo(cdnTrackParams);
                    string bestUrl = selectResult.PrimaryUrl;
                    var backUpUrls = new List<string>(selectResult.BackUpUrls);
                    _logger.LogInformation(
                        $"CDN Select Result, Formula: {selectResult.Selected}, Reason: {selectResult.Reason}, Field: {selectResult.Field}, Detail: {selectResult.Detail}, Url: {bestUrl}");

                    // The ChooseCDN report is sent only when every CDN produced track parameters
                    // and the chosen URL is among them. With 3 CDNs but only 2 entries, for
                    // example, the params are logged as a warning instead.
                    if (_trackExtInfos != null && cdnTrackParams.Count == cdnCount && bestUrl != null && cdnTrackParams.ContainsKey(bestUrl))
                    {
                        // Flags the winning CDN inside its own entry, which then becomes part of
                        // the cdn_list array.
                        cdnTrackParams[bestUrl]["cdn_list_isChoose"] = "1";

                        var cdnList = new List<Dictionary<string, object>>();
                        foreach (var value in cdnTrackParams.Values)
                        {
                            cdnList.Add(value);
                        }

                        var trackParams = new Dictionary<string, object>
                        {
                            { "download_type", GetTrackExtInfo("download_type", "") },
                            { "cdn_list", cdnList },
                            { "choose_cdn", bestUrl }
                        };
                        KRCdnScoreSelector.AppendFormulaTrackParams(selectResult, trackParams);

                        KRTrackReport.Report(new KRTrackReportEvent(40313, "starter_game_down_begin_ChooseCDN", trackParams, _trackGameContext)
                        );
                    }
                    else
                    {
                        _logger.LogWarning($"check Track Event Params Fail, cdnTrackParams: {JsonUtils.SafeSerialize(cdnTrackParams)}, url: {bestUrl}, cdnCount: {cdnCount}");
                    }
                    // checkDiskSpace is false because the first test task already installed the
                    // disk check.
                    StartFormalDownload(bestUrl, backUpUrls, false);
                }
            };

            // With no CDNs, no test runs and the callback is never invoked; StartFormalDownload
            // receives a null URL and reports FAILED.
            if (cdnCount == 0)
            {
                _selectCdnState = STATE_SELECT_CDN_COMPLETE;
                StartFormalDownload(null, new List<string>(), false);
                return;
            }

            _selectCdnState = STATE_SELECT_CDN_TESTING;
            // Only the first test installs the disk-space check (last argument true); later tests
            // in the chain leave it off.
            StartCDNSelectDownload(_cdnConfigList[currentCdnIndex].Url,
                (object sendor, KRDownloadProgressChangedEventArgs progressInfo) =>
                {
                    OnDownloadProgressChanged(progressInfo);
                },
                callback,
                true
            );
        }

        /// <summary>
        /// Builds the real download task with the primary URL and failovers. It wires the
        /// dispatcher, MD5 callback, read timeout and optional disk check, then queues it with
        /// handlers that route into this class's own event processing. A null URL yields an
        /// immediate FAILED state with UNKNOWN error instead.
        /// </summary>
        private void StartFormalDownload(string url, List<string> backUpUrls, bool checkDiskSpace)
        {
            _logger.LogInformation($"Url: {url}" + ", Sort BackUpUrls: " + JsonUtils.SafeSerialize(backUpUrls));
            if (url == null)
            {
                var stateInfo = new KRDownloadStateChangedEventArgs(Id);
                stateInfo.State = KRDownloadState.FAILED;
                stateInfo.ErrorCode = KRDownloadError.UNKNOWN;
                stateInfo.ErrorMessage = "BaseUrl is Empty";
                OnDownloadStateChanged(stateInfo);
                return;
            }
            var builder = new KRMultiDownloadTaskBuilder(_downloadInfoList);
            builder.WithBaseUrl(url);
            builder.WithEventTrackCallback(_eventTrackCallback);

            builder.WithBackUpBaseUrls(backUpUrls);
            if (_basePath != null)
            {
                builder.WithBasePath(_basePath);
            }
            if (_baseDestPath != null)
            {
                builder.WithBaseDestPath(_baseDestPath);
            }
            // The retry budget spans every URL: maxRetryCount per URL times the number of URLs,
            // minus the first attempt. With maxRetryCount 3 and 2 backups: 3 * 3 - 1 = 8 retries.
            builder.WithMaxRetryCount(_maxRetryCount * (backUpUrls.Count + 1) - 1);
            // Replaces the test task reference, so handlers of any earlier test task now fail
            // their identity check.
            _multiDownloadTask = builder.Build();
            if (_downloadDispatcher != null)
            {
                _multiDownloadTask.SetDownloadDispatcher(_downloadDispatcher);
            }
            _multiDownloadTask.SetMd5CheckProgressCallback(_md5CheckProgressChanged);
            _multiDownloadTask.SetReadBlockTimeout(_readBlockTimeout);
            _multiDownloadTask.SetReadBlockTimeoutCallback(OnReadBlockTimeout);
            // 使用cdn选择时已经设置过磁盘空间，不再检查
            if (checkDiskSpace)
            {
                SetDiskSpaceCheck(_multiDownloadTask);
            }

            _multiDownloadTask.Enqueue((object sender, KRDownloadProgressChangedEventArgs progressInfo) =>
            {
                OnDownloadProgressChanged(progressInfo);
            }, (object sendor, KRDownloadStateChangedEventArgs stateInfo) =>
            {
                OnDownloadStateChanged(stateInfo);
            });
        }

        /// <summary>
        /// Installs a callback that the task invokes with the size it needs and whether the
        /// download has finished; returning true means space suffices. Does nothing when no
        /// destination path is set.
        /// </summary>
        private void SetDiskSpaceCheck(KRMultiDownloadTask multiDownloadTask)
        {
            if (_baseDestPath == null)
            {
                return;
            }
            var dir = _baseDestPath;
            multiDownloadTask.SetDiskSpaceCheckCallback((needSize, isDownloadFinish) =>
            {
                bool isSpaceEnough = true;
                try
                {
                    if (_trackExtInfos != null)
                    {
                        // Writes the unscaled required size into the caller's dictionary itself
                        // before reporting starter_game_down_begin.
                        _trackExtInfos["game_download_required_space"] = needSize;
                        KRTrackReport.Report(new KRTrackReportEvent(40312, "starter_game_down_begin", _trackExtInfos, _trackGameContext)
                        );
                    }
                    long? availableSize = KRDiskUtils.DiskAvailableSize(dir);
                    if (availableSize == null)
                    {
                        // An unknown free size counts as enough space.
                        return true;
                    }
                    // The ratio inflates the requirement only before the download finishes. A need
                    // of 1,000 bytes with ratio 1.5 becomes 1,500; with 2,000 bytes free, 500
                    // remain and the check passes.
                    if (!isDownloadFinish && _diskSpaceCalculationRatio > 0)
                    {
                        needSize = (long)(needSize * _diskSpaceCalculationRatio);
                    }

                    var leftSize = availableSize - needSize;
                    // Strictly greater: free space exactly equal to the requirement counts as not
                    // enough.
                    isSpaceEnough = leftSize > 0;
                }
                catch (Exception e)
                {
                    // A failure while reading disk info leaves isSpaceEnough true, so the callback
                    // reports enough space.
                    _logger.LogWarning($"Get DiskInfo Fail, Code: {e.HResult}, Message: {e.Message}");
                }

                return isSpaceEnough;
            });
        }

        /// <summary>
        /// Reports one CDN test: whether it ended without failure, the bytes received in this run
        /// and the elapsed milliseconds.
        /// </summary>
        private delegate void CDNSelectDownloadCallback(bool succ, long downloadBytes, long time);
        /// <summary>
        /// Selection phases: IDLE before Enqueue, TESTING while test tasks run, CANCELLED after
        /// Pause or Stop interrupts testing (Resume then restarts selection), and COMPLETE once
        /// scoring is skipped or done.
        /// </summary>
        private static readonly int STATE_SELECT_CDN_IDLE = 0;
        private static readonly int STATE_SELECT_CDN_TESTING = 1;
        private static readonly int STATE_SELECT_CDN_CANCELLED = 2;
        private static readonly int STATE_SELECT_CDN_COMPLETE = 3;

        /// <summary>
        /// Results appended in test order by the Enqueue callback and passed to
        /// KRCdnScoreSelector.Select.
        /// </summary>
        private readonly List<KRCdnTestResult> _cdnTestResults = new List<KRCdnTestResult>();
        /// <summary>
        /// Maps each URL to its index in the caller's original CDN order; filled once in the
        /// constructor.
        /// </summary>
        private readonly Dictionary<string, int> _cdnOriginalIndexMap = new Dictionary<string, int>();
        private int _selectCdnState = STATE_SELECT_CDN_IDLE;
        /// <summary>
        /// Runs one time-limited test download of the full file list against baseUrl, with no
        /// retries, no speed limit and chunk merging skipped. It reports at most one result through
        /// callback, on completion, failure or timer stop. A disk-full failure is forwarded as a
        /// state change instead, and no result is reported.
        /// </summary>
        private void StartCDNSelectDownload(string baseUrl, EventHandler<KRDownloadProgressChangedEventArgs> downloadProgressChanged, CDNSelectDownloadCallback callback, bool checkDiskSpace = false)
        {
            var builder = new KRMultiDownloadTaskBuilder(_downloadInfoList);
            builder.WithBaseUrl(baseUrl);
            builder.WithEventTrackCallback(_eventTrackCallback);
            if (_basePath != null)
            {
                builder.WithBasePath(_basePath);
            }
            if (_baseDestPath != null)
            {
                builder.WithBaseDestPath(_baseDestPath);
            }
            builder.WithMaxRetryCount(0);
            var multiDownloadTask = builder.Build();
            multiDownloadTask.SetDownloadDispatcher(_downloadDispatcher);
            multiDownloadTask.DisableSpeedLimit();
            // Becomes the current task. The handlers below compare against this field, so once a
            // later task or a pause replaces it, this test's events are ignored.
            this._multiDownloadTask = multiDownloadTask;
            _logger.LogInformation("Current CDN Test Task: " + _multiDownloadTask?.Id);
            multiDownloadTask.SetSkipMergeChunk(true);

            // 使用cdn选择时已经设置过磁盘空间，不再检查
            if (checkDiskSpace)
            {
                SetDiskSpaceCheck(multiDownloadTask);
            }

            KRDownloadState state = KRDownloadState.IDLE;
            KRDownloadProgressChangedEventArgs progressInfo = null;
            // Keeps the latest progress so the bytes received in this run can be read when the
            // test ends, and still forwards each update to the caller's progress path.
            var progressChanged = new EventHandler<KRDownloadProgressChangedEventArgs>((object sendor, KRDownloadProgressChangedEventArgs _progressInfo) =>
            {
                progressInfo = _progressInfo;
                downloadProgressChanged?.Invoke(sendor, _progressInfo);
            });

            // Guards the result so that whichever of completion, failure or timeout comes first is
            // the only one reported.
            bool isDownloadFinished = false;
            long currentTimeMillis = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            var stateChangedHandler = new EventHandler<KRDownloadStateChangedEventArgs>((object sendor, KRDownloadStateChangedEventArgs stateInfo) =>
            {
                state = stateInfo.State;
                _logger.LogInformation("CDN Test Download State Changed: " + stateInfo.State + ", Id: " + stateInfo.TaskId + ", isDownloadFinished: " + isDownloadFinished);
                if (state == KRDownloadState.COMPLETE)
                {
                    if (!isDownloadFinished && this._multiDownloadTask == multiDownloadTask)
                    {
                        isDownloadFinished = true;
                        long diffTime = DateTimeOffset.Now.ToUnixTimeMilliseconds() - currentTimeMillis;
                        // Bytes come from the last progress event; with no progress yet, the test
                        // counts 0 bytes.
                        long downloadBytes = progressInfo == null ? 0 : progressInfo.DownloadedBytesSizeThisTime;
                        _logger.LogInformation("Download Complete When CDN Test !!!");
                        callback?.Invoke(true, downloadBytes, diffTime);
                    }
                }
                else if (state == KRDownloadState.FAILED || state == KRDownloadState.CANCELED)
                {
                    // 禁止取消测速到触发这里
                    if (!isDownloadFinished && this._multiDownloadTask == multiDownloadTask)
                    {
                        isDownloadFinished = true;
                        // 磁盘满时处理
                        if (stateInfo.CSharpErrorCode == KRRetryHelper.ERROR_DISK_FULL)
                        {
                            // A full disk goes to the caller through the normal state path and the
                            // selection callback is not invoked, so no further CDN is tested.
                            OnDownloadStateChanged(stateInfo);
                            return;
                        }
                        long diffTime = DateTimeOffset.Now.ToUnixTimeMilliseconds() - currentTimeMillis;
                        long downloadBytes = progressInfo == null ? 0 : progressInfo.DownloadedBytesSizeThisTime;
                        _logger.LogInformation("CDN Test Download Failed, Message: " + stateInfo.ErrorMessage);
                        // A failed test still yields a result, with succ false and whatever bytes
                        // arrived before the failure.
                        callback?.Invoke(false, downloadBytes, diffTime);
                    }
                }
            });

            // The interval is in milliseconds; the handler stops the timer on its first tick, so
            // it fires once.
            var timer = new System.Timers.Timer(_cdnSelectTestDuration);
            long timerStart = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            timer.Elapsed += (object s, ElapsedEventArgs e) =>
            {
                _logger.LogInformation("Timer Diff Time: " + (DateTimeOffset.Now.ToUnixTimeMilliseconds() - timerStart));
                try
                {
                    timer.Stop();
                }
                catch (Exception ex)
                {
                    _logger.LogError($"Stop Timer Fail, ErrorCode: {ex.HResult}, ErrorMessage: {ex.Message}");
                }
                if (!isDownloadFinished && this._multiDownloadTask == multiDownloadTask)
                {
                    long diffTime = DateTimeOffset.Now.ToUnixTimeMilliseconds() - currentTimeMillis;
                    _logger.LogInformation("Timer TimeOut, Stop CDN Test Download");
                    // Stop is asynchronous, so the result is delivered from its completion
                    // callback. The guard is checked again there because completion or a pause may
                    // have happened in between.
                    multiDownloadTask.Stop(() =>
                    {
                        if (!isDownloadFinished && this._multiDownloadTask == multiDownloadTask)
                        {
                            isDownloadFinished = true;
                            var downloadBytes = progressInfo == null ? 0 : progressInfo.DownloadedBytesSizeThisTime;
                            _logger.LogInformation("CDN Test Finish, Url: " + baseUrl + ", DownloadSize: " + downloadBytes);
                            _logger.LogInformation("Stop ThreadId: " + Thread.CurrentThread.ManagedThreadId);
                            // A timed-out test counts as a success, with the elapsed time taken
                            // when the timer fired, not when the stop completed.
                            callback?.Invoke(true, downloadBytes, diffTime);
                        }
                    });
                }
                else
                {
                    _logger.LogInformation("CDN Test Download's State Is Finished, skip call stop");
                }
            };
            timer.Enabled = true;
            _logger.LogInformation("ThreadId: " + Thread.CurrentThread.ManagedThreadId);
            multiDownloadTask.Enqueue(progressChanged, stateChangedHandler);
        }

        /// <summary>
        /// During testing this returns the current test task's value. It returns 0 when no task
        /// exists, e.g. before Enqueue or after a pause in testing.
        /// </summary>
        public long GetNeedDiskSize()
        {
            if (this._multiDownloadTask != null)
            {
                return this._multiDownloadTask.GetNeedDiskSize();
            }

            return 0;
        }
        /// <summary>
        /// Reflects the current task, which is a test task during selection; returns false when
        /// there is no task.
        /// </summary>
        public bool IsDownloadFinish()
        {
            if (_multiDownloadTask != null)
            {
                return _multiDownloadTask.IsDownloadFinish();
            }

            return false;
        }

        /// <summary>
        /// During testing, a pause abandons the current test: the task is stopped and dropped,
        /// selection becomes CANCELLED, and PAUSED is reported at once. Resume later reruns
        /// selection. In the formal phase the task is only paused.
        /// </summary>
        public void Pause()
        {
            _logger.LogInformation("Stop CDN Select Task: " + _multiDownloadTask?.Id);
            _downloadStopWatch.Stop();
            if (this._selectCdnState == STATE_SELECT_CDN_TESTING)
            {
                this._selectCdnState = STATE_SELECT_CDN_CANCELLED;
                _multiDownloadTask?.Pause();
                _multiDownloadTask?.Stop(() =>
                {
                    _logger.LogInformation("Stop CDN Select Task Callback");
                });
                // Clearing the reference makes the stopped task's late events fail the identity
                // check in StartCDNSelectDownload.
                this._multiDownloadTask = null;

                OnDownloadStateChanged(new KRDownloadStateChangedEventArgs(Id)
                {
                    State = KRDownloadState.PAUSED,
                    ErrorCode = KRDownloadError.NO_ERROR,
                    ErrorMessage = ""
                });
                return;
            }
            _multiDownloadTask?.Pause();
        }

        public delegate void CallbackDelegate();
        /// <summary>
        /// Stops the current task and invokes callback once it has stopped, or immediately when
        /// there is none. A stop during testing marks selection CANCELLED, so the Enqueue callback
        /// drops any late result.
        /// </summary>
        public void Stop(CallbackDelegate callback)
        {
            _downloadStopWatch.Stop();
            if (this._selectCdnState == STATE_SELECT_CDN_TESTING)
            {
                this._selectCdnState = STATE_SELECT_CDN_CANCELLED;
            }
            if (this._multiDownloadTask == null)
            {
                callback.Invoke();
            }
            this._multiDownloadTask?.Stop(() =>
            {
                callback.Invoke();
            });
        }
        /// <summary>
        /// After a pause during testing, reruns Enqueue with the stored handlers, which restarts
        /// selection from the first CDN; otherwise resumes the current task.
        /// </summary>
        public void Resume()
        {
            _downloadStopWatch.Start();
            if (this._selectCdnState == STATE_SELECT_CDN_CANCELLED)
            {
                _logger.LogInformation("Restart Task");
                Enqueue(_downloadProgressChanged, _downloadStateChanged);
                return;
            }
            _logger.LogInformation("Resume Task: " + _multiDownloadTask?.Id);
            _multiDownloadTask?.Resume();
        }

        #region 进度缓存
        /// <summary>
        /// Percentage of the last starter_game_down_begin_process report; also sent with the
        /// read-block-timeout report.
        /// </summary>
        private int _lastReportProgress;
        /// <summary>
        /// Last whole percentage seen; progress tracking runs only when this integer changes.
        /// </summary>
        private int _lastCacheProgress;
        #endregion

        /// <summary>
        /// Central state path for both test and formal tasks. It records the state, notifies the
        /// caller and stops the stopwatch on terminal states. On COMPLETE it also totals bytes per
        /// CDN and sends the end report.
        /// </summary>
        private void OnDownloadStateChanged(KRDownloadStateChangedEventArgs stateInfo)
        {
            _state = stateInfo.State;
            _downloadStateChanged?.Invoke(this, stateInfo);
            if (_state == KRDownloadState.FAILED || _state == KRDownloadState.COMPLETE || _state == KRDownloadState.CANCELED)
            {
                _downloadStopWatch?.Stop();
            }
            if (_state == KRDownloadState.COMPLETE)
            {
                // Reads the sub-tasks of whatever task is current at this moment, which is the one
                // whose per-CDN totals are computed.
                ArrayList downloadTasks = _multiDownloadTask.DownloadTasks;
                if (downloadTasks != null)
                {
                    // 分片下载时计算分片所属的CDN
                    for (int i = 0; i < downloadTasks.Count; i++)
                    {
                        string url = string.Empty;
                        long fileSize = 0;
                        if (downloadTasks[i] is KRChunkDownloadTask)
                        {
                            KRChunkDownloadTask task = (KRChunkDownloadTask)downloadTasks[i];
                            url = task.Url;
                            fileSize = task.FileSize;
                        }
                        else if (downloadTasks[i] is KRDownloadTask)
                        {
                            KRDownloadTask task = (KRDownloadTask)downloadTasks[i];
                            url = task.Url;
                            fileSize = task.FileSize;
                        }
                        int j = 0;
                        while (j < this._cdnConfigList.Count)
                        {
                            KRCdnConfig cdnConfig = _cdnConfigList[j];
                            // Attribution is by prefix: each sub-task URL is credited to the first
                            // CDN whose base URL it starts with, and a URL matching none adds
                            // nothing. A sub-task URL beginning with the second CDN's base URL
                            // adds its FileSize to slot 1.
                            if (url.StartsWith(cdnConfig.Url))
                            {
                                this._cdnDownloadAggregation[j] += fileSize;
                                break;
                            }
                            j += 1;
                        }
                    }
                }

                if (_trackExtInfos != null)
                {
                    var (version, targetVersion) = GetTrackVersions();
                    var downloadType = GetTrackExtInfo("download_type", "");
                    var diskProperties = GetTrackExtInfo("disk_properties", "");
                    // Total time comes from UpdateWatch's cache, keyed by download type, versions,
                    // cache directory and bundle name, which OnDownloadProgressChanged keeps
                    // updated.
                    long totalConsumingTime = UpdateWatch.GetDownloadingConsumingTime(downloadType, version, targetVersion, GetTrackExtInfo("_cache_dir_path", ""), GetTrackExtInfo("_bundle_name", "default"));
                    var cdnDownloadInfos = new List<Dictionary<string, object>>();
                    for (int i = 0; i < this._cdnConfigList.Count; i++)
                    {
                        // CDNs with no attributed bytes are left out of download_size_detail.
                        if (_cdnDownloadAggregation[i] > 0)
                        {
                            var cdnDownloadInfo = new Dictionary<string, object>();
                            cdnDownloadInfo["download_cdn_url"] = _cdnConfigList[i].Url;
                            cdnDownloadInfo["download_cdn_size"] = _cdnDownloadAggregation[i];
                            cdnDownloadInfos.Add(cdnDownloadInfo);
                        }
                    }
                    KRTrackReport.Report(new KRTrackReportEvent(40316, "starter_game_down_end", new Dictionary<string, object>
                        {
                            { "disk_properties", diskProperties },
                            { "download_type", downloadType},
                            { "time_consuming_process", totalConsumingTime },
                            { "download_size_detail", cdnDownloadInfos }
                        }, _trackGameContext)
                    );
                }
            }
        }

        // 处理文件下载进度的变化
        private void OnDownloadProgressChanged(KRDownloadProgressChangedEventArgs progressInfo)
        {
            // Progress is discarded while paused, including for the caller.
            if (_state == KRDownloadState.PAUSED)
            {
                return;
            }

            if (_trackExtInfos != null)
            {
                // Truncated to an integer, so 37.9% counts as 37.
                int progress = (int)progressInfo.ProgressPercentage;
                if (_lastCacheProgress != progress)
                {
                    _lastCacheProgress = progress;
                    var (version, targetVersion) = GetTrackVersions();
                    var downloadType = GetTrackExtInfo("download_type", "");
                    var diskProperties = GetTrackExtInfo("disk_properties", "");
                    // 进度的耗时缓存
                    var cacheDirPath = GetTrackExtInfo("_cache_dir_path", "");
                    var bundleName = GetTrackExtInfo("_bundle_name", "default");

                    // Adds the time since the last percentage change to the cached total, then
                    // restarts the stopwatch so each interval is counted once.
                    UpdateWatch.UpdateDownloadingConsumingCache(downloadType, version, targetVersion, _downloadStopWatch.ElapsedMilliseconds, cacheDirPath, bundleName);
                    long totalConsumingTime = UpdateWatch.GetDownloadingConsumingTime(downloadType, version, targetVersion, cacheDirPath, bundleName);
                    _downloadStopWatch.Restart();
                    long remainTime = KRUpdateProgressInfo.MAX_REMAINING_TIME; /* 单位：秒 */
                    if (progressInfo.BytesPerSecondSpeed > 0)
                    {
                        // Seconds left equal remaining bytes divided by bytes per second, e.g.
                        // 200,000,000 bytes left at 10,000,000 B/s gives 20. Without a positive
                        // speed, the maximum constant is kept.
                        remainTime = (long)((progressInfo.TotalBytesToReceive - progressInfo.ReceivedBytesSize) / progressInfo.BytesPerSecondSpeed);
                    }
                    // 10%, 20%... 记录一次
                    if (progress % 10 == 0 || progress - _lastReportProgress > 10 || progress > 90)
                    {
                        _lastReportProgress = progress;
                        KRTrackReport.Report(new KRTrackReportEvent(40315, "starter_game_down_begin_process", new Dictionary<string, object>
                        {
                            { "disk_properties", diskProperties },
                            { "download_type", downloadType},
                            { "game_down_percentage", progress},
                            { "game_down_speed", (long)progressInfo.BytesPerSecondSpeed },
                            { "game_down_timeLeft", remainTime },
                            { "time_consuming_process", totalConsumingTime.ToString() ?? ""}
                        }, _trackGameContext)
                        );
                    }
                }
            }
            // The caller is notified on every non-paused progress event, whether or not tracking
            // ran.
            _downloadProgressChanged?.Invoke(this, progressInfo);
        }

        /// <summary>
        /// Returns the entry's string form, or defaultValue when tracking info is absent, the key
        /// is missing or its value is null.
        /// </summary>
        private string GetTrackExtInfo(string key, string defaultValue = "")
        {
            if (_trackExtInfos == null)
            {
                return defaultValue;
            }
            return _trackExtInfos.TryGetValue(key, out object value) ? (value?.ToString() ?? defaultValue) : defaultValue;
        }

        /// <summary>
        /// Each part is an empty string when the context or its aggregated version is missing.
        /// </summary>
        private (string version, string targetVersion) GetTrackVersions()
        {
            var aggregatedVersion = _trackGameContext?.AggregatedVersion;
            return (aggregatedVersion?.Version ?? "", aggregatedVersion?.TargetVersion ?? "");
        }

        /// <summary>
        /// Logs, for each CDN with track parameters, its speed and score next to the config's K1, P
        /// and K2; URLs not in _cdnConfigList are skipped.
        /// </summary>
        private void LogCdnTestInfo(Dictionary<string, Dictionary<string, object>> cdnTrackParams)
        {
            var configMap = new Dictionary<string, KRCdnConfig>();
            foreach (var config in _cdnConfigList)
            {
                configMap[config.Url] = config;
            }
            foreach (var entry in cdnTrackParams)
            {
                if (configMap.TryGetValue(entry.Key, out var config))
                {
                    _logger.LogInformation($"CDN Test Info, Url: {entry.Key},  S * K1 - P * K2 = {entry.Value["cdn_list_speed"]} * {config.K1} - {config.P} * {config.K2}, Value: {entry.Value["cdn_list_value"]}");
                }
            }
        }

        /// <summary>
        /// Measures time between progress changes for UpdateWatch. Enqueue and Resume start it;
        /// Pause, Stop and terminal states stop it.
        /// </summary>
        private readonly Stopwatch _downloadStopWatch = new Stopwatch();
        /// <summary>
        /// Holds the caller's handlers saved by Enqueue, so Resume can rerun selection with the
        /// same handlers.
        /// </summary>
        private event EventHandler<KRDownloadProgressChangedEventArgs> _downloadProgressChanged;
        private event EventHandler<KRDownloadStateChangedEventArgs> _downloadStateChanged;
        private event EventHandler<KRDownloadMd5CheckProgressChangedEventArgs> _md5CheckProgressChanged;
    }
}
