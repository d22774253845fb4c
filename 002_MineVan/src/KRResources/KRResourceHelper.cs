/*
 * Turns parsed index entries into download descriptors, fetches and parses index files through an
 * MD5-checked cache, runs batches of those fetches with a timeout, reads tuning values from server
 * experiment config with fallbacks, and checks files on disk against expected sizes and MD5s.
 * Index results come back through callbacks, not return values. GetFileIndexInfo either parses a
 * cached file at once or enqueues a download to a temp file, which is then moved over the cache
 * and handed to ParseFileIndexInfo. BatchDownloadIndexFiles runs GetFileIndexInfo once per spec
 * and blocks until every callback has fired or the timeout passes. The only shared state is the
 * static logger.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using KRDownloader;
using KRLogModule;
using KRSharedUtils;

namespace KRResources
{
    /// <summary>
    /// Static helpers only; the class keeps no per-instance state, and every method depends solely
    /// on its arguments, the file system, the download queue and the static logger.
    /// </summary>
    public class KRResourceHelper
    {
        /// <summary>
        /// Shared by all methods to record failures that are caught and turned into default values
        /// or failed callbacks instead of being rethrown.
        /// </summary>
        private static KRLogger _logger = KRLog.Factory.CreateLogger<KRResourceHelper>();
        /// <summary>
        /// Adds up the Size of every entry. A null list and an empty list both give 0; for example,
        /// sizes 100 and 250 give 350.
        /// </summary>
        public static long GetFileInfoListSize(List<KRFileInfo> fileInfoList)
        {
            if (fileInfoList == null)
            {
                return 0;
            }

            long totalSize = 0;
            foreach (KRFileInfo fileInfo in fileInfoList)
            {
                totalSize += fileInfo.Size;
            }

            return totalSize;
        }

        /// <summary>
        /// Produces one download descriptor per entry, in the same order, by calling
        /// TransformFileInfoToDownloadInfo; the list itself must not be null because foreach would
        /// throw on it.
        /// </summary>
        public static List<KRDownloadInfo> TransformFileInfoListToDownloadInfoList(List<KRFileInfo> fileInfoList)
        {
            List<KRDownloadInfo> downloadInfoList = new List<KRDownloadInfo>();
            foreach (KRFileInfo fileInfo in fileInfoList)
            {
                downloadInfoList.Add(TransformFileInfoToDownloadInfo(fileInfo));
            }

            return downloadInfoList;
        }

        /// <summary>
        /// Uses fileInfo.Path as both the first and second descriptor path and passes FromFolder as
        /// the fifth argument; the chunk list is only assigned when the entry has at least one
        /// chunk, otherwise the descriptor keeps whatever the constructor set.
        /// </summary>
        public static KRDownloadInfo TransformFileInfoToDownloadInfo(KRFileInfo fileInfo)
        {
            KRDownloadInfo downloadInfo = new KRDownloadInfo(fileInfo.Path, fileInfo.Path, fileInfo.Size, fileInfo.Md5, fileInfo.FromFolder);
            if (fileInfo.ChunkInfos != null && fileInfo.ChunkInfos.Count > 0)
            {
                List<KRChunkInfo> chunkInfoList = new List<KRChunkInfo>();
                // Copies each chunk's Start, End and Md5 into a KRChunkInfo, keeping the index
                // order, so chunk i of the download matches chunk i of the index entry.
                for (int i = 0; i < fileInfo.ChunkInfos.Count; i++)
                {
                    KRFileChunkInfo fileChunkInfo = fileInfo.ChunkInfos[i];
                    KRChunkInfo chunkInfo = new KRChunkInfo(fileChunkInfo.Start, fileChunkInfo.End, fileChunkInfo.Md5);
                    chunkInfoList.Add(chunkInfo);
                }
                downloadInfo.ChunkInfoList = chunkInfoList;
            }
            return downloadInfo;
        }

        /// <summary>
        /// 转换为KRDownloadInfo，支持 packRouting 的路径路由。
        ///
        ///   localFilePath = PathUtils.Combine(localFilePathPrefix, fileInfo.Path)，
        ///   localFilePathPrefix 为空时直接使用 fileInfo.Path。
        ///
        ///   remoteFilePath 优先用 fileInfo.FromFolder；缺失时回退 remoteBasePath。
        /// </summary>
        public static KRDownloadInfo TransformFileInfoToDownloadInfoWithPackRouting(KRFileInfo fileInfo, string localFilePathPrefix, string remoteBasePath)
        {
            // A null or empty prefix leaves the relative index path as the local path; otherwise
            // the prefix and the index path are joined by PathUtils.Combine.
            string localFilePath = string.IsNullOrEmpty(localFilePathPrefix)
                ? fileInfo.Path
                : PathUtils.Combine(localFilePathPrefix, fileInfo.Path);

            // The ?? operator only falls back when FromFolder is null, so an empty FromFolder
            // string is kept and remoteBasePath is not used.
            string remoteFilePath = fileInfo.FromFolder ?? remoteBasePath;

            // Unlike TransformFileInfoToDownloadInfo, the first argument keeps the index path
            // while the second carries the possibly prefixed local path.
            KRDownloadInfo downloadInfo = new KRDownloadInfo(
                fileInfo.Path,
                localFilePath,
                fileInfo.Size,
                fileInfo.Md5,
                remoteFilePath);

            // Chunk copying is the same as in TransformFileInfoToDownloadInfo: only non-empty
            // chunk lists are converted, in order.
            if (fileInfo.ChunkInfos != null && fileInfo.ChunkInfos.Count > 0)
            {
                List<KRChunkInfo> chunkInfoList = new List<KRChunkInfo>();
                for (int i = 0; i < fileInfo.ChunkInfos.Count; i++)
                {
                    KRFileChunkInfo fileChunkInfo = fileInfo.ChunkInfos[i];
                    KRChunkInfo chunkInfo = new KRChunkInfo(fileChunkInfo.Start, fileChunkInfo.End, fileChunkInfo.Md5);
                    chunkInfoList.Add(chunkInfo);
                }
                downloadInfo.ChunkInfoList = chunkInfoList;
            }
            return downloadInfo;
        }


        /// <summary>
        /// Keys each entry by its Path. With duplicate paths the later entry overwrites the earlier
        /// one, and a null list yields an empty map. When caseInsensitive is set, key matching is
        /// done by the CaseInsensitiveComparer passed to the dictionary.
        /// </summary>
        public static Dictionary<string, KRFileInfo> TransformFileInfoArrayToMap(List<KRFileInfo> fileInfos, bool caseInsensitive = false)
        {
            Dictionary<string, KRFileInfo> ret = caseInsensitive
                ? new Dictionary<string, KRFileInfo>(new CaseInsensitiveComparer())
                : new Dictionary<string, KRFileInfo>();
            if (fileInfos != null)
            {
                for (int i = 0; i < fileInfos.Count; i++)
                {
                    KRFileInfo fileInfo = fileInfos[i];
                    ret[fileInfo.Path] = fileInfo;
                }
            }
            return ret;
        }
        /// <summary>
        /// On success succ is true, indexFile is set, errCode is 0 and errMessage is empty; on
        /// failure indexFile is null and the code and message come from a caught exception or from
        /// the download state.
        /// </summary>
        public delegate void IndexFileCallbackDelegate(bool succ, KRIndexFile indexFile, int errCode, string errMessage);

        /// <summary>
        /// 尝试将资源索引文件解析成KRIndexFile结构，此过程如果文件解析成功，则Callback 入参中的isSuccess为true，
        /// KRIndexFile 为解析对应的信息，如果失败，isSuccess 为false，errCode 和 errMessage 表征对应问题信息
        /// 如果indexFilePath 文件指向的index 文件格式存在规范，可能导致解析失败
        /// </summary>
        /// <param name="indexFilePath"></param>
        /// <param name="callback"></param>
        public static void ParseFileIndexInfo(string indexFilePath, IndexFileCallbackDelegate callback, string applyType, string[]? requiredTags = null)
        {
            // Reading, creating and filtering share one try, so an exception from any of them is
            // reported as a failed callback with the exception's HResult and Message. If the
            // callback itself throws during the success call, the catch makes a second, failing
            // call with that exception.
            try
            {
                KRIndexFileFactory fileFactory = new KRIndexFileFactory(File.ReadAllText(indexFilePath), applyType);
                KRIndexFile indexFile = fileFactory.Create();
                // The filtered result replaces the created index before it is returned;
                // requiredTags may be null and is forwarded unchanged.
                indexFile = KRIndexFileFilter.Apply(indexFile, requiredTags);
                callback.Invoke(true, indexFile, 0, "");
            }
            catch (Exception e)
            {
                callback.Invoke(false, null, e.HResult, e.Message);
            }
        }

        /// <summary>
        /// 尝试获取资源索引文件，并且解析成KRIndexFile结构
        /// </summary>
        /// <param name="cacheIndexFilePath">资源索引文件缓存地址，如果缓存文件不存在或md5不一致，则会重新下载索引文件到此地址</param>
        /// <param name="url">下载资源</param>
        /// <param name="md5"></param>
        /// <param name="callback">下载资源后，解析成资源index文件信息</param>
        /// <param name="cancellationTokenSource"></param>
        public static void GetFileIndexInfo(string cacheIndexFilePath, string url, List<string> backUpUrls, string md5,
                                                           IndexFileCallbackDelegate callback, string applyType,
                                                           string[]? requiredTags = null,
                                                           CancellationTokenSource? cancellationTokenSource = null)
        {
            // There are two paths: a cache hit is parsed synchronously on the caller's thread
            // before returning, while a miss enqueues a download whose state handler runs the
            // callback later, when the download finishes.
            try
            {
                string indexFilePath = cacheIndexFilePath;
                // The cache counts only when the file exists and its computed MD5 equals the
                // expected md5 string by ordinal, case-sensitive ==. The return stops the download
                // path from also running after the cached parse.
                if (System.IO.File.Exists(indexFilePath) && md5 == MD5Util.SafeGetFileMd5(indexFilePath))
                {
                    ParseFileIndexInfo(indexFilePath, callback, applyType, requiredTags);
                    return;
                }

                // The "N" GUID format gives 32 hex digits without hyphens, so two downloads for
                // the same cache path, for example "index.json", write to different files such as
                // "index.json.<32 hex>.tmp" and do not collide.
                string tempIndexFilePath = $"{indexFilePath}.{Guid.NewGuid():N}.tmp";
                KRDownloadTaskBuilder krDownloadTaskBuilder = new KRDownloadTaskBuilder(url, tempIndexFilePath);
                krDownloadTaskBuilder.WithMd5(md5);
                krDownloadTaskBuilder.WithBackUpUrls(backUpUrls);
                // Allows five attempts per URL minus one: with 2 backup URLs the count is (2 + 1)
                // * 5 - 1 = 14, and with none it is 4. backUpUrls must not be null because its
                // Count is read here.
                krDownloadTaskBuilder.WithMaxRetryCount((backUpUrls.Count + 1) * 5 - 1);
                if (cancellationTokenSource != null)
                {
                    krDownloadTaskBuilder.WithCancelTokenSource(cancellationTokenSource);
                }
                KRDownloadTask krDownloadTask = krDownloadTaskBuilder.Build();
                krDownloadTask.DisableDownloadRange();
                krDownloadTask.DisableCheckFileSize();
                krDownloadTask.UseIndependentDownloadDispatcher(true);
                // Only the COMPLETE, FAILED and CANCELED states produce a callback; any other
                // state passes through without action.
                EventHandler<KRDownloadStateChangedEventArgs> stateChanged = (sendor, stateInfo) =>
                {
                    if (stateInfo.State == KRDownloadState.COMPLETE)
                    {
                        string resultPath = tempIndexFilePath;
                        // File.Move overwrite=true 直接覆盖缓存文件，不先删除目标，避免并发读取时目标短暂缺失。
                        // 覆盖失败时直接解析 temp 文件，不写缓存路径，解析后删除 temp。
                        try
                        {
                            // overwrite: true replaces an existing cache file in place. resultPath
                            // only switches to the cache path after the move succeeds, so a failed
                            // move leaves the temp file as the one to parse.
                            System.IO.File.Move(tempIndexFilePath, indexFilePath, overwrite: true);
                            resultPath = indexFilePath;
                        }
                        catch (Exception mvEx)
                        {
                            // 常见可接受分支：多进程并发下载同一 cacheIndexFilePath，一个先写入缓存，
                            // 慢者 File.Move 因目标已被占用 / 竞态丢失而失败。直接解析 temp 无残留风险。
                            _logger.LogWarning($"INDEX_CACHE_MOVE_FAILED: move temp index to cache path failed, parse temp directly (expected under concurrent cache read). Path={indexFilePath}, ErrorCode={mvEx.HResult}, ErrorMessage={mvEx.Message}");
                        }

                        // The finally deletes the temp file even if parsing or the callback
                        // throws, but only when the move failed; after a successful move the temp
                        // path no longer exists and the cache file is kept.
                        try
                        {
                            ParseFileIndexInfo(resultPath, callback, applyType, requiredTags);
                        }
                        finally
                        {
                            if (resultPath == tempIndexFilePath)
                            {
                                SafeDeleteTempIndexFile(tempIndexFilePath);
                            }
                        }
                    }
                    else if (stateInfo.State == KRDownloadState.FAILED || stateInfo.State == KRDownloadState.CANCELED)
                    {
                        // The temp file is deleted before the failure is reported, so no partial
                        // download remains whether the task failed or was canceled.
                        SafeDeleteTempIndexFile(tempIndexFilePath);
                        // A non-zero CSharpErrorCode takes priority and is cast to
                        // KRDownloadError; otherwise stateInfo.ErrorCode is used. Either way the
                        // enum value is converted to int for the callback.
                        int errorCode = (int)(
                            stateInfo.CSharpErrorCode != 0
                                ? (KRDownloadError)stateInfo.CSharpErrorCode
                                : stateInfo.ErrorCode
                        );
                        callback.Invoke(false, null, errorCode, stateInfo.ErrorMessage);
                    }
                };
                // Enqueue returns without waiting; from here on the outcome arrives only through
                // stateChanged.
                krDownloadTask.Enqueue(null, stateChanged);
            }
            catch (Exception e)
            {
                // Catches errors raised while checking the cache or building and enqueuing the
                // task, and reports them through the same callback contract as ParseFileIndexInfo.
                callback.Invoke(false, null, e.HResult, e.Message);
            }
        }

        /// <summary>GetFileIndexInfo 回调中清理临时索引文件；吞异常仅 WARN，避免进程级崩溃。</summary>
        private static void SafeDeleteTempIndexFile(string tempIndexFilePath)
        {
            // Missing files are skipped, and any delete error is logged and swallowed so that
            // cleanup inside the download handler does not throw.
            try
            {
                if (File.Exists(tempIndexFilePath))
                {
                    File.Delete(tempIndexFilePath);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"GetFileIndexInfo: delete temp index file failed, Path={tempIndexFilePath}, ErrorCode={ex.HResult}, ErrorMessage={ex.Message}");
            }
        }

        /// <summary>
        /// 批量并发 GetFileIndexInfo 组合 + 同步等待 + 超时兜底 + 部分成功判定。
        /// 输入参数封装见 <see cref="KRPackIndexDownloadSpec"/>。
        /// </summary>
        public class KRPackIndexDownloadSpec
        {
            /// <summary>
            /// Url and BackUpUrls are the primary and fallback sources, LocalPath is the cache
            /// path, and Md5 is the expected hash; all are passed straight to GetFileIndexInfo.
            /// </summary>
            public string Url = "";
            public List<string> BackUpUrls = new List<string>();
            public string LocalPath = "";
            public string Md5 = "";
            /// <summary>
            /// Passed on as the applyType for KRIndexFileFactory when the index is parsed.
            /// </summary>
            public string ApplyType = KRApplyType.Default;
            public object? Tag;
            public string DisplayName = "";
            /// <summary>
            /// When true, a missing result for this spec is logged as a warning and does not make
            /// BatchDownloadIndexFiles return false.
            /// </summary>
            public bool Optional;
        }

        /// <summary>
        /// Starts every fetch, then blocks up to timeoutSeconds. It returns false on the first
        /// non-optional spec without a result and true otherwise. results always has one slot per
        /// spec, in spec order, and an empty spec list returns true at once.
        /// </summary>
        public static bool BatchDownloadIndexFiles(
            IReadOnlyList<KRPackIndexDownloadSpec> specs,
            out KRIndexFile?[] results,
            string logTag,
            int timeoutSeconds = 30)
        {
            int count = specs.Count;
            KRIndexFile?[] localResults = new KRIndexFile?[count];
            // The out array is the same array the callbacks write into, so a fetch that finishes
            // after the timeout can still fill its slot after this method has returned.
            results = localResults;
            if (count == 0)
            {
                return true;
            }

            // Each callback decrements this counter atomically, and whichever decrement reaches
            // zero signals allDone, however the callbacks interleave across threads.
            int remaining = count;
            using ManualResetEventSlim allDone = new ManualResetEventSlim(false);
            // One token source is shared by every download in the batch so that a single Cancel on
            // timeout reaches all fetches still pending.
            CancellationTokenSource batchCts = new CancellationTokenSource();
            for (int i = 0; i < count; i++)
            {
                KRPackIndexDownloadSpec spec = specs[i];
                // The for loop's i is a single variable shared by all iterations, so each lambda
                // captures its own copy to write into the right slot.
                int idx = i;
                GetFileIndexInfo(
                    spec.LocalPath,
                    spec.Url,
                    spec.BackUpUrls,
                    spec.Md5,
                    (bool succ, KRIndexFile? indexFile, int errCode, string errMessage) =>
                    {
                        try
                        {
                            // A success without an index is treated like a failure; in both
                            // failure cases the slot stays null and only a warning is logged.
                            if (succ && indexFile != null)
                            {
                                localResults[idx] = indexFile;
                            }
                            else
                            {
                                _logger.LogWarning($"{logTag} fetch failed for {spec.DisplayName}: {errCode} {errMessage}");
                            }
                        }
                        finally
                        {
                            // Decrementing in finally counts the callback even if logging throws,
                            // so the wait cannot hang on a callback that did not finish cleanly.
                            if (Interlocked.Decrement(ref remaining) == 0)
                            {
                                // A late callback can arrive after the method has returned and the
                                // using block has disposed the event, so ObjectDisposedException
                                // from Set is ignored.
                                try { allDone.Set(); } catch (ObjectDisposedException) { }
                            }
                        }
                    },
                    spec.ApplyType,
                    cancellationTokenSource: batchCts);
            }

            // Cache hits run their callbacks synchronously inside the loop, so they are already
            // counted before this wait begins; only real downloads use up the timeout.
            bool finished = allDone.Wait(TimeSpan.FromSeconds(timeoutSeconds));
            if (finished)
            {
                // The token source is disposed only when every callback has fired. On timeout it
                // is canceled instead and left undisposed, because pending downloads still hold
                // its token.
                batchCts.Dispose();
            }
            else
            {
                try
                {
                    batchCts.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
            }

            // Slots are checked in spec order. For example, with three specs where only the
            // optional second one is missing, a warning is logged and the result is true; a
            // missing required spec logs an error and returns false at once.
            for (int i = 0; i < count; i++)
            {
                if (localResults[i] == null)
                {
                    if (specs[i].Optional)
                    {
                        // 可选组件缺失：不阻塞正常启动。
                        _logger.LogWarning($"{logTag}: optional index missing ({specs[i].DisplayName}), continue with degraded result.");
                        continue;
                    }
                    _logger.LogError($"{logTag}: index missing ({specs[i].DisplayName}), block (not reliable).");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 获取磁盘空间计算比例，优先从服务器配置获取，失败时使用默认值
        /// </summary>
        /// <param name="configManager">配置管理器</param>
        /// <returns>磁盘空间计算比例</returns>
        public static double GetDiskSpaceCalculationRatio(KRResourceConfig configManager)
        {
            // Default ratio used when no server config is present, the download section or key is
            // absent, or any lookup or parse throws.
            double diskSpaceCalculationRatio = 1.2;
            try
            {
                if (configManager.KRGameServerConfig != null)
                {
                    var experiments = configManager.KRGameServerConfig.GetExperiment(configManager.BundleName);
                    var downloadConfig = experiments["download"];
                    if (downloadConfig != null && downloadConfig.ContainsKey(KRGameServerConfig.EXPERIMENT_KEY_DISK_SPACE_CALCULATION_RATIO))
                    {
                        string diskSpaceCalculationRatioConfig = downloadConfig[KRGameServerConfig.EXPERIMENT_KEY_DISK_SPACE_CALCULATION_RATIO];

                        _logger.LogInformation("diskSpaceCalculationRatio Config is " + diskSpaceCalculationRatioConfig);

                        // 使用不区分文化的解析方法，确保小数点解析正确
                        diskSpaceCalculationRatio = double.Parse(diskSpaceCalculationRatioConfig, System.Globalization.CultureInfo.InvariantCulture);
                        _logger.LogInformation($"diskSpaceCalculationRatio is {diskSpaceCalculationRatio}");
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning("Get diskSpaceCalculationRatio Fail, Code: " + e.HResult + ", Message: " + e.Message);
            }
            return diskSpaceCalculationRatio;
        }

        /// <summary>
        /// 获取下载读超时时间
        /// </summary>
        /// <param name="configManager">配置管理器</param>
        /// <returns>下载读超时时间，0表示不设置</returns>
        public static long GetReadBlockTimeout(KRResourceConfig configManager)
        {

            // 0 is kept when the key is missing or invalid; the summary describes 0 as "not set".
            long readBlockTime = 0;
            try
            {
                if (configManager.KRGameServerConfig != null)
                {
                    var experiments = configManager.KRGameServerConfig.GetExperiment(configManager.BundleName);
                    var downloadConfig = experiments["download"];
                    if (downloadConfig != null && downloadConfig.ContainsKey(KRGameServerConfig.EXPERIMENT_KEY_DOWNLOAD_READ_BLOCK_TIMEOUT))
                    {
                        string readBlockTimeConfig = downloadConfig[KRGameServerConfig.EXPERIMENT_KEY_DOWNLOAD_READ_BLOCK_TIMEOUT];

                        _logger.LogInformation("readBlockTime Config is " + readBlockTimeConfig);

                        // Parsed as int and widened to long, so a value outside the int range
                        // throws OverflowException and the result stays 0.
                        readBlockTime = int.Parse(readBlockTimeConfig);
                        _logger.LogInformation($"readBlockTime is {readBlockTime}");
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning("Get readBlockTime Fail, Code: " + e.HResult + ", Message: " + e.Message);
            }

            return readBlockTime;
        }


        public static bool ResetHttpClientWhenReadTimeout(KRResourceConfig configManager)
        {
            // Defaults to true, and stays true when parsing fails, because the exception happens
            // before the assignment.
            bool resetHttpClient = true;
            try
            {
                if (configManager.KRGameServerConfig != null)
                {
                    var experiments = configManager.KRGameServerConfig.GetExperiment(configManager.BundleName);
                    var downloadConfig = experiments["download"];
                    if (downloadConfig != null && downloadConfig.ContainsKey(KRGameServerConfig.EXPERIMENT_KEY_DOWNLOAD_RESET_HTTP_CLIENT_WHEN_READ_TIMEOUT))
                    {
                        string resetHttpClientConfig = downloadConfig[KRGameServerConfig.EXPERIMENT_KEY_DOWNLOAD_RESET_HTTP_CLIENT_WHEN_READ_TIMEOUT];

                        _logger.LogInformation("resetHttpClient Config is " + resetHttpClientConfig);

                        // Only the integer 1 enables the reset, so "0" or "2" give false, while
                        // non-numeric text throws and leaves the default true.
                        resetHttpClient = int.Parse(resetHttpClientConfig) == 1;
                        _logger.LogInformation($"resetHttpClient is {resetHttpClient}");
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning("Get Reset HttpClient Config Fail, Code: " + e.HResult + ", Message: " + e.Message);
            }
            return resetHttpClient;
        }

        /// <summary>
        /// 获取apply方法配置
        /// </summary>
        /// <param name="configManager">配置管理器</param>
        /// <returns>apply方法配置</returns>
        public static string GetApplyMethodFeature(KRResourceConfig configManager)
        {
            // Defaults to KRApplyType.Patch. The value is read from the "apply" section rather
            // than "download" and is returned verbatim, without validation.
            string applyMethodFeature = KRApplyType.Patch;
            try
            {
                if (configManager.KRGameServerConfig != null)
                {
                    var experiments = configManager.KRGameServerConfig.GetExperiment(configManager.BundleName);
                    var applyConfig = experiments["apply"];
                    if (applyConfig != null && applyConfig.ContainsKey(KRGameServerConfig.EXPERIMENT_KEY_APPLY_METHOD_FEATURE))
                    {
                        applyMethodFeature = applyConfig[KRGameServerConfig.EXPERIMENT_KEY_APPLY_METHOD_FEATURE];

                        _logger.LogInformation("applyMethodFeature Config is " + applyMethodFeature);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning("Get apply method feature Config Fail, Code: " + e.HResult + ", Message: " + e.Message);
            }
            return applyMethodFeature;
        }

        /// <summary>
        /// 获取Download CDN选择的测试时长(单位为ms, 默认3s)
        /// </summary>
        /// <param name="configManager">配置管理器</param>
        /// <returns>cdnSelectTestDuration</returns>
        public static long GetCdnSelectTestDuration(KRResourceConfig configManager)
        {
            // Default of 3000 ms, kept when the key is absent or the value cannot be parsed as a
            // long.
            long cdnSelectTestDuration = 3000;
            try
            {
                if (configManager.KRGameServerConfig != null)
                {
                    var experiments = configManager.KRGameServerConfig.GetExperiment(configManager.BundleName);
                    var downloadConfig = experiments["download"];
                    if (downloadConfig != null && downloadConfig.ContainsKey(KRGameServerConfig.EXPERIMENT_KEY_DOWNLOAD_CDN_SELECT_TEST_DURATION))
                    {
                        string cdnSelectTestDurationConfig = downloadConfig[KRGameServerConfig.EXPERIMENT_KEY_DOWNLOAD_CDN_SELECT_TEST_DURATION];

                        _logger.LogInformation("cdnSelectTestDuration Config is " + cdnSelectTestDurationConfig);

                        cdnSelectTestDuration = long.Parse(cdnSelectTestDurationConfig);
                        _logger.LogInformation($"cdnSelectTestDuration is {cdnSelectTestDuration}");
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning("Get cdnSelectTestDuration Fail, Code: " + e.HResult + ", Message: " + e.Message);
            }

            // Zero and negative values also fall back to 3000; for example, a configured "-5"
            // gives 3000.
            if (cdnSelectTestDuration <= 0)
            {
                cdnSelectTestDuration = 3000; // 默认3s
            }

            return cdnSelectTestDuration;
        }

        /// <summary>
        /// 获取Download CDN选择的打分参数(jsonStr,, 默认null)
        /// </summary>
        /// <param name="configManager">配置管理器</param>
        /// <returns>cdnScoreCfg</returns>
        public static string? GetCdnScoreCfg(KRResourceConfig configManager)
        {
            // The raw JSON string is passed through unparsed; null means the key is absent or
            // reading it failed.
            string? cdnScoreCfg = null;
            try
            {
                if (configManager.KRGameServerConfig != null)
                {
                    var experiments = configManager.KRGameServerConfig.GetExperiment(configManager.BundleName);
                    var downloadConfig = experiments["download"];
                    if (downloadConfig != null && downloadConfig.ContainsKey(KRGameServerConfig.EXPERIMENT_KEY_DOWNLOAD_CDN_SCORE_CFG))
                    {
                        string cdnScoreCfgConfig = downloadConfig[KRGameServerConfig.EXPERIMENT_KEY_DOWNLOAD_CDN_SCORE_CFG];

                        _logger.LogInformation("CdnScoreCfg Config is " + cdnScoreCfgConfig);

                        cdnScoreCfg = cdnScoreCfgConfig;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning("Get CdnScoreCfg Fail, Code: " + e.HResult + ", Message: " + e.Message);
            }

            return cdnScoreCfg;
        }

        /// <summary>
        /// 获取Download CDN选择跳过选择的文件大小阈值(单位为M, 默认0)
        /// </summary>
        /// <param name="configManager">配置管理器</param>
        /// <returns>cdnSelectSkipSize</returns>
        public static long GetCdnSelectSkipSize(KRResourceConfig configManager)
        {
            // Default of 0 bytes, kept when the key is absent.
            long cdnSelectSkipSize = 0;
            try
            {
                if (configManager.KRGameServerConfig != null)
                {
                    var experiments = configManager.KRGameServerConfig.GetExperiment(configManager.BundleName);
                    var downloadConfig = experiments["download"];
                    if (downloadConfig != null && downloadConfig.ContainsKey(KRGameServerConfig.EXPERIMENT_KEY_DOWNLOAD_CDN_SELECT_SKIP_SIZE))
                    {
                        string cdnSelectSkipSizeConfig = downloadConfig[KRGameServerConfig.EXPERIMENT_KEY_DOWNLOAD_CDN_SELECT_SKIP_SIZE];

                        _logger.LogInformation("cdnSelectSkipSize Config is " + cdnSelectSkipSizeConfig);

                        // The config is in megabytes: "5" becomes 5 * 1024 * 1024 = 5242880 bytes.
                        // checked turns an overflowing product into an OverflowException, which
                        // the catch handles.
                        cdnSelectSkipSize = checked(long.Parse(cdnSelectSkipSizeConfig) * 1024 * 1024); // 单位为M, 转换为字节
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning("Get cdnSelectSkipSize Fail, Code: " + e.HResult + ", Message: " + e.Message);
                // Any parse or overflow failure leaves the result at 0.
                cdnSelectSkipSize = 0; // 默认值设置为0
            }

            // Negative values are clamped: "-1" gives -1048576 bytes, which becomes 0.
            if (cdnSelectSkipSize <= 0)
            {
                cdnSelectSkipSize = 0;
            }

            return cdnSelectSkipSize;
        }

        /// <summary>
        /// 获取 enableGameRestarting 配置值
        /// </summary>
        /// <param name="configManager">配置管理器</param>
        /// <returns>bool? 或 null，null 表示无此配置</returns>
        public static bool? GetEnableGameRestarting(KRResourceConfig configManager)
        {
            // Stays null when the config, the "game" section or the key is absent, or when the
            // text is not accepted by bool.Parse, which takes "true" or "false" in any letter case
            // but rejects "1".
            bool? enableGameRestarting = null;
            try
            {
                if (configManager.KRGameServerConfig != null)
                {
                    var experiments = configManager.KRGameServerConfig.GetExperiment(configManager.BundleName);
                    var gameConfig = experiments["game"];
                    if (gameConfig != null && gameConfig.ContainsKey(KRGameServerConfig.EXPERIMENT_KEY_GAME_ENABLE_GAME_RESTARTING))
                    {
                        string enableGameRestartingConfig = gameConfig[KRGameServerConfig.EXPERIMENT_KEY_GAME_ENABLE_GAME_RESTARTING];

                        _logger.LogInformation("enableGameRestarting Config is " + enableGameRestartingConfig);

                        enableGameRestarting = bool.Parse(enableGameRestartingConfig);
                        _logger.LogInformation($"enableGameRestarting is {enableGameRestarting}");
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning("Get enableGameRestarting Fail, Code: " + e.HResult + ", Message: " + e.Message);
            }
            return enableGameRestarting;
        }

        /// <summary>
        /// 获取目录完整性校验配置列表
        /// </summary>
        /// <param name="configManager">配置管理器</param>
        /// <returns>目录校验列表，null 表示无配置</returns>
        public static List<KRDirectoryCheckEntry>? GetDirectoryCheckEntries(KRResourceConfig configManager)
        {
            // The JSON is deserialized with default System.Text.Json options, so property names
            // are matched case-sensitively. Invalid JSON is logged and yields null, and the JSON
            // literal null also yields null.
            List<KRDirectoryCheckEntry>? directoryCheckEntries = null;
            try
            {
                if (configManager.KRGameServerConfig != null)
                {
                    var experiments = configManager.KRGameServerConfig.GetExperiment(configManager.BundleName);
                    var repairConfig = experiments["repair"];
                    if (repairConfig != null && repairConfig.ContainsKey(KRGameServerConfig.EXPERIMENT_KEY_REPAIR_DIRECTORY_INTEGRITY_CHECK_LIST))
                    {
                        string directoryCheckConfig = repairConfig[KRGameServerConfig.EXPERIMENT_KEY_REPAIR_DIRECTORY_INTEGRITY_CHECK_LIST];

                        _logger.LogInformation("directoryCheckList Config is " + directoryCheckConfig);
                        directoryCheckEntries = JsonSerializer.Deserialize<List<KRDirectoryCheckEntry>>(directoryCheckConfig);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning("Get directoryCheckEntries Fail, Code: " + e.HResult + ", Message: " + e.Message);
            }
            return directoryCheckEntries;
        }

        /// <summary>
        /// 根据下载任务的磁盘占用信息更新结果信息
        /// </summary>
        /// <param name="updateResult">更新结果对象</param>
        /// <param name="configManager">配置管理器</param>
        /// <param name="resourcesDownloadTask">资源下载任务</param>
        /// <param name="unCompressSize">解压缩所需空间大小(传入0则不计入解压空间)</param>
        public static void UpdateResultInfoDownloadDiskSizeInfo(KRUpdateResult updateResult, KRResourceConfig configManager, KRResourcesDownloadTask? resourcesDownloadTask, long unCompressSize = 0)
        {
            // Nothing is written unless the result is a disk-space error and a download task
            // exists.
            if (updateResult.ErrorType == KRUpdateResult.ERROR_TYPE_DISK_NOT_ENOUGH_SPACE && resourcesDownloadTask != null)
            {
                long remainDownloadSize = 0;
                long requiredDiskSpaceSize = 0;
                double diskSpaceCalculationRatio = GetDiskSpaceCalculationRatio(configManager);
                // When an uncompress size is given, the configured ratio is replaced by 1 and that
                // size counts toward the requirement. For example, with unCompressSize 500 and an
                // unfinished task, the requirement is 500 + GetNeedDiskSize(1).
                if (unCompressSize > 0)
                {
                    diskSpaceCalculationRatio = 1;
                    requiredDiskSpaceSize += unCompressSize;
                }
                // 如果还没下载完成，需要计算剩余的下载大小
                if (!resourcesDownloadTask.IsDownloadFinish())
                {
                    // remainDownloadSize always uses ratio 1.0, while the required space uses the
                    // ratio chosen above.
                    remainDownloadSize = resourcesDownloadTask.GetNeedDiskSize(1.0);
                    requiredDiskSpaceSize += resourcesDownloadTask.GetNeedDiskSize(diskSpaceCalculationRatio);
                }
                else
                {
                    remainDownloadSize = 0;
                    if (unCompressSize > 0)
                    {
                        // For a finished task, the requirement is exactly the uncompress size;
                        // this is the same value the earlier += already produced, since the sum
                        // started at 0.
                        requiredDiskSpaceSize = unCompressSize;
                    }
                    else
                    {
                        requiredDiskSpaceSize += resourcesDownloadTask.GetNeedDiskSize(diskSpaceCalculationRatio);
                    }
                }
                // Both sizes are stored under fixed keys, so callers can read them from ExtInfos
                // after the update result is returned.
                updateResult.ExtInfos.Add("remainDownloadSize", remainDownloadSize);
                updateResult.ExtInfos.Add("requiredDiskSpaceSize", requiredDiskSpaceSize);
            }
        }

        /// <summary>检查文件md5进度回调</summary>
        public delegate void CheckFileMd5ProgressCallback(long completedSize, long totalSize);

        /// <summary>检查文件md5并且显示总进度结果回调</summary>
        public delegate void CheckFileMd5ResultCallback(bool success, List<KRFileInfo> failFileInfos);

        /// <summary>
        /// Runs synchronously. totalSize is the sum of the expected sizes. A file that is missing
        /// or has the wrong length fails without being hashed, and its full size is added to the
        /// progress at once. Cancellation returns without calling completeCallback.
        /// </summary>
        public static void CheckFilesMd5WithProgress(string destDirPath, List<KRFileInfo> fileInfos, CheckFileMd5ProgressCallback progressCallback,
                                                                                 CheckFileMd5ResultCallback completeCallback, CancellationToken cancellationToken = default)
        {

            long totalSize = 0;
            for (int i = 0; i < fileInfos.Count; i++)
            {
                totalSize += fileInfos[i].Size;
            }

            long currentCheckSize = 0;
            List<KRFileInfo> failfileInfos = [];
            for (int i = 0; i < fileInfos.Count; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                KRFileInfo fileInfo = fileInfos[i];
                string filePath = PathUtils.Combine(destDirPath, fileInfos[i].Path);

                System.IO.FileInfo fileInfoObj = new System.IO.FileInfo(filePath);
                if (!fileInfoObj.Exists || fileInfoObj.Length != fileInfo.Size)
                {
                    currentCheckSize += fileInfo.Size;

                    // 记录失败的
                    failfileInfos.Add(fileInfo);
                    // 进度回调
                    progressCallback(currentCheckSize, totalSize);
                }
                else
                {
                    // A copy of the progress reached before this file, so the per-block callback
                    // reports offset + bytes hashed. For example, after files of 100 and 200
                    // bytes, 50 hashed bytes of the third file report 350.
                    long tempCurrentCheckSize = currentCheckSize;

                    // The inner check only suppresses progress reports; cancellation is checked
                    // again after hashing, before the file is counted.
                    string md5 = MD5Util.CheckFileMd5WithProgress(filePath, (completedSize, fileTotalSize) =>
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            return;
                        }
                        progressCallback(tempCurrentCheckSize + completedSize, totalSize);
                    });

                    currentCheckSize += fileInfo.Size;

                    // 进度回调
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }
                    progressCallback(currentCheckSize, totalSize);

                    // 收集检查失败的文件信息
                    if (!string.Equals(md5, fileInfo.Md5, StringComparison.OrdinalIgnoreCase))
                    {
                        // The MD5 comparison ignores letter case, so upper- and lower-case hex
                        // digests of the same hash match.
                        failfileInfos.Add(fileInfo);
                    }
                }
            }


            // 完成回调
            if (failfileInfos.Count > 0)
            {
                // success is true exactly when no file failed; the list is passed in both cases
                // and is empty on success.
                completeCallback(false, failfileInfos);
            }
            else
            {
                completeCallback(true, failfileInfos);
            }
        }

        /// <summary>
        /// The first exclude prefix that path starts with decides the result; the whitelist needs
        /// an exact, whole-path match. For example, with excludes ["Saved/"] and whitelist
        /// ["Saved/a.ini"], "Saved/a.ini" gives false, "Saved/b.ini" gives true and "Data/x" gives
        /// false.
        /// </summary>
        private static bool IsExcludePathConfigContainsLocalPath(string path, List<string>? resourcesExcludePathList, List<string>? resourcesExcludeWhitePathList)
        {
            if (resourcesExcludePathList != null)
            {
                for (int i = 0; i < resourcesExcludePathList.Count; ++i)
                {
                    string excludePath = resourcesExcludePathList[i];
                    if (path.StartsWith(excludePath))
                    {
                        if (resourcesExcludeWhitePathList != null)
                        {
                            if (resourcesExcludeWhitePathList.Contains(path))
                            {
                                return false;
                            }
                            else
                            {
                                return true;
                            }
                        }
                        return true;
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// Like CheckFilesMd5WithProgress, but a file on disk also passes when its MD5 matches any
        /// entry with the same path and matching size, drawn from the remote list or from local
        /// entries under excluded, non-whitelisted paths.
        /// </summary>
        public static void CheckFilesMultiMd5WithProgress(string destDirPath, List<KRFileInfo> remoteFileInfos, List<KRFileInfo> localFileInfos, List<string>? resourcesExcludePathList, List<string>? resourcesExcludeWhitePathList,
                                                                CheckFileMd5ProgressCallback progressCallback,
                                                                CheckFileMd5ResultCallback completeCallback,
                                                                CancellationToken cancellationToken = default)
        {
            // A null or empty local list falls back to the plain check against remote entries
            // only.
            if (localFileInfos == null || localFileInfos.Count <= 0)
            {
                CheckFilesMd5WithProgress(destDirPath, remoteFileInfos, progressCallback, completeCallback, cancellationToken);
                return;
            }

            long totalSize = 0;
            // indexfile中文件path相同文件列表
            Dictionary<string, List<KRFileInfo>> sameFilesMap = [];
            // Entries with a blank path are left out of both the path map and totalSize.
            foreach (KRFileInfo fileInfo in remoteFileInfos)
            {
                if (!string.IsNullOrWhiteSpace(fileInfo.Path))
                {
                    if (!sameFilesMap.ContainsKey(fileInfo.Path))
                    {
                        sameFilesMap[fileInfo.Path] = [];
                    }
                    sameFilesMap[fileInfo.Path].Add(fileInfo);
                    totalSize += fileInfo.Size;
                }
            }

            // Local entries only add alternative acceptable sizes and hashes for their path; they
            // are not checked themselves and do not add to totalSize.
            foreach (KRFileInfo localFileInfo in localFileInfos)
            {
                if (!string.IsNullOrWhiteSpace(localFileInfo.Path) && IsExcludePathConfigContainsLocalPath(localFileInfo.Path, resourcesExcludePathList, resourcesExcludeWhitePathList))
                {
                    if (!sameFilesMap.ContainsKey(localFileInfo.Path))
                    {
                        sameFilesMap[localFileInfo.Path] = [];
                    }
                    sameFilesMap[localFileInfo.Path].Add(localFileInfo);
                }
            }

            long currentCheckSize = 0;
            List<KRFileInfo> failfileInfos = [];
            foreach (KRFileInfo fileInfo in remoteFileInfos)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                string filePath = PathUtils.Combine(destDirPath, fileInfo.Path);

                System.IO.FileInfo localfileInfoObj = new System.IO.FileInfo(filePath);
                // 本地文件不存在
                if (!localfileInfoObj.Exists)
                {
                    // A missing file fails without hashing, and its full expected size is added to
                    // the progress at once.
                    currentCheckSize += fileInfo.Size;

                    // 记录失败的
                    failfileInfos.Add(fileInfo);
                    // 进度回调
                    progressCallback(currentCheckSize, totalSize);
                }
                else // 本地文件存在
                {
                    // 与本地文件路径一致且文件大小一致的文件信息列表
                    IEnumerable<KRFileInfo> consistentSizeFileInfos = sameFilesMap[fileInfo.Path].Where(one => one.Size == localfileInfoObj.Length);
                    // 没有与本地文件路径一致且文件大小一致的文件信息记录,远端文件检查不通过,放入失败列表
                    if (!consistentSizeFileInfos.Any())
                    {
                        // The file exists, but no entry with this path has the same length, so it
                        // fails without hashing.
                        currentCheckSize += fileInfo.Size;

                        // 记录失败的
                        failfileInfos.Add(fileInfo);
                        // 进度回调
                        progressCallback(currentCheckSize, totalSize);
                    }
                    else
                    {
                        // A copy of the progress reached before this file; per-block progress is
                        // reported as this offset plus bytes hashed.
                        long tempCurrentCheckSize = currentCheckSize;
                        // 对应本地文件的实际md5
                        string actualmd5 = MD5Util.CheckFileMd5WithProgress(filePath, (completedSize, fileTotalSize) =>
                            {
                                if (cancellationToken.IsCancellationRequested)
                                {
                                    return;
                                }
                                progressCallback(tempCurrentCheckSize + completedSize, totalSize);
                            });

                        currentCheckSize += fileInfo.Size;

                        // 进度回调
                        if (cancellationToken.IsCancellationRequested)
                        {
                            return;
                        }
                        progressCallback(currentCheckSize, totalSize);

                        // Expected hashes are trimmed and lower-cased, and the actual hash is
                        // lower-cased. For example, if entries for one path have sizes 10 and 12
                        // and the file is 12 bytes, only the 12-byte entries' hashes are accepted,
                        // and each remote entry with that path hashes the same file again.
                        if (!consistentSizeFileInfos.Select(one => one.Md5.Trim().ToLower()).Contains(actualmd5.ToLower()))
                        {
                            failfileInfos.Add(fileInfo);
                        }
                    }
                }
            }

            // 完成回调
            if (failfileInfos.Count > 0)
            {
                // As in CheckFilesMd5WithProgress, success is true exactly when the fail list is
                // empty.
                completeCallback(false, failfileInfos);
            }
            else
            {
                completeCallback(true, failfileInfos);
            }
        }
    }
}
