/*
 * Prepares one update run for a resource bundle by fetching pack index files from the CDN list and
 * working out which files still have to be downloaded. Run starts Exec on a background task. Exec
 * first looks for packs that the launcher download config marks as moving, recovers them by
 * fetching their origin indexes and moving files into each pack cache directory, and may finish
 * there. Otherwise it fetches one patch index, or several indexes that are then merged.
 * OnIndexFileReady applies group fallback, removes redundant recovered files, reuses files from
 * legacy and per-pack reuse directories, checks the rest against disk, and reports a sorted
 * download list and sizes. The results are kept in fields, so a later Run on a finished task
 * replays them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using KRDownloader;
using MineVan;
using MineVan.KRConfig;
using KRSharedUtils;
using KRUtils;
using KRLogModule;
using KRTrackReportModule;
using MineVan.KRTrack;

namespace KRResources
{
    /// <summary>
    /// State for one prepare run. Index callbacks may arrive on other threads and write the fields
    /// below; the completion handler then reports them. _isFinished and _downloadList together
    /// decide whether Exec replays an earlier result.
    /// </summary>
    public class KRPrepareTask
    {
        //下载完成回调
        private EventHandler<KRPrepareResultEventArgs> _completeEventHandler;
        //进度回调
        private EventHandler<KRPrepareProgressEventArgs> _progressEventHandler;
        //更新信息
        private KRUpdateInfo _updateInfo;
        //资源配置类
        private KRResourceConfig _configManager;
        //是否已经完成
        private bool _isFinished;
        //下载列表
        private List<KRDownloadInfo> _downloadList;
        //更新文件信息
        private List<KRFileInfo> _updateFileInfoList;
        //更新索引文件
        private KRIndexFile _indexFile;
        //是否是预下载
        private bool _isPreDownload;
        //取消Flag
        private CancellationTokenSource _cts = new CancellationTokenSource();
        //日志生成器
        private KRLogger _logger = KRLogModule.KRLog.Factory.CreateLogger<KRPrepareTask>();
        /// <summary>
        /// Built once in the constructor and passed to both tracking events that Exec and
        /// OnIndexFileReady report.
        /// </summary>
        private readonly KRTrackGameContext _trackGameContext;
        /// <summary>
        /// app 生效tag列表只做diff生效 full差分不生效
        /// </summary>
        private readonly string[] _requiredTags;

        /// <summary>
        /// ApplyGroupDiffFallback 是否实际触发过回退（决定是否重算 size）
        /// </summary>
        private bool _groupDiffFallbackApplied = false;

        /// <summary>
        /// 已经被迁移到 currentVersion 缓存目录的 moving pack indexFile（恢复 moving pack 后填充）
        /// </summary>
        private readonly Dictionary<string, KRIndexFile> _recoveredPackIndexFiles = new Dictionary<string, KRIndexFile>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// packName -> 恢复后 bundleCacheDirName
        /// </summary>
        private readonly Dictionary<string, string> _recoveredPackBundleCacheDirs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only stores arguments; no I/O or network work happens until Run. A null configManager
        /// leaves _requiredTags null and gives a default tracking context, but Exec and the index
        /// helpers later read _configManager directly.
        /// </summary>
        public KRPrepareTask(KRResourceConfig configManager, KRUpdateInfo updateInfo, EventHandler<KRPrepareProgressEventArgs> progressEventHandler,
            EventHandler<KRPrepareResultEventArgs> completeEventHandler, bool isPreDownload = false)
        {
            _completeEventHandler = completeEventHandler;
            _progressEventHandler = progressEventHandler;
            _updateInfo = updateInfo;
            _configManager = configManager;
            _isPreDownload = isPreDownload;
            // Null and an empty array are treated the same way by RecalcSizeFromFinalIndex: in
            // both cases no tag filtering counts as applied.
            _requiredTags = configManager?.ResolveRequiredTags();
            _trackGameContext = configManager == null
                ? new KRTrackGameContext()
                : KRTrackGameContextFactory.FromUpdateInfo(configManager, updateInfo);
        }


        /// <summary>
        /// 进度回调类型
        /// </summary>
        public delegate void IndexFileCallbackDelegate(bool succ, KRIndexFile indexFile, int errCode, string errMessage);

        /// <summary>
        /// 获取IndexFile
        /// </summary>
        private void GetFileIndexInfo(string type, IndexFileCallbackDelegate callback, KRPackUpdateInfo targetPack = null)
        {
            // Without an explicit pack, this takes the first pack that has a new update. First
            // throws when no such pack exists, so callers either pass a pack or make sure one
            // exists.
            KRPackUpdateInfo targetPackInfo = targetPack ?? _updateInfo.PackUpdateInfos.First(p => p.HasNewUpdate);

            string indexFileUrl = "";
            string md5 = "";
            string packCacheDir = "";
            string localFileName = "";

            // The origin type selects the full origin index, its md5 and the origin folder. Any
            // other type, such as the patch type that Exec passes, selects the normal update index
            // of the pack.
            if (type == KRUpdateInfo.KR_UPDATE_TYPE_ORIGIN)
            {
                indexFileUrl = targetPackInfo.OriginIndexFile;
                md5 = targetPackInfo.OriginIndexFileMd5;
                packCacheDir = targetPackInfo.OriginFolder;
                localFileName = KRResourceConfig.ORIGIN_INDEX_FILE_NAME;
            }
            else
            {
                indexFileUrl = targetPackInfo.IndexFileUrl;
                md5 = targetPackInfo.IndexFileMd5;
                packCacheDir = targetPackInfo.Folder;
                localFileName = KRResourceConfig.INDEX_FILE_NAME;
            }

            // The first CDN entry gives the primary URL and each further entry adds one fallback
            // URL in list order; for example, three CDNs give one primary URL and two fallbacks.
            // An empty CdnList fails at index 0.
            string url = UrlUtils.AppendPath(_updateInfo.CdnList[0].Url, indexFileUrl);
            List<string> otherUrlList = new List<string>();
            for (int i = 1; i < _updateInfo.CdnList.Count; i++)
            {
                otherUrlList.Add(UrlUtils.AppendPath(_updateInfo.CdnList[i].Url, indexFileUrl));
            }

            string packName = targetPackInfo.PackName;
            // The local copy lives under the pack cache dir, inside the pack's own CacheDirName,
            // so each pack keeps its own index file next to its resources.
            string localPath = PathUtils.Combine(_configManager.GetPackCacheDirPath(packName), targetPackInfo.CacheDirName, localFileName);

            string applyType = KRResourceHelper.GetApplyMethodFeature(_configManager);
            KRResourceHelper.GetFileIndexInfo(localPath, url, otherUrlList, md5,
                (succ, index, code, message) =>
                {
                    // Each entry is tagged with its pack before the caller sees it.
                    // CheckDownloadFiles, SortAndTransformToDownloadFormat and
                    // MoveReusableFilesBestEffort all use SourcePackName to route a file to its
                    // pack's cache dir and base URL.
                    if (succ && index != null)
                    {
                        if (index.normalResource != null) foreach (var f in index.normalResource) f.SourcePackName = packName;
                        if (index.groupResource != null) foreach (var f in index.groupResource) f.SourcePackName = packName;
                        if (index.ZipInfos != null) foreach (var z in index.ZipInfos) z.SourcePackName = packName;
                        if (index.PatchInfos != null) foreach (var z in index.PatchInfos) z.SourcePackName = packName;
                        if (index.GroupInfos != null) foreach (var g in index.GroupInfos) g.SourcePackName = packName;
                    }
                    // Also called on failure, with whatever index, code and message the helper
                    // reported, so callers must check succ first.
                    callback(succ, index, code, message);
                }, applyType, _requiredTags);
        }

        /// <summary>
        /// 获取多 Pack 合并 IndexFile（并发下载所有 Pack 的 IndexFile 并合并）
        /// </summary>
        private void GetMultiPackIndexFile(List<KRPackUpdateInfo> packs, IndexFileCallbackDelegate callback)
        {
            // Join pattern: one request is issued per pack, and the caller's callback fires
            // exactly once, either on the first failure or after the last success. Exec calls this
            // only when more than one pack has a new update; with an empty list no request is made
            // and the callback never fires.
            string applyType = KRResourceHelper.GetApplyMethodFeature(_configManager);
            int totalPacks = packs.Count;
            int completedPacks = 0;
            // Shared by all request callbacks and guarded by the lock below. After the first
            // failure it drops every later result, success or failure, so the caller never sees a
            // second callback.
            bool hasError = false;
            // 按 packs 列表顺序存储，eg: index[0] -> pack[0]
            KRIndexFile[] results = new KRIndexFile[totalPacks];

            for (int packIndex = 0; packIndex < totalPacks; packIndex++)
            {
                // A copy of the loop variable for each iteration, so each callback writes into its
                // own slot even if it runs after the loop has moved on.
                int capturedIndex = packIndex;
                var pack = packs[packIndex];
                string url = UrlUtils.AppendPath(_updateInfo.CdnList[0].Url, pack.IndexFileUrl);
                List<string> otherUrlList = new List<string>();
                for (int i = 1; i < _updateInfo.CdnList.Count; i++)
                {
                    otherUrlList.Add(UrlUtils.AppendPath(_updateInfo.CdnList[i].Url, pack.IndexFileUrl));
                }
                string localPath = PathUtils.Combine(_configManager.GetPackCacheDirPath(pack.PackName), pack.CacheDirName, KRResourceConfig.INDEX_FILE_NAME);

                KRResourceHelper.GetFileIndexInfo(localPath, url, otherUrlList, pack.IndexFileMd5,
                    (succ, index, code, message) =>
                    {
                        // The callbacks may run on different threads, so the slot write, the
                        // counter and the error flag are all updated under this lock. The merge
                        // and the caller's callback also run while the lock is held.
                        lock (results)
                        {
                            if (hasError) return;
                            if (!succ)
                            {
                                hasError = true;
                                callback(false, null, code, $"Failed to download indexFile for pack #{capturedIndex}: {message}");
                                return;
                            }
                            results[capturedIndex] = index;
                            completedPacks++;
                            // The merge only happens when every pack has been counted. With three
                            // packs, the third success triggers it, whatever order the responses
                            // arrive in.
                            if (completedPacks == totalPacks)
                            {
                                // 所有 Pack 都已完成，再统一做合并
                                var merged = MergeIndexFiles(results, applyType, packs);
                                callback(true, merged, 0, "");
                            }
                        }
                    }, applyType, _requiredTags);
            }
        }

        /// <summary>
        /// 获取多 Pack 合并原包 IndexFile（并发下载所有 Pack 的 originIndexFile 并合并）
        /// </summary>
        private void GetMultiPackOriginIndexFile(List<KRPackUpdateInfo> packs, IndexFileCallbackDelegate callback)
        {
            // Same join pattern as GetMultiPackIndexFile, but it uses each pack's origin index
            // URL, origin md5 and the origin index file name, while still caching under the pack's
            // CacheDirName.
            string applyType = KRResourceHelper.GetApplyMethodFeature(_configManager);
            int totalPacks = packs.Count;
            int completedPacks = 0;
            bool hasError = false;
            // 按 packs 列表顺序存储，eg: index[0] -> pack[0]
            KRIndexFile[] results = new KRIndexFile[totalPacks];

            for (int i = 0; i < totalPacks; i++)
            {
                int packIndex = i;
                var pack = packs[i];
                string url = UrlUtils.AppendPath(_updateInfo.CdnList[0].Url, pack.OriginIndexFile);
                List<string> otherUrlList = new List<string>();
                for (int j = 1; j < _updateInfo.CdnList.Count; j++)
                {
                    otherUrlList.Add(UrlUtils.AppendPath(_updateInfo.CdnList[j].Url, pack.OriginIndexFile));
                }
                string localPath = PathUtils.Combine(_configManager.GetPackCacheDirPath(pack.PackName), pack.CacheDirName, KRResourceConfig.ORIGIN_INDEX_FILE_NAME);

                KRResourceHelper.GetFileIndexInfo(localPath, url, otherUrlList, pack.OriginIndexFileMd5,
                    (succ, index, code, message) =>
                    {
                        lock (results)
                        {
                            // The first failure reports once; later responses are ignored, as in
                            // the patch-index variant.
                            if (hasError) return;
                            if (!succ)
                            {
                                hasError = true;
                                callback(false, null, code, $"Failed to download origin indexFile for pack #{packIndex}: {message}");
                                return;
                            }
                            results[packIndex] = index;
                            completedPacks++;
                            if (completedPacks == totalPacks)
                            {
                                // 所有 Pack 都已完成，再统一做合并
                                var merged = MergeIndexFiles(results, applyType, packs);
                                callback(true, merged, 0, "");
                            }
                        }
                    }, applyType, _requiredTags);
            }
        }

        /// <summary>
        /// 合并多个 IndexFile：resource 文件列表相加，deleteFile 文件列表相加
        /// </summary>
        private KRIndexFile MergeIndexFiles(KRIndexFile[] indexFiles, string applyType, List<KRPackUpdateInfo> packs = null)
        {
            // Resources are keyed by Path with the default, case-sensitive comparer, so for a
            // duplicate path the later pack wins. If packs A and B both list the same path, the
            // merged entry is B's, tagged with B's name.
            var normalResourceMap = new Dictionary<string, KRFileInfo>();
            var groupResourceMap = new Dictionary<string, KRFileInfo>();
            var mergedDeleteFiles = new List<string>();
            var mergedZipInfos = new List<KRMixedFileInfo>();
            var mergedPatchInfos = new List<KRMixedFileInfo>();
            var mergedGroupInfos = new List<KRGroupFileInfo>();
            var mergedApplyTypes = new List<string>();

            for (int packIdx = 0; packIdx < indexFiles.Length; packIdx++)
            {
                var index = indexFiles[packIdx];
                if (index == null) continue;
                // A missing or too short packs list leaves packName empty, and such files later
                // fall back to the version cache dir in CheckDownloadFiles.
                string packName = packs != null && packIdx < packs.Count ? packs[packIdx].PackName : "";
                if (index.normalResource != null)
                {
                    foreach (var file in index.normalResource)
                    {
                        file.SourcePackName = packName;
                        normalResourceMap[file.Path] = file;
                    }
                }
                if (index.groupResource != null)
                {
                    foreach (var file in index.groupResource)
                    {
                        file.SourcePackName = packName;
                        groupResourceMap[file.Path] = file;
                    }
                }
                if (index.DeleteFiles != null)
                {
                    // Delete lists are appended with duplicates; they are filtered against
                    // resources and made distinct only after the loop.
                    mergedDeleteFiles.AddRange(index.DeleteFiles);
                }
                if (index.ZipInfos != null)
                {
                    foreach (var zip in index.ZipInfos)
                    {
                        zip.SourcePackName = packName;
                    }
                    mergedZipInfos.AddRange(index.ZipInfos);
                }
                if (index.PatchInfos != null)
                {
                    foreach (var patch in index.PatchInfos)
                    {
                        patch.SourcePackName = packName;
                    }
                    mergedPatchInfos.AddRange(index.PatchInfos);
                }
                if (index.GroupInfos != null)
                {
                    foreach (var groupInfo in index.GroupInfos)
                    {
                        groupInfo.SourcePackName = packName;
                    }
                    mergedGroupInfos.AddRange(index.GroupInfos);
                }
                // applyTypes becomes a union that keeps the order in which each value is first
                // seen.
                if (index.applyTypes != null)
                {
                    foreach (var at in index.applyTypes)
                    {
                        if (!mergedApplyTypes.Contains(at))
                            mergedApplyTypes.Add(at);
                    }
                }
            }

            // 清理 deleteFiles 中也出现在 normalResource 或 groupResource 中的路径（文件未变化，无需删除）
            var resourcePaths = new HashSet<string>(normalResourceMap.Keys, StringComparer.OrdinalIgnoreCase);
            foreach (var key in groupResourceMap.Keys)
                resourcePaths.Add(key);
            // Matching here ignores case, unlike the resource maps. If pack A deletes x.dat while
            // pack B still lists X.dat as a resource, x.dat is dropped from the delete list.
            mergedDeleteFiles.RemoveAll(f => resourcePaths.Contains(f));

            // The merged index takes the apply type resolved from the config; the types found in
            // the individual indexes are carried separately in applyTypes.
            var merged = new KRIndexFile(applyType);
            merged.normalResource = normalResourceMap.Values.ToList();
            // Empty collections become null, except normalResource, which is always a list and may
            // be empty.
            merged.groupResource = groupResourceMap.Count > 0 ? groupResourceMap.Values.ToList() : null;
            merged.DeleteFiles = mergedDeleteFiles.Count > 0 ? mergedDeleteFiles.Distinct().ToList() : null;
            merged.ZipInfos = mergedZipInfos.Count > 0 ? mergedZipInfos : null;
            merged.PatchInfos = mergedPatchInfos.Count > 0 ? mergedPatchInfos : null;
            merged.GroupInfos = mergedGroupInfos.Count > 0 ? mergedGroupInfos : null;
            merged.applyTypes = mergedApplyTypes.Count > 0 ? mergedApplyTypes : null;

            _logger.LogInformation($"MergeIndexFiles: merged {indexFiles.Length} packs, normalResource={merged.normalResource?.Count ?? 0}, groupResource={merged.groupResource?.Count ?? 0}, deleteFiles={merged.DeleteFiles?.Count ?? 0}");
            return merged;
        }

        /// <summary>
        /// 后处理：对 App 生效 group 中资源不全的 group 进行 full 兜底降级。
        /// </summary>
        private void ApplyGroupDiffFallback(KRIndexFile indexFile)
        {
            // There is nothing to fall back on without group infos or a resource list.
            var groupInfos = indexFile.GroupInfos;
            if (groupInfos == null || groupInfos.Count == 0) return;
            if (indexFile.Resource == null) return;

            // Contexts are built for every pack in the update info, not only packs with new
            // updates. Each context holds the local pack cache dir and the origin base URL joined
            // with the origin folder.
            var packContexts = new Dictionary<string, KRIndexFileFilter.KRGroupFallbackPackContext>(StringComparer.OrdinalIgnoreCase);
            if (_updateInfo.PackUpdateInfos != null)
            {
                foreach (var p in _updateInfo.PackUpdateInfos)
                {
                    packContexts[p.PackName] = new KRIndexFileFilter.KRGroupFallbackPackContext
                    {
                        PackCacheDir = PathUtils.Combine(_configManager.GetPackCacheDirPath(p.PackName), p.CacheDirName),
                        OriginBaseUrl = PathUtils.Combine(p.OriginBaseUrl, p.OriginFolder),
                    };
                }
            }

            // The filter reports whether any group was changed. Only then is the flag set that
            // lets RecalcSizeFromFinalIndex overwrite the sizes from the update info.
            var changed = KRIndexFileFilter.ApplyGroupDiffFallback(indexFile, packContexts,
                _configManager.ResDirPath, _configManager.ResCacheDirPath);

            if (changed)
            {
                _groupDiffFallbackApplied = true;
                _logger.LogInformation($"ApplyGroupDiffFallback done, remainingGroups={indexFile.GroupInfos?.Count ?? 0}");
            }
        }

        /// <summary>
        /// 用最终索引重算 Size 和 UnCompressSize。
        /// 仅在确实触发了回源差分兜底或设置了资源分级 tag 时执行，以避免不必要地改动正常路径上的大小字段。
        /// </summary>
        private void RecalcSizeFromFinalIndex()
        {
            try
            {
                if (_indexFile == null) return;
                // Runs only when tags are set or a fallback actually happened. With null tags and
                // no fallback, the sizes from the update info are left as they are.
                bool noTag = _requiredTags == null || _requiredTags.Length == 0;
                if (noTag && !_groupDiffFallbackApplied) return;

                long newDownloadSize = KRIndexFileSizeCalculator.CalcDownloadSize(_indexFile);

                // The previous uncompressed size is passed as a base only when decompression is
                // needed; otherwise 0 is passed.
                long oldUnCompressSize = _updateInfo.NeedDeCompress ? _updateInfo.UnCompressSize : 0;
                long newUnCompressSize = KRIndexFileSizeCalculator.CalcUnCompressPeekSize(
                    _indexFile, _configManager.ResDirPath, oldUnCompressSize);

                _logger.LogInformation($"RecalcSizeFromFinalIndex: Size {_updateInfo.Size} -> {newDownloadSize}, " +
                    $"UnCompressSize {_updateInfo.UnCompressSize} -> {newUnCompressSize}, " +
                    $"requiredTags={(_requiredTags == null ? "null(max)" : string.Join(",", _requiredTags))}, " +
                    $"groupDiffFallbackApplied={_groupDiffFallbackApplied}");

                // These writes change the shared _updateInfo, which OnIndexFileReady later uses
                // for the tracking event and the result. This is why it runs after
                // CheckDownloadFiles but before the report.
                _updateInfo.Size = newDownloadSize;
                _updateInfo.UnCompressSize = newUnCompressSize;
            }
            catch (Exception ex)
            {
                // Any failure here keeps both sizes as they were, because the assignments come
                // after both calculations.
                _logger.LogWarning($"RecalcSizeFromFinalIndex fail, keep original size. ErrorCode={ex.HResult}, ErrorMessage={ex.Message}");
            }
        }

        /// <summary>
        /// 检测和清理复用文件（最佳努力：失败记录日志，不中断流程）
        /// </summary>
        private void CheckAndMoveReuseFiles(Dictionary<string, KRFileInfo> newFileInfos, Dictionary<string, KRFileInfo> oldFileInfos, string reUseVersionResourcesDirPath)
        {
            // Moving comes first and the source directory is deleted afterwards. The delete also
            // runs when the move loop stopped early on cancellation.
            MoveReusableFilesBestEffort(newFileInfos, oldFileInfos, reUseVersionResourcesDirPath);
            TryDeleteReuseSourceDirectoryBestEffort(reUseVersionResourcesDirPath);
        }

        /// <summary>
        /// 将可复用文件从旧来源移动到新缓存目录（最佳努力，单文件失败不影响其余文件）
        /// </summary>
        private void MoveReusableFilesBestEffort(Dictionary<string, KRFileInfo> newFileInfos, Dictionary<string, KRFileInfo> oldFileInfos,
            string sourceResourceDirPath)
        {
            // The map is null when the update info has no packs; every matching file is then
            // skipped by the route check below.
            var packCacheDirMap = BuildPackCacheDirMap();
            try
            {
                // Walks the old entries and acts only on paths that also exist in the new index
                // and that IsSameFile reports as the same file.
                foreach (string path in oldFileInfos.Keys)
                {
                    // Cancellation stops the remaining files; files already moved stay moved.
                    if (_cts.IsCancellationRequested) break;
                    KRFileInfo oldFileInfo = oldFileInfos[path];
                    KRFileInfo newFileInfo = null;
                    if (newFileInfos.ContainsKey(path))
                    {
                        newFileInfo = newFileInfos[path];
                    }
                    if (newFileInfo != null && KRFileInfo.IsSameFile(oldFileInfo, newFileInfo))
                    {
                        try
                        {
                            string sourcePath = PathUtils.Combine(sourceResourceDirPath, path);

                            //新文件目标路径
                            string newPackCacheDir;
                            // Without a pack route there is no target directory, so the file is
                            // left where it is.
                            if (packCacheDirMap == null ||
                                string.IsNullOrEmpty(newFileInfo.SourcePackName) ||
                                !packCacheDirMap.TryGetValue(newFileInfo.SourcePackName, out newPackCacheDir))
                            {
                                _logger.LogWarning("Skip reuse file because pack cache path is missing, Path=" + path + ", SourcePackName=" + newFileInfo.SourcePackName);
                                continue;
                            }
                            string newFilePath = PathUtils.Combine(newPackCacheDir, path);

                            //文件级复用
                            FileInfo oldFile = new FileInfo(sourcePath);
                            // Only sizes are compared on disk. A target that already has the
                            // expected size is kept, and a source with the expected size is moved
                            // over it.
                            FileInfo newFile = new FileInfo(newFilePath);
                            //cache dir 中已有大小正确的文件（newflat 格式或已迁移），跳过
                            if (newFile.Exists && newFile.Length == newFileInfo.Size)
                                continue;
                            //源路径文件存在且大小匹配，直接移动
                            if (oldFile.Exists && oldFile.Length == newFileInfo.Size)
                            {
                                FileUtils.Move(sourcePath, newFilePath);
                            }
                            else
                            {
                                //文件级复用失败，尝试分片级复用，重建新文件
                                TryMoveReusableChunkDirectoryBestEffort(oldFileInfo, newFileInfo, sourcePath, newFilePath);
                            }
                        }
                        catch (Exception ex)
                        {
                            // This per-file catch lets one failed move or chunk move leave the
                            // rest of the loop running; the outer catch covers failures while
                            // enumerating.
                            _logger.LogError($"CheckAndMoveReUseFiles Fail, Path is {path}, errCode is {ex.HResult}, errMessage is {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"CheckAndMoveReUseFiles Check Fail，ErrorCode: {ex.HResult}, ErrorMessage: {ex.Message}");
            }
        }

        /// <summary>
        /// 尝试将可复用的分片目录从旧文件位置移到新文件位置（最佳努力，失败不影响主流程）
        /// </summary>
        private void TryMoveReusableChunkDirectoryBestEffort(KRFileInfo oldFileInfo, KRFileInfo newFileInfo, string oldFilePath, string newFilePath)
        {
            // Chunk directories are derived from file paths by the downloader, so old and new
            // chunk dirs follow the same naming as their files.
            string oldChunkDirPath = KRDownloader.KRDownloader.GetChunkDownloadDirPath(oldFilePath);
            string newChunkDirPath = KRDownloader.KRDownloader.GetChunkDownloadDirPath(newFilePath);
            if (string.IsNullOrEmpty(oldChunkDirPath) || string.IsNullOrEmpty(newChunkDirPath))
            {
                _logger.LogError($"Get Chunk Dir Path Fail, Old Chunk Path is {oldChunkDirPath}, New ChunkDirPath is {newChunkDirPath}, OldFilePath is {oldFilePath}, NewFilePath is {newFilePath}");
                return;
            }

            // Three guards: the old chunk dir must exist, every chunk must match, and the target
            // chunk dir must not exist, so existing progress at the target is never replaced.
            if (!Directory.Exists(oldChunkDirPath) || !KRFileInfo.IsAllChunkSame(oldFileInfo, newFileInfo) || Directory.Exists(newChunkDirPath))
            {
                return;
            }

            FileInfo newFile = new FileInfo(newFilePath);
            // A target file of the wrong size is removed, so CheckDownloadFiles sees a missing
            // file plus a chunk dir and marks it as resuming.
            if (newFile.Exists && newFile.Length != newFileInfo.Size)
            {
                FileUtils.DeleteFile(newFilePath);
            }
            // Exceptions are not caught here; they reach the per-file catch in
            // MoveReusableFilesBestEffort.
            FileUtils.MoveDirectory(oldChunkDirPath, newChunkDirPath);
        }

        /// <summary>
        /// 构建 packName → packCacheDirPath 映射（multi-pack 模式下复用文件路由用）
        /// </summary>
        private Dictionary<string, string> BuildPackCacheDirMap()
        {
            // Null here is distinct from an empty map, and callers check for it. Keys ignore case;
            // a repeated pack name keeps the last path.
            if (_updateInfo.PackUpdateInfos == null || _updateInfo.PackUpdateInfos.Count == 0)
                return null;
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pack in _updateInfo.PackUpdateInfos)
                map[pack.PackName] = PathUtils.Combine(_configManager.GetPackCacheDirPath(pack.PackName), pack.CacheDirName);
            return map;
        }

        /// <summary>
        /// 尝试删除复用来源目录（最佳努力，失败只记日志，不影响当前更新流程）
        /// </summary>
        private void TryDeleteReuseSourceDirectoryBestEffort(string sourceResourceDirPath)
        {
            // Removes the whole reuse source directory, including files that were not moved.
            try
            {
                //删除旧版本资源目录
                FileUtils.DeleteDirectory(sourceResourceDirPath);
            }
            catch (Exception ex)
            {
                _logger.LogError($"CheckAndMoveReUseFiles Delete ReuseVersionResourcesDirPath Fail, Path is {sourceResourceDirPath}, errCode is {ex.HResult}, errMessage is {ex.Message}");
            }
        }

        /// <summary>
        /// 尝试复用 0.6.0 fork 的 Res/{currentVersion}_ircdir 平铺缓存目录（最佳努力，失败只记日志，不影响当前更新流程）
        /// </summary>
        private void TryReuseLegacyFlatCurrentCacheBestEffort(MineVanDownloadConfig downloadConfig, KRIndexFile newMergedIndex,
            Dictionary<string, KRFileInfo> newFileInfoMap)
        {
            // Legacy reuse only applies when a download config exists and the update info has
            // packs to route files into.
            if (downloadConfig == null || _updateInfo.PackUpdateInfos == null || _updateInfo.PackUpdateInfos.Count == 0)
                return;

            KRLegacyFlatCacheSource legacySource = null;
            // Set only after the file moves finish without an exception; the finally block needs
            // it before it will clean up.
            bool cleanupPointer = false;
            var migrationService = new KRLegacyFlatCacheReuseService(_configManager, _updateInfo);
            try
            {
                legacySource = TryResolveLegacyFlatCurrentCacheSource(downloadConfig);
                if (legacySource == null)
                    return;

                var oldFlatIndex = TryParseLegacyFlatIndexBestEffort(legacySource.CacheDirPath);
                if (oldFlatIndex == null)
                {
                    _logger.LogWarning("Legacy flat cache index not found or invalid, Path=" + legacySource.CacheDirPath);
                    return;
                }

                // Unsupported apply temp files are removed before group apply progress is
                // migrated, and both happen before the file moves.
                migrationService.DeleteUnsupportedLegacyApplyTempsBestEffort(legacySource.CacheDirPath);
                migrationService.TryMigrateLegacyFlatGroupApplyProgressBestEffort(legacySource, oldFlatIndex, newMergedIndex);

                // The legacy index was parsed with the Group apply type, and its resources are
                // mapped by path for the same-file comparison used by per-pack reuse.
                var oldFlatFileInfos = KRResourceHelper.TransformFileInfoArrayToMap(oldFlatIndex.Resource, false);
                MoveReusableFilesBestEffort(newFileInfoMap, oldFlatFileInfos, legacySource.CacheDirPath);
                cleanupPointer = true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"TryReuseLegacyFlatCurrentCacheBestEffort failed, ErrorCode={ex.HResult}, ErrorMessage={ex.Message}");
            }
            finally
            {
                // The pointer is cleared and the legacy dir deleted only after a resolved source,
                // finished moves and no cancellation. After an exception or a cancel both stay in
                // place, so the next run resolves them again.
                if (legacySource != null && cleanupPointer && !_cts.IsCancellationRequested)
                {
                    migrationService.ClearLegacyFlatReusePointerBestEffort(downloadConfig, legacySource);
                    TryDeleteLegacyFlatCacheBestEffort(legacySource.CacheDirPath);
                }
            }
        }

        /// <summary>
        /// Chooses which legacy cache directory to read from. It returns null, with a warning, when
        /// the name is empty, refused by the path check, or the directory is missing.
        /// </summary>
        private KRLegacyFlatCacheSource TryResolveLegacyFlatCurrentCacheSource(MineVanDownloadConfig downloadConfig)
        {
            string legacyCacheDirName = downloadConfig.EffectiveCacheDirName;
            bool clearTopLevelReuseAfterUse = false;
            // When the config already points at this update's version and cache dir, that
            // directory is the current target, so the reuse dir name is read instead and flagged
            // for clearing. For example, equal versions, equal cache names and reuse name r1 give
            // ResCacheDirPath/r1 with ClearTopLevelReuseAfterUse set.
            if (string.Equals(downloadConfig.Version, _updateInfo.Version, StringComparison.Ordinal) &&
                string.Equals(downloadConfig.EffectiveCacheDirName, _updateInfo.CacheDirName, StringComparison.Ordinal) &&
                !string.IsNullOrEmpty(downloadConfig.EffectiveReUseCacheDirName))
            {
                legacyCacheDirName = downloadConfig.EffectiveReUseCacheDirName;
                clearTopLevelReuseAfterUse = true;
            }

            // The name is checked with IsSafePathSegment before it is joined to the cache root.
            if (string.IsNullOrEmpty(legacyCacheDirName) || !KRLegacyResourceMigrationService.IsSafePathSegment(legacyCacheDirName))
            {
                _logger.LogWarning("Skip legacy flat cache reuse because cache dir name is invalid, CacheDirName=" + legacyCacheDirName);
                return null;
            }

            string legacyCacheDir = Path.Combine(_configManager.ResCacheDirPath, legacyCacheDirName);
            if (!Directory.Exists(legacyCacheDir))
            {
                _logger.LogWarning("Skip legacy flat cache reuse because cache dir does not exist, CacheDirName=" + legacyCacheDirName + ", CacheDirPath=" + legacyCacheDir);
                return null;
            }

            return new KRLegacyFlatCacheSource
            {
                CacheDirName = legacyCacheDirName,
                CacheDirPath = legacyCacheDir,
                ClearTopLevelReuseAfterUse = clearTopLevelReuseAfterUse
            };
        }

        /// <summary>
        /// Returns null when the index file is missing or cannot be parsed. The Group apply type is
        /// used regardless of what the config resolves.
        /// </summary>
        private KRIndexFile TryParseLegacyFlatIndexBestEffort(string legacyCacheDir)
        {
            var legacyIndexPath = Path.Combine(legacyCacheDir, KRResourceConfig.INDEX_FILE_NAME);
            if (!File.Exists(legacyIndexPath)) return null;

            try
            {
                return new KRIndexFileFactory(File.ReadAllText(legacyIndexPath), KRApplyType.Group).Create();
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"Parse legacy flat index failed, Path={legacyIndexPath}, ErrorCode={ex.HResult}, ErrorMessage={ex.Message}");
                return null;
            }
        }

        private void TryDeleteLegacyFlatCacheBestEffort(string legacyCacheDir)
        {
            try
            {
                FileUtils.DeleteDirectory(legacyCacheDir);
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"Delete legacy flat cache failed, Path={legacyCacheDir}, ErrorCode={ex.HResult}, ErrorMessage={ex.Message}");
            }
        }

        /// <summary>
        /// 检测需要下载的文件
        /// </summary>
        private Dictionary<string, KRFileInfo> CheckDownloadFiles(Dictionary<string, KRFileInfo> newFileInfoMap, string newVersionResourceDirPath, out long downloadFinishedSize)
        {
            // Keys here use the default case-sensitive comparer, unlike BuildPackCacheDirMap.
            Dictionary<string, string> packCacheDirMap = null;
            if (_updateInfo.PackUpdateInfos != null && _updateInfo.PackUpdateInfos.Count > 0)
            {
                packCacheDirMap = new Dictionary<string, string>();
                foreach (var pack in _updateInfo.PackUpdateInfos)
                {
                    packCacheDirMap[pack.PackName] = PathUtils.Combine(_configManager.GetPackCacheDirPath(pack.PackName), pack.CacheDirName);
                }
            }

            // 终态 pack（无新更新）的文件无需加入下载列表
            var terminalPackNames = new HashSet<string>();
            if (_updateInfo.PackUpdateInfos != null)
            {
                foreach (var pack in _updateInfo.PackUpdateInfos)
                {
                    if (!pack.HasNewUpdate)
                        terminalPackNames.Add(pack.PackName);
                }
            }

            downloadFinishedSize = 0;
            Dictionary<string, KRFileInfo> downloadFileMap = new Dictionary<string, KRFileInfo>();
            foreach (string path in newFileInfoMap.Keys)
            {
                if (_cts.IsCancellationRequested) break;
                KRFileInfo newFileInfo = newFileInfoMap[path];
                // 终态 pack 的文件不进下载列表
                if (!string.IsNullOrEmpty(newFileInfo.SourcePackName) && terminalPackNames.Contains(newFileInfo.SourcePackName))
                    continue;
                // 根据 pack 路由到正确的 cache 目录
                string targetPackCacheDir;
                // Files with no known pack are checked under the version cache dir passed in.
                if (packCacheDirMap != null && !string.IsNullOrEmpty(newFileInfo.SourcePackName) && packCacheDirMap.ContainsKey(newFileInfo.SourcePackName))
                    targetPackCacheDir = packCacheDirMap[newFileInfo.SourcePackName];
                else
                    targetPackCacheDir = newVersionResourceDirPath;
                string resourcePath = PathUtils.Combine(targetPackCacheDir, path);

                try
                {
                    FileInfo file = new FileInfo(resourcePath);
                    //分片文件需要通过分片校验
                    string chunkDirPath = KRDownloader.KRDownloader.GetChunkDownloadDirPath(resourcePath);
                    // An existing file of the right size with no chunk dir counts as done: an
                    // expected 100 bytes found as 100 bytes adds 100 to downloadFinishedSize. A
                    // wrong size or a leftover chunk dir means the file is queued with
                    // IsDownloading set.
                    if (file.Exists)
                    {
                        if (file.Length == newFileInfo.Size && !Directory.Exists(chunkDirPath))
                        {
                            downloadFinishedSize += file.Length;
                        }
                        else
                        {
                            newFileInfo.IsDownloading = true;
                            downloadFileMap.Add(path, newFileInfo);
                        }
                    }
                    else
                    {
                        // A missing file with a chunk dir is flagged as resuming; a missing file
                        // without one is queued as a fresh download.
                        if (Directory.Exists(chunkDirPath))
                        {
                            newFileInfo.IsDownloading = true;
                        }
                        downloadFileMap.Add(path, newFileInfo);
                    }
                }
                catch (Exception ex)
                {
                    // If the file cannot be inspected, it is queued as a new download rather than
                    // dropped.
                    downloadFileMap.Add(path, newFileInfo);//获取资源大小失败就当作新的下载
                    _logger.LogWarning($"Check Reuse File Size Fail, Add To Download List, ErrCode is {ex.HResult}, ErrMessage is {ex.Message}");
                }
            }

            return downloadFileMap;
        }

        /// <summary>
        /// 对下载列表的文件进行排序，格式简化，用于给下载模块下载
        /// </summary>
        private List<KRDownloadInfo> SortAndTransformToDownloadFormat(Dictionary<string, KRFileInfo> downloadFileMap)
        {
            List<KRDownloadInfo> resultList = new List<KRDownloadInfo>();
            // Ordering comes from how KRFileInfo values compare to each other; the path keys play
            // no part in it.
            var orderedList = downloadFileMap.OrderByDescending(pair => pair.Value);

            // 构建 pack 路由映射
            var packCacheDirNames = new Dictionary<string, string>();
            var packBaseUrls = new Dictionary<string, string>();
            if (_updateInfo.PackUpdateInfos != null)
            {
                foreach (var pack in _updateInfo.PackUpdateInfos)
                {
                    packCacheDirNames[pack.PackName] = pack.CacheDirName;
                    packBaseUrls[pack.PackName] = PathUtils.Combine(pack.BaseUrl, pack.Folder);
                }
            }

            foreach (var pair in orderedList)
            {
                KRFileInfo fileInfo = pair.Value;
                string resourceDirName = "";
                string packBaseUrlPrefix = "";
                if (!string.IsNullOrEmpty(fileInfo.SourcePackName) &&
                    packCacheDirNames.ContainsKey(fileInfo.SourcePackName))
                {
                    // A file whose pack is known gets a directory of pack name joined with the
                    // pack's CacheDirName, and a URL prefix of the pack BaseUrl plus Folder. All
                    // other files use the plain transform.
                    resourceDirName = PathUtils.Combine(fileInfo.SourcePackName, packCacheDirNames[fileInfo.SourcePackName]);
                    packBaseUrlPrefix = packBaseUrls[fileInfo.SourcePackName];
                }
                KRDownloadInfo downloadInfo = string.IsNullOrEmpty(resourceDirName)
                    ? KRResourceHelper.TransformFileInfoToDownloadInfo(fileInfo)
                    : KRResourceHelper.TransformFileInfoToDownloadInfoWithPackRouting(fileInfo, resourceDirName, packBaseUrlPrefix);
                resultList.Add(downloadInfo);
            }

            return resultList;
        }

        /// <summary>
        /// 获取匹配的 moving pack 列表（version + cacheDirName 均与 DownloadingConfig 一致）
        /// </summary>
        private List<KRPackUpdateInfo> GetMatchingMovingPacks(MineVanDownloadConfig downloadConfig)
        {
            // No config, no pack states or no pack infos means nothing to recover.
            if (downloadConfig?.PackStates == null || _updateInfo.PackUpdateInfos == null)
                return new List<KRPackUpdateInfo>();

            // A pack counts only when its saved state is moving and both the version and the
            // effective cache dir name match the update info exactly, compared ordinally.
            return _updateInfo.PackUpdateInfos
                .Where(packInfo =>
                    downloadConfig.PackStates.TryGetValue(packInfo.PackName, out var state) &&
                    state.IsMoving &&
                    string.Equals(state.Version, packInfo.Version, StringComparison.Ordinal) &&
                    string.Equals(state.EffectiveCacheDirName, packInfo.CacheDirName, StringComparison.Ordinal))
                .ToList();
        }

        /// <summary>
        /// 清理恢复成功的 pack DownloadingConfig 中的 moving 状态字段。
        /// </summary>
        private void FinalizeRecoveredPackStates(string launcherDownloadConfigPath)
        {
            // Reloads the config from disk instead of using an in-memory copy. Setting the same
            // values again is harmless, so the repeated calls from recovery, Exec and
            // OnIndexFileReady are safe.
            MineVanDownloadConfig downloadConfig = MineVanDownloadConfig.Get(launcherDownloadConfigPath);
            if (downloadConfig == null) return;
            foreach (string packName in _recoveredPackIndexFiles.Keys)
            {
                var packState = downloadConfig.GetOrCreatePackState(packName);
                packState.IsMoving = false;
                packState.MovingCacheDirName = "";
            }
            MineVanDownloadConfig.Save(downloadConfig, launcherDownloadConfigPath);
        }

        /// <summary>
        /// 构建 pack 恢复所需的文件移动记录列表。
        /// 遍历各 pack 的全量索引，找出 moving 状态 cacheDir 中确实存在的文件，
        /// 优先从 pack cacheDir 查找；若不在则按顺序搜索 moving cacheDir 及其临时子目录。
        /// </summary>
        private List<KRMoveFileRecord> BuildPackRecoveryMoveRecords(
            List<KRPackUpdateInfo> movingPacks,
            MineVanDownloadConfig downloadConfig,
            Dictionary<string, KRIndexFile> originIndexFiles)
        {
            // key = 搜索目录绝对路径, value = 需要从该目录移动的文件列表
            var dirToFiles = new Dictionary<string, List<KRFileInfo>>(StringComparer.OrdinalIgnoreCase);

            // Packs without an origin index or a resource list add no records.
            foreach (var packInfo in movingPacks)
            {
                if (!originIndexFiles.TryGetValue(packInfo.PackName, out var originIndexFile))
                    continue;
                if (originIndexFile.Resource == null) continue;

                downloadConfig.PackStates.TryGetValue(packInfo.PackName, out var state);
                string packCacheDir = PathUtils.Combine(_configManager.GetPackCacheDirPath(packInfo.PackName), packInfo.CacheDirName);
                // An empty moving name disables the two temp dirs that belong to the moving cache
                // dir, leaving only the pack cache dir and its krpdiff_temp.
                string movingCacheDirName = state?.MovingCacheDirName ?? "";
                // movingCacheDirName 为空表示没有 moving 中间态，此时仅扫描 pack cacheDir
                string movingCacheDir = string.IsNullOrEmpty(movingCacheDirName) ? ""
                    : PathUtils.Combine(_configManager.ResCacheDirPath, movingCacheDirName);

                // 搜索顺序：pack cacheDir → krpdiff_temp → krdiff_temp → krzip_temp
                string[] searchDirs = new[]
                {
                    packCacheDir,
                    PathUtils.Combine(packCacheDir, "krpdiff_temp"),
                    string.IsNullOrEmpty(movingCacheDir) ? "" : PathUtils.Combine(movingCacheDir, "krdiff_temp"),
                    string.IsNullOrEmpty(movingCacheDir) ? "" : PathUtils.Combine(movingCacheDir, "krzip_temp"),
                };

                // Each file is recorded under the first directory in search order where it exists.
                // A file found both in the pack cache dir and in krdiff_temp is taken from the
                // pack cache dir. Files found nowhere get no record.
                foreach (var fileInfo in originIndexFile.Resource)
                {
                    foreach (var searchDir in searchDirs)
                    {
                        if (string.IsNullOrEmpty(searchDir)) continue;
                        string candidatePath = PathUtils.Combine(searchDir, fileInfo.Path);
                        if (!File.Exists(candidatePath)) continue;

                        if (!dirToFiles.TryGetValue(searchDir, out var files))
                        {
                            files = new List<KRFileInfo>();
                            dirToFiles[searchDir] = files;
                        }
                        files.Add(fileInfo);
                        break; // 找到即停止向后续目录搜索
                    }
                }
            }

            // One move record per source directory, each holding all files found there.
            return dirToFiles
                .Select(kv => new KRMoveFileRecord(kv.Key, kv.Value))
                .ToList();
        }

        /// <summary>
        /// 将恢复的 pack 资源文件写入 local_index.txt（绝对路径 baseDir = ResDirPath/local_index.txt）
        /// </summary>
        private void UpdateRecoveredPackResourceRecord(IEnumerable<KRIndexFile> originIndexFiles)
        {
            // Resources of every recovered origin index are flattened into one list; with none
            // there is nothing to record.
            var recoveredResources = originIndexFiles
                .Where(indexFile => indexFile.Resource != null)
                .SelectMany(indexFile => indexFile.Resource)
                .ToList();
            if (recoveredResources.Count == 0)
                return;

            string resourceRecordPath = PathUtils.Combine(_configManager.ResDirPath, KRResourceConfig.LOCAL_INDEX_FILE_NAME);
            // A missing record is created from the recovered resources; an existing record is
            // updated with them, then saved back to the same path under ResDirPath.
            var resourceRecord = KRGameResourceRecord.Get(resourceRecordPath);
            if (resourceRecord == null)
            {
                resourceRecord = new KRGameResourceRecord { Resource = recoveredResources };
            }
            else
            {
                resourceRecord.UpdateResource(recoveredResources);
            }
            KRGameResourceRecord.Save(resourceRecord, resourceRecordPath);
        }

        /// <summary>
        /// 删除恢复的 pack 中不再被当前索引引用的冗余文件
        /// </summary>
        private bool DeleteRecoveredPackRedundantFiles(IEnumerable<KRIndexFile> recoveredIndexes, KRIndexFile remainingIndex,
            out int errorCode, out string errorMessage)
        {
            errorCode = 0;
            errorMessage = "";

            // A path is protected when the remaining index or any recovered index lists it.
            // Comparison ignores case.
            var referencedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (remainingIndex?.Resource != null)
            {
                foreach (var fileInfo in remainingIndex.Resource)
                    referencedPaths.Add(fileInfo.Path);
            }
            foreach (var index in recoveredIndexes)
            {
                if (index.Resource == null) continue;
                foreach (var fileInfo in index.Resource)
                    referencedPaths.Add(fileInfo.Path);
            }

            // Candidates are the union of the recovered indexes' delete lists, deduplicated
            // ignoring case. If a recovered index deletes a.dat and b.dat while the remaining
            // index lists A.dat, only b.dat is removed.
            var deletablePaths = recoveredIndexes
                .Where(indexFile => indexFile.DeleteFiles != null)
                .SelectMany(indexFile => indexFile.DeleteFiles)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            var deletedPaths = new List<string>();
            foreach (var path in deletablePaths)
            {
                if (referencedPaths.Contains(path)) continue;

                try
                {
                    // Delete paths are relative to ResDirPath. The first failure returns false
                    // with its code and message and skips the record update below.
                    FileUtils.DeleteFile(PathUtils.Combine(_configManager.ResDirPath, path));
                    deletedPaths.Add(path);
                }
                catch (Exception ex)
                {
                    errorCode = ex.HResult;
                    errorMessage = ex.Message;
                    _logger.LogError($"Delete recovered pack redundant file fail, Path={path}, ErrorCode={ex.HResult}, ErrorMessage={ex.Message}");
                    return false;
                }
            }

            // The local index record drops only the paths that were actually deleted, and only
            // when a record file already exists.
            if (deletedPaths.Count > 0)
            {
                string resourceRecordPath = PathUtils.Combine(_configManager.ResDirPath, KRResourceConfig.LOCAL_INDEX_FILE_NAME);
                var resourceRecord = KRGameResourceRecord.Get(resourceRecordPath);
                if (resourceRecord != null)
                {
                    resourceRecord.DeleteResource(deletedPaths);
                    KRGameResourceRecord.Save(resourceRecord, resourceRecordPath);
                }
            }

            return true;
        }

        /// <summary>
        /// 恢复所有 moving pack：并行下载各 pack 全量索引，批量移动缺失文件到各自 pack cacheDir，
        /// 成功后写入 local_index 资源记录，清零 DownloadingConfig。
        /// 异步执行，完成后通过回调通知 Exec 继续正常流程。
        /// </summary>
        private void RecoverMovingPacks(string launcherDownloadConfigPath, MineVanDownloadConfig downloadConfig,
            List<KRPackUpdateInfo> movingPacks, Action<bool, bool, int, string> callback)
        {
            // Shared by all origin-index callbacks under its lock. The finalized flag makes the
            // caller's callback fire once: on the first failure, or after every pack has
            // succeeded. Exec only calls this with at least one pack.
            var originIndexFiles = new Dictionary<string, KRIndexFile>(StringComparer.OrdinalIgnoreCase);
            int completedCount = 0;
            bool finalized = false;

            foreach (var packInfo in movingPacks)
            {
                // Each pack is passed explicitly, so each request fetches that pack's own origin
                // index.
                GetFileIndexInfo(KRUpdateInfo.KR_UPDATE_TYPE_ORIGIN,
                    (succ, indexFile, errCode, errMessage) =>
                    {
                        lock (originIndexFiles)
                        {
                            if (finalized)
                                return;

                            // An index with no resource list is treated like a failed download,
                            // because recovery needs the full file list.
                            if (!succ || indexFile == null || indexFile.Resource == null)
                            {
                                finalized = true;
                                callback(false, false, errCode, $"Recover moving pack '{packInfo.PackName}' origin index failed: {errMessage}");
                                return;
                            }

                            originIndexFiles[packInfo.PackName] = indexFile;
                            completedCount++;
                            if (completedCount != movingPacks.Count)
                                return;

                            // Only the last successful callback gets past here; the move work then
                            // runs outside the lock on that callback's thread.
                            finalized = true;
                        }

                        var moveRecords = BuildPackRecoveryMoveRecords(movingPacks, downloadConfig, originIndexFiles);
                        if (moveRecords.Count == 0)
                        {
                            // 无需移动：文件可能已随升级追平，直接记录资源并清零配置
                            OnMoveComplete(true, 0, "", null);
                            return;
                        }

                        // The move task reports through the same local function used when there is
                        // nothing to move.
                        new KRMoveFileTask(_configManager.ResDirPath, moveRecords, OnMoveComplete).Run();
                    }, packInfo);
            }

            void OnMoveComplete(bool moveSucc, int moveErrCode, string moveErrMessage, string moveFailPath)
            {
                if (!moveSucc)
                {
                    if (!string.IsNullOrEmpty(moveFailPath))
                        _logger.LogError($"Recover moving pack file fail, Path={moveFailPath}, ErrorCode={moveErrCode}, ErrorMessage={moveErrMessage}");
                    // A missing file marks the installed bundle as repairing before the failure is
                    // reported.
                    if (moveErrCode == KRUpdateResult.ERROR_CODE_FILE_MISSING)
                    {
                        MarkInstalledBundleRepairing();
                    }
                    callback(false, false, moveErrCode, moveErrMessage);
                    return;
                }

                UpdateRecoveredPackResourceRecord(originIndexFiles.Values);

                // 对所有参与恢复的 pack 写入当前新版本版本号并验证
                foreach (var packInfo in movingPacks)
                {
                    // The version is written, then read back. A mismatch fails recovery before the
                    // pack is marked as recovered, so no later step downloads on top of it.
                    _configManager.WritePackVersion(packInfo.PackName, packInfo.Version);
                    if (!string.Equals(_configManager.ReadPackVersion(packInfo.PackName), packInfo.Version, StringComparison.Ordinal))
                    {
                        // 写失败：不能安全地保留 LastCompleteVersion，也不能让本次更新继续下载到新目录
                        callback(false, false, KRResourceError.UPDATE_FLOW_UPDATE_INFO_INVALID,
                            "Write recovered pack version failed, PackName=" + packInfo.PackName + ", Version=" + packInfo.Version);
                        return;
                    }
                    var packState = downloadConfig.GetOrCreatePackState(packInfo.PackName);
                    // Taken from the in-memory config passed in, before
                    // FinalizeRecoveredPackStates writes the cleared moving state to disk.
                    _recoveredPackBundleCacheDirs[packInfo.PackName] = packState.MovingCacheDirName;
                    _recoveredPackIndexFiles[packInfo.PackName] = originIndexFiles[packInfo.PackName];
                }

                // 恢复完成，清除所有 moving pack 的中间态并持久化
                FinalizeRecoveredPackStates(launcherDownloadConfigPath);

                // 从 GameServerConfig 重建 updateInfo，包含所有 pack 的版本号
                var gameServerConfig = _configManager.KRGameServerConfig;
                // The update info is rebuilt from the game server config so that it reflects the
                // pack versions just written. Without that config, or when the rebuild fails,
                // recovery fails.
                var newUpdateInfo = gameServerConfig == null ? null
                    : KRCheckUpdateFlow.RebuildUpdateInfoFromBundle(_configManager, gameServerConfig,
                        _updateInfo.BundleName, _updateInfo.UsingVersion);
                if (newUpdateInfo == null)
                {
                    callback(false, false, KRResourceError.UPDATE_FLOW_UPDATE_INFO_INVALID,
                        "Rebuild UpdateInfo failed after recovering moving packs, BundleName=" + _updateInfo.BundleName);
                    return;
                }
                // Replaced before the callback, so Exec and OnIndexFileReady work on the rebuilt
                // info. The second flag is true when nothing is left to update, which makes Exec
                // finish without fetching an index.
                _updateInfo = newUpdateInfo;
                callback(true, !newUpdateInfo.HasNewUpdate, 0, "");
            }
        }

        private void MarkInstalledBundleRepairing()
        {
            try
            {
                // Writes the current update info into the installed config and sets the bundle
                // state to repairing. A failure is only logged, so the move error that was already
                // reported is not replaced.
                KRInstalledConfig installedConfig = KRInstalledConfig.GetOrCreate(_configManager.InstalledConfigFilePath, _configManager.ResId);
                installedConfig.UpdateBundleFromUpdateInfo(_updateInfo);
                installedConfig.GetOrCreateBundle(_updateInfo.BundleName).State = KRInstalledConfig.STATE_REPAIRING;
                KRInstalledConfig.Save(installedConfig, _configManager.InstalledConfigFilePath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Recover moving pack file missing, but write installed config failed: " + ex.Message);
            }
        }

        /// <summary>
        /// 执行任务
        /// </summary>
        public void Run()
        {
            // Each Run creates a new cancellation source, so Cancel affects the run in progress,
            // or the most recently started one.
            _cts = new CancellationTokenSource();
            Task.Run(() =>
            {
                Exec();
            });
        }

        /// <summary>
        /// 取消任务
        /// </summary>
        public void Cancel()
        {
            // Loops that check the token stop early, and the recovery wait ends with no completion
            // event raised.
            _cts.Cancel();
        }

        /// <summary>
        /// 执行主逻辑
        /// </summary>
        private void Exec()
        {
            _logger.LogInformation($"Start Run");

            //检查完成直接返回数据
            if (_isFinished && _downloadList != null)
            {
                _logger.LogInformation("prepareTask has finished, skip restart");
                _completeEventHandler(this, new KRPrepareResultEventArgs()
                {
                    Success = true,
                    KRDownloadInfoList = _downloadList,
                    KRUpdateFileInfoList = _updateFileInfoList,
                    KRUpdateIndexFile = _indexFile,
                });
                return;
            }

            // download_type is preDownload when the flag is set, download when no version is in
            // use, and update otherwise.
            KRTrackReport.Report(new KRTrackReportEvent(
                40310,
                "starter_game_down_checkGameResources_begin",
                new Dictionary<string, object>
                {
                    ["download_type"] = _isPreDownload ? "preDownload" : string.IsNullOrEmpty(_updateInfo.UsingVersion) ? "download" : "update",
                    ["disk_properties"] = _configManager.DiskType
                }, _trackGameContext));

            // The stopwatch is handed to OnIndexFileReady, so the end event measures the whole
            // check, including the asynchronous index fetch.
            Stopwatch checkGameResourcesCostWatch = new Stopwatch();
            checkGameResourcesCostWatch.Start();

            //检查是否存在 moving pack 恢复需求
            string launcherDownloadConfigPath = Path.Combine(_configManager.ResCacheDirPath, KRResourceConfig.LAUNCHER_DOWNLOAD_CONFIG);
            MineVanDownloadConfig downloadConfig = null;
            if (File.Exists(launcherDownloadConfigPath))
            {
                downloadConfig = MineVanDownloadConfig.Get(launcherDownloadConfigPath);
            }

            var movingPacks = GetMatchingMovingPacks(downloadConfig);
            if (movingPacks.Count > 0 && downloadConfig != null)
            {
                _logger.LogInformation("Found recoverable moving packs, BundleName=" + _updateInfo.BundleName + ", Packs=" + string.Join(",", movingPacks.Select(p => p.PackName)));
                // Blocks this background task until recovery reports back. Waiting with the token
                // lets Cancel end the wait, after which Exec returns without raising a completion
                // event.
                using (var recoveryCompleted = new ManualResetEventSlim(false))
                {
                    var recoverySucc = false;
                    var allMovingPacksRecovered = false;
                    var recoveryErrorCode = 0;
                    var recoveryErrorMessage = "";

                    RecoverMovingPacks(launcherDownloadConfigPath, downloadConfig, movingPacks, (succ, allRecovered, errCode, errMessage) =>
                    {
                        recoverySucc = succ;
                        allMovingPacksRecovered = allRecovered;
                        recoveryErrorCode = errCode;
                        recoveryErrorMessage = errMessage;
                        recoveryCompleted.Set();
                    });

                    try
                    {
                        recoveryCompleted.Wait(_cts.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        _logger.LogInformation("Recover moving packs cancelled");
                        return;
                    }

                    // Recovery failures are reported with the MOVE state.
                    if (!recoverySucc)
                    {
                        _completeEventHandler(this, new KRPrepareResultEventArgs()
                        {
                            Success = false,
                            ErrorCode = recoveryErrorCode,
                            ErrorMessage = recoveryErrorMessage,
                            ErrorState = KRUpdateState.MOVE
                        });
                        return;
                    }

                    if (allMovingPacksRecovered)
                    {
                        int deleteErrorCode;
                        string deleteErrorMessage;
                        // Everything is already recovered and no new index will be fetched, so
                        // only the recovered indexes protect paths from deletion.
                        if (!DeleteRecoveredPackRedundantFiles(_recoveredPackIndexFiles.Values, null, out deleteErrorCode, out deleteErrorMessage))
                        {
                            _completeEventHandler(this, new KRPrepareResultEventArgs()
                            {
                                Success = false,
                                ErrorCode = deleteErrorCode,
                                ErrorMessage = deleteErrorMessage,
                                ErrorState = KRUpdateState.MOVE,
                            });
                            return;
                        }
                        FinalizeRecoveredPackStates(launcherDownloadConfigPath);
                        // Ends the run here with the rebuilt update info; no download list is
                        // produced.
                        _completeEventHandler(this, new KRPrepareResultEventArgs()
                        {
                            Success = true,
                            UpdateInfo = _updateInfo,
                            AllMovingPacksRecovered = true,
                            RecoveredPackNames = movingPacks.Select(p => p.PackName).ToList(),
                            RecoveredBundleCacheDirNames = movingPacks
                                .Select(p => _recoveredPackBundleCacheDirs.GetValueOrDefault(p.PackName))
                                .Where(name => !string.IsNullOrEmpty(name))
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .ToList(),
                        });
                        return;
                    }
                }
            }

            //有新更新的 pack 列表
            var packsWithNewUpdate = _updateInfo.PackUpdateInfos?.Where(p => p.HasNewUpdate).ToList()
                ?? new List<KRPackUpdateInfo>();
            // More than one pack with an update uses the merged multi-pack index. Otherwise the
            // single path expects exactly one, and First throws when there are none.
            var isMultiPackMode = packsWithNewUpdate.Count > 1;

            if (isMultiPackMode)
            {
                // 多 pack 模式：并发下载各 Pack 的 indexFile 后合并
                GetMultiPackIndexFile(packsWithNewUpdate, (succ, indexFile, errCode, errMessage) =>
                    OnIndexFileReady(succ, indexFile, errCode, errMessage, checkGameResourcesCostWatch));
            }
            else
            {
                // 单 pack 模式：取唯一有新更新的 pack 的 index 文件
                GetFileIndexInfo(KRUpdateInfo.KR_UPDATE_TYPE_PATCH, (succ, indexFile, errCode, errMessage) =>
                    OnIndexFileReady(succ, indexFile, errCode, errMessage, checkGameResourcesCostWatch), packsWithNewUpdate.First());
            }
        }

        private void OnIndexFileReady(bool succ, KRIndexFile indexFile, int errCode, string errMessage, Stopwatch checkGameResourcesCostWatch)
        {
            if (succ)
            {
                _logger.LogInformation("Get Index File Succ, File Count: " + indexFile?.Resource?.Count);
                //对资源不全的 app group 做 full 兜底降级
                if (indexFile != null)
                {
                    // The fallback runs before the index is stored and before the file map is
                    // built, so the stored list, the download check and the size recalculation all
                    // see the result.
                    ApplyGroupDiffFallback(indexFile);
                }
                _indexFile = indexFile;
                _updateFileInfoList = indexFile?.Resource;

                //多 pack 恢复后，清除新索引中已废弃的 pack 文件
                if (_recoveredPackIndexFiles.Count > 0)
                {
                    int deleteErrorCode;
                    string deleteErrorMessage;
                    if (!DeleteRecoveredPackRedundantFiles(_recoveredPackIndexFiles.Values, indexFile, out deleteErrorCode, out deleteErrorMessage))
                    {
                        _completeEventHandler(this, new KRPrepareResultEventArgs()
                        {
                            Success = false,
                            ErrorCode = deleteErrorCode,
                            ErrorMessage = deleteErrorMessage,
                            ErrorState = KRUpdateState.MOVE,
                        });
                        return;
                    }
                    FinalizeRecoveredPackStates(Path.Combine(_configManager.ResCacheDirPath, KRResourceConfig.LAUNCHER_DOWNLOAD_CONFIG));
                }

                Dictionary<string, KRFileInfo> newFileInfoMap = KRResourceHelper.TransformFileInfoArrayToMap(indexFile?.Resource);

                //当前资源的缓存目录
                string newVersionResourceDirPath = Path.Combine(_configManager.ResCacheDirPath, _updateInfo.CacheDirName);

                _logger.LogInformation("Start Check Download File Infos");

                //启动器下载状态配置类
                var downloadConfig = MineVanDownloadConfig.Get(_configManager.ResDownloadingConfigFilePath);

                //旧版本 0.6.0 平铺 fork 缓存仅作为当前 currentVersion_ircdir 的复用兜底
                if (indexFile != null)
                {
                    // Legacy and per-pack reuse both run before CheckDownloadFiles, so files moved
                    // into place count as finished instead of being downloaded again.
                    TryReuseLegacyFlatCurrentCacheBestEffort(downloadConfig, indexFile, newFileInfoMap);
                }

                //多 pack 时为每个 pack 独立处理复用目录
                if (downloadConfig?.PackStates != null)
                {
                    foreach (var packState in downloadConfig.PackStates)
                    {
                        string packName = packState.Key;
                        string packReuseDirName = packState.Value.EffectiveReUseCacheDirName;
                        if (string.IsNullOrEmpty(packReuseDirName))
                            continue;
                        // The reuse dir sits under the pack's cache dir path and is used only when
                        // its index file exists. CheckAndMoveReuseFiles deletes that dir after
                        // moving what matches.
                        string packReuseDirPath = Path.Combine(_configManager.GetPackCacheDirPath(packName), packReuseDirName);
                        string packReuseIndexPath = Path.Combine(packReuseDirPath, KRResourceConfig.INDEX_FILE_NAME);
                        if (File.Exists(packReuseIndexPath))
                        {
                            _logger.LogInformation($"ReUse Index File Exist for pack {packName}, Path: {packReuseIndexPath}, Try Reuse File");
                            KRResourceHelper.ParseFileIndexInfo(packReuseIndexPath, (parseSucc, oldIndexFile, code, msg) =>
                            {
                                if (parseSucc && oldIndexFile != null && oldIndexFile.Resource != null)
                                {
                                    _logger.LogInformation($"Parse Reuse Index File Succ for pack {packName}, Start Check Reuse File");
                                    var oldFileInfoMap = KRResourceHelper.TransformFileInfoArrayToMap(oldIndexFile.Resource);
                                    CheckAndMoveReuseFiles(newFileInfoMap, oldFileInfoMap, packReuseDirPath);
                                }
                            }, KRResourceHelper.GetApplyMethodFeature(_configManager));
                        }
                    }
                }

                long downloadFinishedSize = 0;
                var downloadFileMap = CheckDownloadFiles(newFileInfoMap, newVersionResourceDirPath, out downloadFinishedSize);
                _downloadList = SortAndTransformToDownloadFormat(downloadFileMap);

                //按最终索引重算下载大小
                RecalcSizeFromFinalIndex();

                // Together with _downloadList this makes a later Run replay this result instead of
                // repeating the work.
                _isFinished = true;

                checkGameResourcesCostWatch.Stop();
                long? diskAvailableSize = KRDiskUtils.DiskAvailableSize(newVersionResourceDirPath);
                KRTrackReportModule.KRTrackReport.Report(new MineVan.KRTrack.KRTrackReportEvent(
                    40311,
                    "starter_game_down_checkGameResources_end",
                    new Dictionary<string, object>
                    {
                        ["download_type"] = _isPreDownload ? "preDownload" : string.IsNullOrEmpty(_updateInfo.UsingVersion) ? "download" : "update",
                        ["disk_properties"] = _configManager.DiskType,
                        ["time_consuming_process"] = $"{checkGameResourcesCostWatch.ElapsedMilliseconds}",
                        ["game_download_required_space"] = _updateInfo.Size - downloadFinishedSize,
                        ["game_decompression_required_space"] = _updateInfo.UnCompressSize,
                        ["download_disk_space"] = diskAvailableSize
                    }, _trackGameContext));

                _completeEventHandler(this, new KRPrepareResultEventArgs()
                {
                    Success = true,
                    KRDownloadInfoList = _downloadList,
                    KRUpdateFileInfoList = _updateFileInfoList,
                    KRUpdateIndexFile = _indexFile,
                    CompletedSize = downloadFinishedSize,
                    UpdateInfo = _updateInfo,
                    RecoveredPackNames = _recoveredPackIndexFiles.Keys.ToList(),
                    RecoveredBundleCacheDirNames = _recoveredPackBundleCacheDirs.Where(entry => _recoveredPackIndexFiles.ContainsKey(entry.Key)).Select(entry => entry.Value)
                        .Where(name => !string.IsNullOrEmpty(name))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList(),
                });
            }
            else
            {
                // Index fetch failures carry the helper's code and message without an ErrorState.
                _completeEventHandler(this, new KRPrepareResultEventArgs()
                {
                    Success = false,
                    ErrorCode = errCode,
                    ErrorMessage = errMessage,
                });
            }
        }
    }
}
