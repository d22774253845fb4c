/*
 * Verifies downloaded resource files under a base folder against their expected metadata, running
 * on a background task and reporting through callbacks posted to the caller's
 * SynchronizationContext. Run performs up to three passes in order. First it checks the existence
 * and size of each non-whitelisted file, then the full MD5 of each listed key file, then a
 * random-chunk or whole-file MD5 that can skip files whose last write time matches a cached value.
 * A once-per-second timer reports elapsed time as progress and, at the timeout, cancels the shared
 * CancellationTokenSource. A failing check stops the timer, cancels that source and reports
 * failure, and the final block reports success only if nothing cancelled the run.
 */
using KRLogModule;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;

namespace KRResources
{
    /// <summary>
    /// After the first result is delivered, _resultCallback is null, so results posted by a later
    /// Run on the same instance reach no callback.
    /// </summary>
    public class KRFileChunkCheckTask
    {
        /// <summary>
        /// Receives elapsed seconds over the timeout as a percentage on each timer tick, or 100
        /// when all checks pass.
        /// </summary>
        public delegate void FileChunkCheckProgressCallback(int progressPercent);
        /// <summary>
        /// success is true both on a clean finish and on timeout (errMessage "TimeOut"). On failure
        /// errCode is a KRResourceError code or an exception HResult, and path is the offending
        /// relative path.
        /// </summary>
        public delegate void FileChunkCheckResultCallback(bool success,
            int errCode, string errMessage, string path);

        private readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRFileChunkCheckTask>();

        /*
         * Timeout
         */
        private int _timeOut = 10;

        /*
         * Check Switch
         */
        private bool _fileChunkCheckSwitch = true;
        /// <summary>
        /// When on, the first pass requires each non-whitelisted file to exist with exactly the
        /// expected byte length.
        /// </summary>
        private bool _fileSizeCheckSwitch = true;
        /// <summary>
        /// When on, the chunk pass skips files whose last write time in Unix milliseconds equals
        /// the cached value, and the cache file is rewritten afterwards.
        /// </summary>
        private bool _fileModifyTimeCheckSwitch = true;

        /*
         * Config
         */
        private string _fileCheckWhiteListConfig = "";

        /*
         * Res Info
         */
        private List<string> _keyFileCheckList = null;
        /// <summary>
        /// Each entry's relative Path is combined with _baseDestPath. This list drives both the
        /// size pass and the chunk pass, and feeds the key-file lookup map.
        /// </summary>
        private List<KRFileInfo> _allFileInfoList = null;

        private FileChunkCheckProgressCallback _progressCallback = null;
        private FileChunkCheckResultCallback _resultCallback = null;

        /// <summary>
        /// Captured in Run; every callback is posted here so it runs on the caller's context rather
        /// than on worker or timer threads.
        /// </summary>
        private SynchronizationContext _syncContext;

        private string _baseDestPath = null;
        /// <summary>
        /// File read and written through KRResourceModifyHelper to keep per-path last write times
        /// of files that passed the chunk pass.
        /// </summary>
        private string _modifyTimeCacheFilePath = null;
        /// <summary>
        /// Exact relative paths with '/' separators; OrdinalIgnoreCase makes matching
        /// case-insensitive, and duplicate rules collapse.
        /// </summary>
        private readonly HashSet<string> _fileCheckWhiteList = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Directory prefixes each ending in exactly one '/', so "Data/" matches "Data/x" but not
        /// "DataOld/x".
        /// </summary>
        private readonly HashSet<string> _directoryCheckWhiteList = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Stores the arguments only and starts nothing; fileCheckWhiteListConfig is parsed at the
        /// start of each Run.
        /// </summary>
        public KRFileChunkCheckTask(string baseDestPath, string modifyTimeCacheFilePath, List<string> keyFileCheckList,
            List<KRFileInfo> fileInfoList, int timeOut, bool fileChunkCheckSwitch, bool fileSizeCheckSwitch, string fileCheckWhiteListConfig,
            bool fileModifyTimeCheckSwitch,
            FileChunkCheckProgressCallback progressCallback, FileChunkCheckResultCallback resultCallback)
        {
            _baseDestPath = baseDestPath;
            _modifyTimeCacheFilePath = modifyTimeCacheFilePath;
            _keyFileCheckList = keyFileCheckList;
            _allFileInfoList = fileInfoList;
            _progressCallback = progressCallback;
            _resultCallback = resultCallback;
            _timeOut = timeOut;

            _fileChunkCheckSwitch = fileChunkCheckSwitch;
            _fileSizeCheckSwitch = fileSizeCheckSwitch;
            _fileCheckWhiteListConfig = fileCheckWhiteListConfig;
            _fileModifyTimeCheckSwitch = fileModifyTimeCheckSwitch;
        }

