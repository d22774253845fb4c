/*
 * Moves the files listed in a set of move records from their base directories into one destination
 * directory on a background task. A file is moved only when its record does not already mark it as
 * moved, and each success is marked in the record, so a record reused in a later Run skips files
 * already done. Move failures do not stop the loop. After the loop, the files moved in this run
 * are merged into the destination's local resource record. Then optional tracking events are
 * reported, and the single result callback and the throttled progress callback are posted to the
 * synchronization context captured by Run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using KRLogModule;
using KRResources;
using KRSharedUtils;
using KRTrackReportModule;
using MineVan.KRTrack;

namespace KRResources
{
    /// <summary>
    /// 一组待迁移文件及其所在的基础目录，并记录每个文件的迁移结果。
    /// </summary>
    public class KRMoveFileRecord
    {
        public List<KRFileInfo> MoveFileInfos { get; set; }
        public string BasePath { get; set; }

        /// <summary>
        /// Maps each relative path to whether it has been moved; every listed file starts as false.
        /// </summary>
        private Dictionary<string, bool> _moveFileRecordMap { get; set; } = new Dictionary<string, bool>();

        public KRMoveFileRecord(string basePath, List<KRFileInfo> moveFileInfos)
        {
            BasePath = basePath;
            MoveFileInfos = moveFileInfos;
            foreach (var fileInfo in moveFileInfos)
            {
                // Dictionary.Add throws on a repeated path, so a record cannot list the same
                // relative path twice.
                _moveFileRecordMap.Add(fileInfo.Path, false);
            }
        }

        public void UpdateMoveFileRecord(string filePath, bool moveResult)
        {
            // The indexer also adds a path that was not listed in the constructor.
            _moveFileRecordMap[filePath] = moveResult;
        }

        public bool GetMoveFileResult(string filePath)
        {
            // An unknown path reads as not moved.
            return _moveFileRecordMap.ContainsKey(filePath) && _moveFileRecordMap[filePath];
        }
    }

    /// <summary>
    /// 文件移动任务类，用于执行文件移动操作（把各 pack 的产物目录合并到 gameDir）。
    /// </summary>
    public class KRMoveFileTask
    {
        private List<KRMoveFileRecord> _moveFileRecords;
        private string _destPath;
        private SynchronizationContext _syncContext;
        private MoveFileResultCallback _moveFileResultCallback;
        private MoveFileProgressCallback _moveFileProgressCallback;
        /// <summary>
        /// Run replaces this source, so Cancel reaches a running move only when called after Run
        /// has started.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRMoveFileTask>();
        private Dictionary<string, object> _trackExtInfos;
        private KRTrackGameContext _trackGameContext;
        private Stopwatch _moveFileCostTimeWatch = new Stopwatch();
        /// <summary>
        /// Defaults to zero. A progress event then fires whenever at least one millisecond has
        /// passed since the last one.
        /// </summary>
        private long _progressNotifyIntervalMillis;
        private long _lastNotifyProgressTime;
        private int _lastNotifyState = -1;
        private int _lastNotifyProgress;

        public delegate void MoveFileResultCallback(bool success, int errorCode, string errorMessage, string currentFilePath);

        public delegate void MoveFileProgressCallback(long completedSize, long totalSize);

        public KRMoveFileTask(string destPath, List<KRMoveFileRecord> moveFileRecords, MoveFileResultCallback moveFileResultCallback, MoveFileProgressCallback moveFileProgressCallback = null)
        {
            _destPath = destPath;
            _moveFileRecords = moveFileRecords;
            _moveFileResultCallback = moveFileResultCallback;
            _moveFileProgressCallback = moveFileProgressCallback;
        }

        /// <summary>
        /// Callbacks are posted to the caller's synchronization context when there is one. The
        /// plain SynchronizationContext used otherwise posts to the thread pool.
        /// </summary>
        public void Run()
        {
            _syncContext = SynchronizationContext.Current;
            // 如果没有同步上下文，创建一个简单的同步上下文
            if (_syncContext == null)
                _syncContext = new SynchronizationContext();
            _cts = new CancellationTokenSource();

            _logger.LogInformation($"Call KRMoveFileTask Run");

            Task.Run(() =>
            {
                // Tracking is reported only when SetExtInfos was called before Run; the stopwatch
                // is restarted here to time just the move phase.
                if (_trackExtInfos != null)
                {
                    _moveFileCostTimeWatch.Stop();
                    _moveFileCostTimeWatch.Restart();
                    KRTrackReport.Report(new KRTrackReportEvent(40323, "starter_game_down_migrateFiles_begin",
                        _trackExtInfos,
                        _trackGameContext));
                }
                _logger.LogInformation("Start Move File");
                long totalFileCount = 0;
                long moveFileCount = 0;
                // Total counts only files not yet marked as moved. For example, 10 listed files
                // with 3 already done gives a total of 6.
                for (int r = 0; r < _moveFileRecords.Count; r++)
                {
                    KRMoveFileRecord moveFileRecord = _moveFileRecords[r];
                    for (int i = 0; i < moveFileRecord.MoveFileInfos.Count; i++)
                    {
                        KRFileInfo fileInfo = moveFileRecord.MoveFileInfos[i];
                        if (!moveFileRecord.GetMoveFileResult(fileInfo.Path))
                        {
                            totalFileCount += 1;
                        }
                    }
                }
                Exception moveException = null;
                KRFileInfo failFileInfo = null;
                List<KRFileInfo> importedFileInfos = new List<KRFileInfo>();
                for (int r = 0; r < _moveFileRecords.Count; r++)
                {
                    KRMoveFileRecord moveFileRecord = _moveFileRecords[r];
                    for (int i = 0; i < moveFileRecord.MoveFileInfos.Count; i++)
                    {
                        if (_cts.IsCancellationRequested)
                        {
                            // Cancellation returns at once, without saving the resource record or
                            // posting a result callback.
                            return;
                        }
                        KRFileInfo fileInfo = moveFileRecord.MoveFileInfos[i];
                        if (!moveFileRecord.GetMoveFileResult(fileInfo.Path))
                        {
                            string sourceFilePath = PathUtils.Combine(moveFileRecord.BasePath, fileInfo.Path);
                            string destFilePath = PathUtils.Combine(_destPath, fileInfo.Path);
                            try
                            {
                                // The test hook runs before every move; an exception it throws is
                                // handled like a failed move.
                                BeforeMoveFileForTest?.Invoke(sourceFilePath);
                                KRSharedUtils.FileUtils.Move(sourceFilePath, destFilePath);
                                moveFileCount += 1;
                                OnMoveProgressChanged(moveFileCount, totalFileCount);
                                moveFileRecord.UpdateMoveFileRecord(fileInfo.Path, true);
                                importedFileInfos.Add(fileInfo);
                            }
                            catch (Exception e)
                            {
                                // A later error replaces the stored one, unless the stored error
                                // is a file-missing error; that one is kept and later errors are
                                // only logged. The loop goes on to the remaining files in every
                                // case.
                                if (moveException != null && moveException.HResult == KRUpdateResult.ERROR_CODE_FILE_MISSING)
                                {
                                    _logger.LogInformation($"Move File Has Fail, Because File Not Exists, A New Exception Occur, ErrorMessage: {e.Message}, ErrorCode: {e.HResult}, Path: {fileInfo.Path}");
                                }
                                else
                                {
                                    moveException = e;
                                    failFileInfo = fileInfo;
                                }
                            }
                        }
                        else
                        {
                            // Files skipped as already moved still report the current count. When
                            // the total is zero, each skipped file meets completed == total and
                            // forces a notification.
                            OnMoveProgressChanged(moveFileCount,
                                totalFileCount);
                        }
                    }

                }
                // 即使部分文件未能导入，也要把已经导入的文件写进下载记录，
                // 否则后续重启看到记录缺失会把已导入的文件当成需要重新下载的资源。
                string gameDownloadRecordPath = PathUtils.Combine(_destPath, KRResourceConfig.LOCAL_INDEX_FILE_NAME);
                // The local record is created from this run's imported files when none exists yet,
                // and otherwise updated with them.
                KRGameResourceRecord gameDownloadRecordData = KRGameResourceRecord.Get(gameDownloadRecordPath);
                if (gameDownloadRecordData == null)
                {
                    gameDownloadRecordData = new KRGameResourceRecord
                    {
                        Resource = importedFileInfos
                    };
                }
                else
                {
                    gameDownloadRecordData.UpdateResource(importedFileInfos);
                }
                KRGameResourceRecord.Save(gameDownloadRecordData, gameDownloadRecordPath);

                _logger.LogInformation($"Move File All Complete, Result: {moveException == null}");
                if (_trackExtInfos != null && _moveFileCostTimeWatch.IsRunning)
                {
                    _moveFileCostTimeWatch.Stop();
                    KRTrackReport.Report(new KRTrackReportEvent(40324, "starter_game_down_migrateFiles_end",
                    new Dictionary<string, object>
                    {
                        { "download_type", _trackExtInfos["download_type"] ?? "" },
                        { "disk_properties", _trackExtInfos["disk_properties"] ?? "" },
                        { "time_consuming_process", _moveFileCostTimeWatch == null ? "0" : $"{_moveFileCostTimeWatch.ElapsedMilliseconds}" },
                    },
                    _trackGameContext));
                }
                // Exactly one result callback is posted per completed Run: success with code 0, or
                // the kept exception's HResult and message with the failed file's path.
                if (moveException == null)
                {
                    _logger.LogInformation("Move File All Success");
                    _syncContext?.Post(o => _moveFileResultCallback.Invoke(true, 0, "", null), null);
                    return;
                }

                _logger.LogInformation($"Move File Error, ErrorCode: {moveException.HResult}, ErrorMessage: {moveException.Message}");
                _syncContext?.Post(o =>
                {
                    _logger.LogInformation($"Move File Fail, Path is {failFileInfo?.Path}");
                    _moveFileResultCallback.Invoke(false, moveException.HResult, moveException.Message, failFileInfo?.Path);
                }, null);
            });
        }

        public void SetExtInfos(Dictionary<string, object> trackExtInfos, KRTrackGameContext trackGameContext = null)
        {
            _trackExtInfos = trackExtInfos;
            _trackGameContext = trackGameContext;

        }

        public void SetProgressNotifyIntervalMillis(long progressNotifyIntervalMillis)
        {
            _progressNotifyIntervalMillis = progressNotifyIntervalMillis;
        }

        public void Cancel()
        {
            _cts.Cancel();
        }

        private void OnMoveProgressChanged(long completedCount, long totalCount)
        {
            // Notifies when more than the interval has passed since the last notification, or on
            // the final file. For example, with an interval of 500, a last notification at 1000
            // and now at 1400, only completed == total still fires.
            long currTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();

            if ((currTime - _lastNotifyProgressTime > _progressNotifyIntervalMillis) ||
                completedCount == totalCount)
            {
                if (_moveFileProgressCallback != null)
                {
                    _syncContext?.Post(o => _moveFileProgressCallback.Invoke(completedCount, totalCount), null);
                }
                // The timestamp advances even when no progress callback is set, so the throttling
                // stays the same.
                _lastNotifyProgressTime = currTime;
            }
        }

        public static Action<string> BeforeMoveFileForTest;
    }
}