        /// <summary>
        /// Returns at once; all checks run on a thread-pool task, and the outcome arrives only
        /// through the callbacks.
        /// </summary>
        public void Run()
        {
            _syncContext = SynchronizationContext.Current;
            // Without a current context, a default SynchronizationContext is used, whose Post
            // queues the callback to the thread pool.
            if (_syncContext == null)
            {
                _syncContext = new SynchronizationContext();
            }

            // Key-file and chunk hashing tasks are started through this scheduler, created with a
            // level of 4; the outer Task.Run loop does not use it.
            var scheduler = new KRSharedUtils.KRLimitedConcurrencyLevelTaskScheduler(4);
            var taskFactory = new TaskFactory(scheduler);
            // Shared stop signal: the timer and every failure path cancel it, and the loops, task
            // starts and waits below check it.
            var cts = new CancellationTokenSource();

            Task.Run(() =>
            {
                Timer countdownTimer = new Timer();
                long countTimes = _timeOut;

                // Ticks once a second; each tick counts one second of elapsed time.
                countdownTimer.Interval = 1000;
                int costTimeSeconds = 0;

                countdownTimer.Elapsed += (object source, ElapsedEventArgs args) =>
                {
                    costTimeSeconds++;
                    _logger.LogInformation("File Chunk Check Cost: " + costTimeSeconds + "s, Callback Progress");
                    // With _timeOut 10, the third tick reports (int)(3 / 10.0 * 100) = 30.
                    OnProgressCallback((int)(costTimeSeconds * 1.0 / countTimes * 100));

                    // At the timeout the run is cancelled but reported as success with message
                    // "TimeOut", unless a result was already marked finished.
                    if (costTimeSeconds >= countTimes)
                    {
                        _logger.LogInformation("Check Res TimeOut: " + _timeOut + "s");
                        try
                        {
                            cts.Cancel();
                        }
                        catch (Exception e)
                        {
                            _logger.LogWarning("Cancel Task Fail, ErrorCode is " + e.HResult + ", ErrorMessage is " + e.Message);
                        }
                        SafeStopTimer(countdownTimer);
                        // Prevents a second success report, since the worker's final block sets
                        // the same flag.
                        if (!_isFinished)
                        {
                            OnResultCallback(true, 0, "TimeOut", null);
                            _isFinished = true;
                        }
                    }
                };
                // The timer starts before any check, so whitelist parsing and all three passes
                // count against the timeout.
                countdownTimer.Start();

                // Rebuilds both whitelist sets before any pass reads them.
                ParseFileCheckWhiteList();

                /*
                 * File Size Check
                 */
                if (_fileSizeCheckSwitch)
                {
                    _logger.LogInformation("Start Check File Size");
                    // Runs sequentially on this task; the first missing file or size mismatch ends
                    // the whole run.
                    for (int i = 0; i < _allFileInfoList.Count; i++)
                    {
                        // A timeout during the loop stops further size checks; the later passes
                        // check the token too.
                        if (cts.IsCancellationRequested)
                        {
                            break;
                        }
                        KRFileInfo fileInfo = _allFileInfoList[i];
                        // Whitelisted files skip both this pass and the chunk pass, but not the
                        // key-file pass.
                        if (IsFileCheckWhiteListed(fileInfo.Path))
                        {
                            _logger.LogInformation("Skip White File Size Check, Path: " + fileInfo.Path);
                            continue;
                        }
                        FileInfo destFileInfo = new FileInfo(KRSharedUtils.PathUtils.Combine(_baseDestPath, fileInfo.Path));
                        if (destFileInfo.Exists)
                        {
                            _logger.LogInformation("Target File Exist Path is " + fileInfo.Path);
                            // Only the byte length is compared here; content is checked by the
                            // later passes.
                            if (destFileInfo.Length != fileInfo.Size)
                            {
                                _logger.LogError("Target File Size Error, Path is " +
                                    fileInfo.Path + ", Expect Size: " + fileInfo.Size + ", Actual Size: " + destFileInfo.Length);

                                // The timer is stopped before cancelling, because failure paths do
                                // not set _isFinished and a later tick would otherwise report a
                                // timeout success.
                                SafeStopTimer(countdownTimer);
                                cts.Cancel();

                                OnResultCallback(false, KRResourceError.CHUNK_CHECK_ERROR_FILE_SIZE_NOT_MATCH, "File MD5 Not Match", fileInfo.Path);
                                // Returns from the Task.Run lambda, so neither later pass nor the
                                // final success block runs.
                                return;
                            }
                            _logger.LogInformation("Target File Size Check Succ, Path is "
                                + fileInfo.Path);
                        }
                        else
                        {
                            _logger.LogError("Target File Not Exist, Path is " + fileInfo.Path);
                            SafeStopTimer(countdownTimer);
                            cts.Cancel();

                            OnResultCallback(false, KRResourceError.CHUNK_CHECK_ERROR_FILE_NOT_EXIST, "File Not Exist", fileInfo.Path);
                            return;
                        }
                    }
                }

                /*
                 * Key File Check
                 */
                var allFileInfoMap = KRResourceHelper.TransformFileInfoArrayToMap(_allFileInfoList, false);
                // Key files are hashed in full in parallel tasks, looked up by their configured
                // path in the map built from _allFileInfoList.
                var tasks = new List<Task>();
                for (int i = 0; i < _keyFileCheckList.Count; i++)
                {
                    if (cts.IsCancellationRequested)
                    {
                        break;
                    }
                    string keyFilePath = _keyFileCheckList[i];
                    // keyFilePath is a fresh local per iteration, so each task closes over its own
                    // path. With cts.Token, tasks not yet started when cancellation happens do not
                    // run.
                    Task task = taskFactory.StartNew(() =>
                    {
                        // A key path absent from the file list is only logged and does not fail
                        // the run.
                        if (allFileInfoMap.ContainsKey(keyFilePath))
                        {
                            KRFileInfo keyFileInfo = allFileInfoMap[keyFilePath];
                            string destPath = KRSharedUtils.PathUtils.Combine(_baseDestPath, keyFileInfo.Path);
                            string curMd5 = "";
                            try
                            {
                                // Any exception while hashing fails the run with the exception's
                                // HResult as errCode.
                                curMd5 = KRSharedUtils.MD5Util.GetFileMd5(destPath);
                            } catch (Exception e)
                            {
                                SafeStopTimer(countdownTimer);
                                cts.Cancel();

                                OnResultCallback(false, e.HResult, "Get File Md5 Fail", keyFileInfo.Path);
                                return;
                            }
                            // Case-insensitive, so digests differing only in letter case still
                            // match.
                            if (!String.Equals(curMd5, keyFileInfo.Md5, StringComparison.OrdinalIgnoreCase))
                            {
                                SafeStopTimer(countdownTimer);
                                cts.Cancel();

                                OnResultCallback(false, KRResourceError.CHUNK_CHECK_ERROR_FILE_MD5_NOT_MATCH, "File Md5 Not Match", keyFileInfo.Path);
                                return;
                            }
                            _logger.LogInformation("Key File Check Succ, Path is " + keyFilePath);
                        }
                        else
                        {
                            _logger.LogError("Key File FileInfo Not Exist, Skip Check This File, Please Check Key File Config, Path is " + keyFilePath);
                        }
                    }, cts.Token);
                    tasks.Add(task);
                }
                try
                {
                    // Waiting with the token throws once it is cancelled; the exception is
                    // swallowed so the code below decides the outcome from cts.
                    Task.WaitAll(tasks.ToArray(), cts.Token);
                } catch (Exception e)
                {
                }

                // Skipped after any key-file failure or timeout, since both set cancellation.
                if (_fileChunkCheckSwitch && !cts.IsCancellationRequested)
                {
                    _logger.LogInformation("Start Check File Chunk Md5");
                    // Concurrent because hashing tasks write passed timestamps in parallel. It
                    // starts with the cached entries, so the saved cache keeps files not rechecked
                    // in this run.
                    var modifyTimeDict = new ConcurrentDictionary<string, long>();
                    if (_fileModifyTimeCheckSwitch)
                    {
                        var loadedEntries = KRResourceModifyHelper.LoadModifyTimeEntries
                            (_modifyTimeCacheFilePath);
                        foreach (var entry in loadedEntries)
                        {
                            // Null entries and blank paths from the cache are dropped; for a
                            // repeated path the last value wins.
                            if (entry != null && !string.IsNullOrWhiteSpace(entry.Path))
                            {
                                modifyTimeDict[entry.Path] = entry.ModifyTime;
                            }
                        }
                    }
                    var chunkCheckTasks = new List<Task>();
                    for (int fileIndex = 0; fileIndex < _allFileInfoList.Count; fileIndex++)
                    {
                        if (cts.IsCancellationRequested)
                        {
                            break;
                        }
                        KRFileInfo targetFileInfo = _allFileInfoList[fileIndex];
                        if (IsFileCheckWhiteListed(targetFileInfo.Path))
                        {
                            _logger.LogInformation("Skip White File Chunk Check, Path: " + targetFileInfo.Path);
                            continue;
                        }
                        string filePath = KRSharedUtils.PathUtils.Combine(_baseDestPath, targetFileInfo.Path);
                        // Stays null when the switch is off or the write time cannot be read; a
                        // null timestamp never skips the file and is never cached.
                        long? modifyTimestamp = null;
                        if (_fileModifyTimeCheckSwitch)
                        {
                            try
                            {
                                // Local last write time converted to Unix milliseconds, the same
                                // unit kept in the cache.
                                modifyTimestamp = new DateTimeOffset(System.IO.File.GetLastWriteTime(filePath))
                                    .ToUnixTimeMilliseconds();
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError("Failed to get last write time of file:" + filePath, null, null, ex);
                            }

                            // Skips only on an exact match with the cached value; a changed write
                            // time, or a file not in the cache, is checked again.
                            if (modifyTimestamp != null && modifyTimeDict.ContainsKey(targetFileInfo.Path) &&
                                modifyTimeDict[targetFileInfo.Path] == modifyTimestamp)
                            {
                                _logger.LogInformation("The file modification time has not changed, skip File Chunk Check, Path: " + targetFileInfo.Path);
                                continue;
                            }
                        }

                        // targetFileInfo, filePath and modifyTimestamp are per-iteration locals,
                        // so each task sees its own file's values.
                        Task chunkMd5Task = taskFactory.StartNew(() =>
                        {
                            /*
                             * 随机校验文件块
                             */
                            if (targetFileInfo.ChunkInfos != null && targetFileInfo.ChunkInfos.Count > 0)
                            {
                                int chunkCount = targetFileInfo.ChunkInfos.Count;
                                // One chunk is picked at random per run: with 8 chunks, Next(0, 8)
                                // gives an index from 0 to 7, and the other chunks of the file go
                                // unchecked this time.
                                int checkChunkIndex = new Random().Next(0, chunkCount);
                                KRFileChunkInfo fileChunkInfo = targetFileInfo.ChunkInfos[checkChunkIndex];
                                string fileChunkMd5 = "";
                                try
                                {
                                    // Hashes only the Start to End range of the chosen chunk.
                                    fileChunkMd5 = KRSharedUtils.MD5Util.GetFileChunkMd5(filePath, fileChunkInfo.Start, fileChunkInfo.End);
                                }
                                catch (Exception e)
                                {
                                    SafeStopTimer(countdownTimer);
                                    cts.Cancel();

                                    OnResultCallback(false, e.HResult, "Get File Chunk Md5 Fail", targetFileInfo.Path);
                                    return;
                                }
                                if (!String.Equals(fileChunkMd5, fileChunkInfo.Md5, StringComparison.OrdinalIgnoreCase))
                                {
                                    _logger.LogError("Check File Chunk Md5 Fail, Path is " + targetFileInfo.Path + " ChunkIndex: " + checkChunkIndex +
                                        ", ExpectMd5: " + fileChunkInfo.Md5 + ", ActualMd5: " + fileChunkMd5);

                                    SafeStopTimer(countdownTimer);
                                    cts.Cancel();

                                    OnResultCallback(false, KRResourceError.CHUNK_CHECK_ERROR_FILE_MD5_NOT_MATCH, "File Chunk Md5 Not Match", targetFileInfo.Path);
                                    return;
                                }
                                // The timestamp is recorded only after the hash matches, so a file
                                // that fails or is not reached is checked again next time.
                                if (modifyTimestamp.HasValue)
                                {
                                    modifyTimeDict[targetFileInfo.Path] = modifyTimestamp.Value;
                                }
                                _logger.LogInformation("Check File Chunk Md5 Succ, Path is "
                                    + targetFileInfo.Path + " ChunkIndex: " + checkChunkIndex + ", Md5: " + fileChunkInfo.Md5);
                            }
                            else
                            {
                                // Files without chunk data are hashed whole and compared with the
                                // file-level Md5.
                                string fileMd5 = KRSharedUtils.MD5Util.SafeGetFileMd5(KRSharedUtils.PathUtils.Combine(_baseDestPath, targetFileInfo.Path));
                                if (!String.Equals(fileMd5, targetFileInfo.Md5, StringComparison.OrdinalIgnoreCase))
                                {
                                    SafeStopTimer(countdownTimer);
                                    cts.Cancel();

                                    OnResultCallback(false, KRResourceError.CHUNK_CHECK_ERROR_FILE_MD5_NOT_MATCH, "File Md5 Not Match", targetFileInfo.Path);
                                    return;
                                }
                                if (modifyTimestamp.HasValue)
                                {
                                    modifyTimeDict[targetFileInfo.Path] = modifyTimestamp.Value;
                                }
                                _logger.LogInformation("Check File Md5 Succ, Path is "
                                    + targetFileInfo.Path + ", Md5: " + targetFileInfo.Md5);
                            }
                        }, cts.Token);
                        chunkCheckTasks.Add(chunkMd5Task);
                    }
                    try
                    {
                        Task.WaitAll(chunkCheckTasks.ToArray(), cts.Token);
                    }
                    catch (Exception e)
                    {
                    }
                    // Saves only if at least one hashing task was queued, so a run where every
                    // file was skipped or whitelisted leaves the cache file as it was. The save
                    // also runs after a failure or timeout, keeping timestamps of files that
                    // passed.
                    if (_fileModifyTimeCheckSwitch && chunkCheckTasks.Count > 0)
                    {
                        _logger.LogInformation("Save modify time cache file " + _modifyTimeCacheFilePath);
                        var allEntries = modifyTimeDict
                            .Select(kv => new KRFileModifyTimeEntry { Path = kv.Key, ModifyTime = kv.Value })
                            .ToList();
                        KRResourceModifyHelper.SaveModifyTimeEntries(_modifyTimeCacheFilePath, allEntries);
                    }
                }

                // Success is reported only when no timeout or failure cancelled the run and the
                // timer has not already reported.
                if (!_isFinished && !cts.IsCancellationRequested)
                {
                    OnProgressCallback(100);
                    SafeStopTimer(countdownTimer);
                    _isFinished = true;
                    OnResultCallback(true, 0, "", null);
                }
            });
        }

        /// <summary>
        /// Rules are colon-separated, trimmed, with empty items dropped. For example,
        /// "Logs/:readme.txt" gives directory rule "Logs/" and file rule "readme.txt".
        /// </summary>
        private void ParseFileCheckWhiteList()
        {
            _fileCheckWhiteList.Clear();
            _directoryCheckWhiteList.Clear();
            if (String.IsNullOrWhiteSpace(_fileCheckWhiteListConfig))
            {
                LogFileCheckWhiteListSummary();
                return;
            }

            var whiteListItems = _fileCheckWhiteListConfig
                .Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (var whiteListItem in whiteListItems)
            {
                // Rules starting with a separator are ignored, so each rule stays relative to
                // _baseDestPath.
                if (whiteListItem.StartsWith('/') || whiteListItem.StartsWith('\\'))
                {
                    _logger.LogWarning("Ignore rooted file check white list rule: " + whiteListItem);
                    continue;
                }

                // A trailing '/' or '\' marks a directory rule, so "Cache\" and "Cache/" both end
                // up as "Cache/".
                bool isDirectoryRule = whiteListItem.EndsWith('/') || whiteListItem.EndsWith('\\');
                string normalizedRule = NormalizeCheckPath(whiteListItem);
                if (String.IsNullOrEmpty(normalizedRule))
                {
                    continue;
                }

                if (isDirectoryRule)
                {
                    // Trimming then appending gives exactly one trailing slash, so "Cache//" is
                    // stored as "Cache/".
                    _directoryCheckWhiteList.Add(normalizedRule.TrimEnd('/') + "/");
                }
                else
                {
                    _fileCheckWhiteList.Add(normalizedRule);
                }
            }

            LogFileCheckWhiteListSummary();
        }

        /// <summary>
        /// Logs both rule sets sorted case-insensitively, quoted and comma-joined; this also runs
        /// when the config is empty.
        /// </summary>
        private void LogFileCheckWhiteListSummary()
        {
            string exactFileRulesText = String.Join(", ",
                _fileCheckWhiteList.OrderBy(rule => rule, StringComparer.OrdinalIgnoreCase)
                    .Select(rule => "\"" + rule + "\""));
            string directoryRulesText = String.Join(", ",
                _directoryCheckWhiteList.OrderBy(rule => rule, StringComparer.OrdinalIgnoreCase)
                    .Select(rule => "\"" + rule + "\""));

            _logger.LogInformation($"File check white list summary: ExactFileRuleCount={_fileCheckWhiteList.Count}, " +
                $"DirectoryRuleCount={_directoryCheckWhiteList.Count}, " +
                $"ExactFileRules=[{exactFileRulesText}], " +
                $"DirectoryRules=[{directoryRulesText}]");
        }

        /// <summary>
        /// A path matches if its normalized form equals a file rule or starts with a directory
        /// rule, both ignoring case. For example, rule "Data/Cache/" matches "data\cache\a.bin".
        /// </summary>
        private bool IsFileCheckWhiteListed(string path)
        {
            // Quick exit when no rules exist or the path is null or empty.
            if ((_fileCheckWhiteList.Count == 0 && _directoryCheckWhiteList.Count == 0) || String.IsNullOrEmpty(path))
            {
                return false;
            }

            string normalizedPath = NormalizeCheckPath(path);
            if (_fileCheckWhiteList.Contains(normalizedPath))
            {
                return true;
            }

            foreach (var directoryRule in _directoryCheckWhiteList)
            {
                if (normalizedPath.StartsWith(directoryRule, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Turns '\' into '/' and strips leading slashes, so "\a\b.txt" becomes "a/b.txt" and rules
        /// and file paths compare in one form.
        /// </summary>
        private static string NormalizeCheckPath(string path)
        {
            return path.Replace('\\', '/').TrimStart('/');
        }

        /// <summary>
        /// Logs a failed stop instead of throwing, so the caller's check path goes on to cancel and
        /// report.
        /// </summary>
        private void SafeStopTimer(Timer timer)
        {
            try
            {
                timer.Stop();
            } catch (Exception e)
            {
                _logger.LogWarning("Stop Timer Fail, ErrorCode is " + e.HResult + ", ErrorMessage is " + e.Message);
            }
        }

        /// <summary>
        /// Set only on timeout and on final success; failure paths rely on cancellation and
        /// stopping the timer instead.
        /// </summary>
        private bool _isFinished = false;
        private void OnProgressCallback(int percent)
        {
            // Posted, not sent, so the worker never waits on the caller's thread.
            _syncContext?.Post((o) => {
                _progressCallback?.Invoke(percent);
            }, null);
        }
        private void OnResultCallback(bool success, int errCode, string errMessage, string path)
        {
            _logger.LogInformation("Res Check Result: succ: " + success + ", code: " + errCode + ", message: " + errMessage +
                ", path: " + path);
            // Clearing _resultCallback after the first delivery means results posted later reach
            // no callback.
            _syncContext?.Post((o) => {
                _resultCallback?.Invoke(success, errCode, errMessage, path);
                _resultCallback = null;
            }, null);
        }
    }
}
