/*
 * Installs a diff update group by group and verifies the results. ApplyFiles first turns the
 * non-diff Resource entries into move records. It then splits the index's groups into one segment
 * per pack, keeps only packs with a new update, and drops any segment whose outputs another bundle
 * already moved out. It reads each segment's persisted PatchedIndex to resume, checks free disk
 * space against a simulated peak, and starts the first pending group. Each group runs on its own
 * patch executor; its PatchFinished handler saves the index, deletes that group's old sources, and
 * starts the next group, so groups run strictly one after another. After the last group,
 * CheckApplyFiles MD5-checks every segment's temp directory on a pool task and reports the move
 * records through the result callback.
 */
using KRLogModule;
using MineVan;
using MineVan.KRTrack;
using MineVan.KRResources.Patch;
using KRSharedUtils;
using KRTrackReportModule;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace KRResources
{
    // 分片合并更新任务：按 SourcePackName 把 SrcFiles/DstFiles 组划分成多个独立的 patch iteration，
    // 每个 iteration 拥有独立的 temp 目录。顺序处理各组，全部 patch 完成后按 segment 逐个做 md5 校验，
    // 并为每个 segment 的 temp 目录生成搬运记录。
    // 断点续传按 segment 粒度进行：每个 segment 写一份状态文件，记录其中最后一个已 patch 完成的组的索引。
    public class KRGroupApplyTask : KRApplyTask
    {
        private long _deCompressSize = 0;
        /// <summary>
        /// Last completedSize seen by OnApplyProgressCallback, in both the APPLY and CHECK_MD5
        /// stages.
        /// </summary>
        private long _currentDeCompressSize = 0;

        private readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRGroupApplyTask>();

        // 顺序处理的 iteration 列表（每个 pack 一个 segment，安装顺序 = 包配置顺序）
        private List<KRPackApplySegment> _activeSegments = new List<KRPackApplySegment>();

        /// <summary>
        /// Holds one entry for every group in GroupInfos, indexed by global group index. The
        /// progress handler overwrites the current group's entry and then sums all entries, so
        /// groups patched in an earlier run or belonging to dropped segments stay at zero and match
        /// totals that count only pending groups.
        /// </summary>
        private List<KRPartialProgress> _partialProgressList;

        private KRResourceConfig _configManager;
        private readonly KRTrackGameContext _trackGameContext;

        /// <summary>
        /// Executor of the group being patched right now; each group replaces it, and Cancel
        /// destroys whichever one is current.
        /// </summary>
        private MineVan.KRResources.Patch.KRResourcePatchExecutor _patchExecutor;

        public KRGroupApplyTask(KRUpdateInfo updateInfo,
                                KRResourceConfig configManager,
                                string gameDirPath,
                                string downloadResPath,
                                KRIndexFile updateIndexFile,
                                List<KRFileInfo> updateInfoFileList,
                                ApplyProgressCallBack progressCallback,
                                ApplyResultCallback resultCallback,
                                long deCompressSize) : base(updateInfo, gameDirPath, downloadResPath, updateIndexFile, updateInfoFileList, progressCallback, resultCallback)
        {
            _configManager = configManager;
            _deCompressSize = deCompressSize;
            // Built once from the config and update info, and attached to every delete-old-files
            // tracking event.
            _trackGameContext = KRTrackGameContextFactory.FromUpdateInfo(configManager, updateInfo);
        }

        public override void ApplyFiles()
        {
            _totalCount = 0;
            _totalSize = 0;
            // Reset before any early return so that CheckApplyFiles always has a list to append
            // to.
            _moveFileRecords = new List<KRMoveFileRecord>();

            // 1) 处理 Resource（非 diff）条目
            List<KRFileInfo> resourceFiles = new List<KRFileInfo>();
            List<KRFileInfo> resourceList = _updateIndexFile.Resource;
            if (resourceList != null && resourceList.Count > 0)
            {
                for (int i = 0; i < resourceList.Count; i++)
                {
                    KRFileInfo fileInfo = resourceList[i];
                    string path = fileInfo.Path;
                    // Diff payloads are consumed by the patch executor rather than moved, so they
                    // are kept out of the move records.
                    if (path.EndsWith(".krdiff") || path.EndsWith(".krpdiff"))
                    {
                        _logger.LogInformation("Skip KRDiff File Move, Path: " + fileInfo.Path);
                        continue;
                    }
                    resourceFiles.Add(fileInfo);
                }
            }

            if (resourceFiles.Count > 0)
            {
                _moveFileRecords = BuildMoveFileRecordsForResources(resourceFiles);
            }

            // 2) 按 pack 切分 patch segment 并校准进度（过滤掉输出文件已被其他 bundle 填充的 segment）
            BuildPackSegments();
            // Must follow BuildPackSegments because it reads each segment's state file and temp
            // outputs. Running before the EnsureDir loop means dropped segments do not get their
            // temp directory recreated.
            DropSegmentsInstalledByOtherBundle();

            // 为每个有 diff 任务的 pack 确保 patch temp 目录存在。
            // 经过 DropSegmentsInstalledByOtherBundle 过滤后，_activeSegments 只包含待执行 patch 的 pack。
            foreach (KRPackApplySegment seg in _activeSegments)
            {
                _logger.LogInformation("Ensure Pack Patch Temp Dir Path: " + seg.TempDir);
                KRSharedUtils.FileUtils.EnsureDir(seg.TempDir);
            }

            // 3) 进度数组按全局索引声明大小，方便按段读写
            _partialProgressList = new List<KRPartialProgress>();
            // Sized by all groups, not only active ones, so the progress handler can index it
            // directly with a global index.
            for (int i = 0; i < _updateIndexFile.GroupInfos.Count; i++)
            {
                _partialProgressList.Add(new KRPartialProgress());
            }

            // 4) 处理断点续传：每个 segment 最后一个已 patch 的组（持久化状态），把对应 SrcFiles 从游戏目录清掉
            foreach (KRPackApplySegment segment in _activeSegments)
            {
                // If the last run stopped after saving the index but before deleting that group's
                // sources, this deletes them again. Earlier groups were already cleaned before
                // their successor started.
                int patchedLocalIndex = GetPatchedGroupIndex(segment);
                // A missing state file yields -1, so nothing is deleted for a segment that never
                // finished a group.
                if (patchedLocalIndex >= 0 && patchedLocalIndex < segment.GlobalIndices.Count)
                {
                    RemoveSourceFiles(segment.GlobalIndices[patchedLocalIndex]);
                }
            }

            // A fromLocalInclusive of -1 makes segment 0 also resume after its persisted index.
            // For example, segments with PatchedIndex 2 of 3 groups and -1 of 4 groups give (1,
            // 0).
            var (startSeg, startLocal) = NextUnpatched(0, -1);

            // 5) 为剩余未 patch 的组累加 _totalCount / _totalSize
            foreach (KRPackApplySegment segment in _activeSegments)
            {
                // A segment with PatchedIndex 1 contributes only its groups from local index 2
                // onward, so _totalSize and _totalCount cover just this run's work.
                int firstNeedsPatch = GetPatchedGroupIndex(segment) + 1;
                for (int i = firstNeedsPatch; i < segment.GlobalIndices.Count; i++)
                {
                    KRGroupFileInfo groupInfo = _updateIndexFile.GroupInfos[segment.GlobalIndices[i]];
                    foreach (KRFileInfo dstFile in groupInfo.DstFiles)
                    {
                        _totalSize += dstFile.Size;
                    }
                    _totalCount += groupInfo.DstFiles.Count;
                }
            }

            // Also reached when _activeSegments is empty; the check then verifies nothing and
            // reports success with only the resource move records.
            if (startSeg < 0)
            {
                // 所有 segment 都已 patch 完成（可能是全量/增量上一次成功所致），直接校验
                CheckApplyFiles();
                return;
            }

            long avaliableSize = GetDiskAvaliableSize();
            // 逐组处理，峰值磁盘占用按"写新 dst、删旧 src"逐组累计的最大值估算。
            long peekDiskUsage = CalcActiveSegmentsPeekDiskUsage();
            _logger.LogInformation("KRGroupApplyTask: AvaliableSize: " + avaliableSize.ToString() + ", NeededSize: " + peekDiskUsage.ToString());
            // A non-positive available size skips the check instead of failing the apply.
            if (avaliableSize > 0 && avaliableSize < peekDiskUsage)
            {
                OnApplyResultCallback(false, null, null, KRUpdateResult.ERROR_CODE_DISK_NOT_ENOUGH_SPACE, "Disk Not Enough Space, AvaliableSize: " + avaliableSize.ToString() + ", PeekDiskUsage: " + peekDiskUsage.ToString());
                return;
            }

            // Only the first pending group starts here; each later group is started by the
            // previous group's PatchFinished handler.
            PartialApplyFiles(startSeg, startLocal);
        }

        // 构造按 pack 切分的 segment 列表；每个 pack 一份，temp 目录按配置中的 cache_dir 拼接。
        private void BuildPackSegments()
        {
            // Rebuilt from scratch on every call, because GetNeedDiskSize calls this too.
            _activeSegments = new List<KRPackApplySegment>();

            Dictionary<string, KRPackUpdateInfo> packMap = new Dictionary<string, KRPackUpdateInfo>();
            if (_updateInfo.PackUpdateInfos != null)
            {
                foreach (KRPackUpdateInfo item in _updateInfo.PackUpdateInfos)
                {
                    // If PackName repeats, the later entry replaces the earlier one.
                    packMap[item.PackName] = item;
                }
            }

            Dictionary<string, KRPackApplySegment> map = new Dictionary<string, KRPackApplySegment>();
            List<KRPackApplySegment> order = new List<KRPackApplySegment>();
            // Segments are created in the order their pack first appears in GroupInfos. Each
            // segment's GlobalIndices stay in ascending index order, which is also the order its
            // groups are patched.
            for (int i = 0; i < _updateIndexFile.GroupInfos.Count; i++)
            {
                KRGroupFileInfo groupInfo = _updateIndexFile.GroupInfos[i];
                string packName = groupInfo.SourcePackName;
                if (string.IsNullOrEmpty(packName))
                {
                    // Every group must name a pack; a single empty name aborts the whole apply
                    // with an exception.
                    throw new InvalidOperationException($"GroupInfos[{i}] SourcePackName is empty, cannot resolve pack-level patch segment. Dest={groupInfo.Dest}");
                }
                KRPackApplySegment segment;
                if (!map.TryGetValue(packName, out segment))
                {
                    KRPackUpdateInfo packInfo;
                    if (!packMap.TryGetValue(packName, out packInfo))
                    {
                        throw new InvalidOperationException($"SourcePackName '{packName}' not found in PackUpdateInfos, cannot resolve pack cache dir.");
                    }
                    segment = new KRPackApplySegment();
                    segment.PackName = packName;
                    segment.HasNewUpdate = packInfo.HasNewUpdate;
                    // For example, a pack cache dir of cache/p1 with CacheDirName v2 gives
                    // cache/p1/v2/krpdiff_temp. The resume state file is kept in the same
                    // directory.
                    segment.TempDir = PathUtils.Combine(_configManager.GetPackCacheDirPath(packName), packInfo.CacheDirName, "krpdiff_temp");
                    map[packName] = segment;
                    order.Add(segment);
                }
                segment.GlobalIndices.Add(i);
            }
            foreach (KRPackApplySegment item in order)
            {
                // Packs without a new update are left out entirely, so their groups are never
                // patched, counted in progress, or MD5-checked.
                if (item.HasNewUpdate)
                {
                    _activeSegments.Add(item);
                }
                else
                {
                    _logger.LogInformation("Skip pack patch segment (no new update): " + item.PackName);
                }
            }
        }

        // 进度校准：把"输出文件已被下一个 bundle 填充"的 segment 直接丢掉。
        // 判定条件同时做双重硬性约束：
        //  1) 该 segment 的最后一个 DiffTask 已记录为 PatchedIndex（即当前 bundle 已 patch 完）；
        //  2) 该 segment 的所有输出文件均不在自身 TempDir 下。
        // 两条同时为真时，说明下一个 bundle 已经把这些文件移走，本次无需重复执行 patch。
        private void DropSegmentsInstalledByOtherBundle()
        {
            _activeSegments.RemoveAll(seg =>
            {
                bool movedOut = IsSegmentOutputMovedOutByOtherBundle(seg);
                if (movedOut)
                {
                    _logger.LogInformation("Skip pack patch segment (already installed by other bundle, temp moved out): " + seg.PackName);
                }
                return movedOut;
            });
        }

        /// <summary>
        /// An empty segment, or one whose last group is still pending, is never dropped. A single
        /// output still present in TempDir also keeps the segment active; its groups are then all
        /// patched, so NextUnpatched skips it, but CheckApplyFiles still verifies and moves its
        /// outputs.
        /// </summary>
        private bool IsSegmentOutputMovedOutByOtherBundle(KRPackApplySegment segment)
        {
            if (segment.GlobalIndices.Count == 0)
            {
                return false;
            }

            int patchedLocalIndex = GetPatchedGroupIndex(segment);
            if (patchedLocalIndex != segment.GlobalIndices.Count - 1)
            {
                return false;
            }

            foreach (int globalIndex in segment.GlobalIndices)
            {
                KRGroupFileInfo groupInfo = _updateIndexFile.GroupInfos[globalIndex];
                foreach (KRFileInfo dstFile in groupInfo.DstFiles)
                {
                    string tempPath = PathUtils.Combine(segment.TempDir, dstFile.Path);
                    if (File.Exists(tempPath))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        // 找出给定 (segIdx, localIndex) 之后的下一个尚未 patch 的 (segIdx, localIndex)；没有则返回 (-1, -1)
        private (int, int) NextUnpatched(int fromSeg, int fromLocalInclusive)
        {
            for (int s = fromSeg; s < _activeSegments.Count; s++)
            {
                KRPackApplySegment segment = _activeSegments[s];
                // A non-negative fromLocalInclusive is trusted as is and overrides fromSeg's
                // persisted index. Later segments always resume after their own persisted index.
                // For example, finishing local 2 of a 3-group segment passes 3, which is out of
                // range, so the search moves on to the next segment.
                int firstNeedsPatch = (s == fromSeg && fromLocalInclusive >= 0)
                    ? fromLocalInclusive
                    : GetPatchedGroupIndex(segment) + 1;
                if (firstNeedsPatch < segment.GlobalIndices.Count)
                {
                    return (s, firstNeedsPatch);
                }
            }
            return (-1, -1);
        }

        protected override void OnApplyProgressCallback(int state, long completedSize, long totalSize, long completedCount, long totalCount)
        {
            // Records the latest completed size before forwarding the progress unchanged to the
            // base class.
            _currentDeCompressSize = completedSize;
            base.OnApplyProgressCallback(state, completedSize, totalSize, completedCount, totalCount);
        }

        public override void Cancel()
        {
            base.Cancel();
            // Destroys the executor in flight. PatchFinished also checks IsCancelled, so the group
            // chain stops there as well.
            if (_patchExecutor != null)
            {
                MineVan.KRResources.Patch.KRPatchExecutorFactory.Destroy(_patchExecutor);
                _patchExecutor = null;
            }
        }

        // 读取某个 pack segment 已 patch 的最后一个 DiffTask 在该 pack segment 中的本地下标；
        // 读不到配置则返回 -1
        private int GetPatchedGroupIndex(KRPackApplySegment segment)
        {
            string configPath = PathUtils.Combine(segment.TempDir, KRResourceConfig.LAUNCHER_APPLY_CONFIG);
            MineVanApplyConfig? config = MineVanApplyConfig.Get(configPath);
            // -1 means no group is patched yet, so callers that add 1 start at local index 0.
            return config?.PatchedIndex ?? -1;
        }

        private void SetPatchedGroupIndex(KRPackApplySegment segment, int localIndex)
        {
            string configPath = PathUtils.Combine(segment.TempDir, KRResourceConfig.LAUNCHER_APPLY_CONFIG);
            // Reuses an existing state file and overwrites only State and PatchedIndex; a new file
            // also gets AppId from the config's ResId.
            MineVanApplyConfig? config = MineVanApplyConfig.Get(configPath);
            if (config == null)
            {
                config = new MineVanApplyConfig();
                config.AppId = _configManager.ResId;
            }
            config.State = MineVanApplyConfig.STATE_PATCHING;
            config.PatchedIndex = localIndex;
            MineVanApplyConfig.Save(config, configPath);
        }

        // 删除某个 group 的 SrcFiles（只删 SrcFiles，不删 DstFiles），并上报删除开始/成功事件
        private void RemoveSourceFiles(int partialIndex)
        {
            // The reported group numbers are 1-based global indices over all GroupInfos, not
            // positions within a segment.
            KRTrackReport.Report(new KRTrackReportEvent(40329,
                "starter_game_down_deleteOldFiles_begin",
                new Dictionary<string, object?>()
                {
                    ["download_type"] = string.IsNullOrEmpty(_updateInfo.UsingVersion) ? "download" : "update",
                    ["deleteFiles_group_now"] = partialIndex + 1,
                    ["deleteFiles_group_total"] = _updateIndexFile.GroupInfos.Count
                }, _trackGameContext));
            KRGroupFileInfo groupInfo = _updateIndexFile.GroupInfos[partialIndex];
            bool deleteSrcFilesSucc = true;
            // Deletion continues past failures. A failure only suppresses the success event and is
            // logged; it does not fail the apply.
            foreach (KRFileInfo fileInfo in groupInfo.SrcFiles)
            {
                string filePathInGameDir = PathUtils.Combine(_gameDirPath, fileInfo.Path);
                try
                {
                    KRSharedUtils.FileUtils.DeleteFile(filePathInGameDir);
                }
                catch (Exception)
                {
                    deleteSrcFilesSucc = false;
                    _logger.LogError("Delete source file failed, Path: " + filePathInGameDir);
                }
            }
            if (deleteSrcFilesSucc)
            {
                KRTrackReport.Report(new KRTrackReportEvent(40330,
                    "starter_game_down_deleteOldFiles_succ",
                    new Dictionary<string, object?>()
                    {
                        ["download_type"] = string.IsNullOrEmpty(_updateInfo.UsingVersion) ? "download" : "update",
                        ["deleteFiles_group_now"] = partialIndex + 1,
                        ["deleteFiles_group_total"] = _updateIndexFile.GroupInfos.Count
                    }, _trackGameContext));
            }
        }

        // 逐组计算峰值占用（叠加 dst 并扣除游戏目录中已存在的 src），单位字节，供磁盘空间校验使用
        // 兼容接口：从 partialIndex 开始计算到全部组的末尾
        private long CalcPeekDiskUsage(int partialIndex)
        {
            List<int> flatIndices = new List<int>();
            for (int i = partialIndex; i < _updateIndexFile.GroupInfos.Count; i++)
            {
                flatIndices.Add(i);
            }
            return CalcPeekDiskUsageOfIndices(flatIndices);
        }

        // 计算当前所有 Pack Segment 的峰值磁盘占用
        private long CalcActiveSegmentsPeekDiskUsage()
        {
            // Uses the same resume positions as ApplyFiles and flattens pending groups in patch
            // order across segments.
            List<int> flatIndices = new List<int>();
            foreach (KRPackApplySegment segment in _activeSegments)
            {
                int firstNeedsPatch = GetPatchedGroupIndex(segment) + 1;
                for (int i = firstNeedsPatch; i < segment.GlobalIndices.Count; i++)
                {
                    flatIndices.Add(segment.GlobalIndices[i]);
                }
            }
            return CalcPeekDiskUsageOfIndices(flatIndices);
        }

        // 按给定的"边序列"逐条叠加 dst 并扣除 src，返回峰值
        private long CalcPeekDiskUsageOfIndices(List<int> flatIndices)
        {
            List<long> srcInGameSize = new List<long>();
            List<long> dstSize = new List<long>();

            // The leading 0 shifts sources by one step, so step i subtracts the previous group's
            // sources. Each group's new files are thus counted before its own old sources are
            // freed, and the last group's sources are never subtracted. Example: A (dst 100, src
            // 80) then B (dst 50, src 30) gives 100, then 100+50-80=70, so the peak is 100.
            srcInGameSize.Add(0);
            foreach (int idx in flatIndices)
            {
                KRGroupFileInfo groupInfo = _updateIndexFile.GroupInfos[idx];
                long srcSize = 0;
                long dstTotal = 0;
                foreach (KRFileInfo srcFile in groupInfo.SrcFiles)
                {
                    string fileFullPath = PathUtils.Combine(_gameDirPath, srcFile.Path);
                    // Only sources still present in the game directory count, so after a resume,
                    // groups whose sources are already gone free nothing.
                    if (File.Exists(fileFullPath))
                    {
                        srcSize += srcFile.Size;
                    }
                }
                foreach (KRFileInfo dstFile in groupInfo.DstFiles)
                {
                    dstTotal += dstFile.Size;
                }
                srcInGameSize.Add(srcSize);
                dstSize.Add(dstTotal);
            }

            long peekDiskUsage = 0;
            long needUse = 0;
            for (int i = 0; i < dstSize.Count; i++)
            {
                needUse += dstSize[i];
                needUse -= srcInGameSize[i];
                // The peak starts at 0, so a sequence that only frees space reports 0.
                if (needUse > peekDiskUsage)
                {
                    peekDiskUsage = needUse;
                }
            }
            return peekDiskUsage;
        }

        private void CheckApplyFiles()
        {
            // Runs on a pool task, so the caller returns without waiting; the outcome is delivered
            // only through OnApplyResultCallback.
            Task.Run(() =>
            {
                List<KRFileInfo> moveSuccSrcFileList = new List<KRFileInfo>();
                List<KRMoveFileRecord> moveFileRecords = new List<KRMoveFileRecord>();
                List<KRFileInfo> failFileList = new List<KRFileInfo>();
                long failFileSize = 0;
                bool allSuccess = true;

                // Resource entries take precedence over patched outputs that share the same path.
                Dictionary<string, KRFileInfo> resourceFileMap = KRResourceHelper.TransformFileInfoArrayToMap(_updateIndexFile.Resource, true);

                // 预先按 segment 累积总字节数作为进度分母
                long totalCheckSize = 0;
                // Unlike _totalSize, this counts every group of each active segment, including
                // groups patched in earlier runs, because all outputs are checked.
                foreach (KRPackApplySegment srcSegment in _activeSegments)
                {
                    foreach (int idx in srcSegment.GlobalIndices)
                    {
                        foreach (KRFileInfo dstFile in _updateIndexFile.GroupInfos[idx].DstFiles)
                        {
                            totalCheckSize += dstFile.Size;
                        }
                    }
                }

                // 按 segment 顺序校验；每个 segment 校验完成后为其 temp 下通过校验的资源生成搬运记录。
                long progressBase = 0;
                foreach (KRPackApplySegment segment in _activeSegments)
                {
                    // A cancelled check returns without reporting any result.
                    if (_cts.Token.IsCancellationRequested)
                    {
                        return;
                    }

                    List<KRFileInfo> segmentDstFiles = new List<KRFileInfo>();
                    foreach (int idx in segment.GlobalIndices)
                    {
                        KRGroupFileInfo g = _updateIndexFile.GroupInfos[idx];
                        // 未显式写 source_pack_name 的 dst 在这里兜底回填为所属 group 的 pack。
                        foreach (KRFileInfo d in g.DstFiles)
                        {
                            // This writes into the shared index entries, so the filled-in pack
                            // name remains on them after the check.
                            if (string.IsNullOrEmpty(d.SourcePackName))
                            {
                                d.SourcePackName = g.SourcePackName;
                            }
                        }
                        segmentDstFiles.AddRange(g.DstFiles);
                    }

                    // 校验只看本 segment 的 temp 目录
                    long segBase = progressBase;
                    List<KRFileInfo> segFailFiles = new List<KRFileInfo>();
                    bool segSuccess = true;
                    // segSuccess starts true and segFailFiles empty, so they change only when the
                    // result callback reports a failure. Progress is offset by the sizes of
                    // segments already checked.
                    KRResourceHelper.CheckFilesMd5WithProgress(segment.TempDir, segmentDstFiles, (long completedSize, long totalSize) =>
                    {
                        OnApplyProgressCallback(KRUpdateState.CHECK_MD5, segBase + completedSize, totalCheckSize, 0, 0);
                    }, (bool success, List<KRFileInfo> failFileInfos) =>
                    {
                        segSuccess = success;
                        if (!success)
                        {
                            segFailFiles = failFileInfos;
                        }
                    }, _cts.Token);
                    progressBase += segmentDstFiles.Sum(f => f.Size);

                    Dictionary<string, KRFileInfo> segFailMap = KRResourceHelper.TransformFileInfoArrayToMap(segFailFiles, false);

                    List<KRFileInfo> segMoveFiles = new List<KRFileInfo>();
                    foreach (KRFileInfo fileInfo in segmentDstFiles)
                    {
                        // A path also present in Resource is neither moved from temp nor counted
                        // as a failure.
                        if (resourceFileMap.ContainsKey(fileInfo.Path))
                        {
                            _logger.LogWarning("BugFix File: " + fileInfo.Path + ", Use Resource File");
                            continue;
                        }
                        if (segFailMap.ContainsKey(fileInfo.Path))
                        {
                            failFileList.Add(fileInfo);
                            failFileSize += fileInfo.Size;
                            try
                            {
                                // Failed outputs are removed from temp so they are not moved
                                // later. A failed delete is only logged.
                                KRSharedUtils.FileUtils.DeleteFile(PathUtils.Combine(segment.TempDir, fileInfo.Path));
                            }
                            catch (Exception e)
                            {
                                _logger.LogError("Delete Apply Fail Temp File Fail, ErrorCode: " + e.HResult + ", ErrorMessage: " + e.Message);
                            }
                        }
                        else
                        {
                            segMoveFiles.Add(fileInfo);
                        }
                    }
                    if (!segSuccess)
                    {
                        allSuccess = false;
                    }
                    moveSuccSrcFileList.AddRange(segMoveFiles);
                    // 该 segment 自己的 temp 目录的搬运记录。
                    moveFileRecords.Add(new KRMoveFileRecord(segment.TempDir, segMoveFiles));
                }

                // Appends after the resource records built in ApplyFiles, so those are listed
                // first.
                _moveFileRecords!.AddRange(moveFileRecords);

                if (allSuccess)
                {
                    _isFinished = true;
                    OnApplyResultCallback(true, _moveFileRecords, null, 0, "");
                }
                else
                {
                    _applyFailFileInfos = failFileList;
                    _logger.LogWarning("Patch File Finished, Succ Count: " + moveSuccSrcFileList.Count.ToString() +
                                       ", Fail Count: " + _applyFailFileInfos.Count.ToString() +
                                       ", Fail File Total Size: " + failFileSize.ToString());
                    _isFinished = true;
                    // Even on failure, the move records for files that passed are returned along
                    // with the failed files.
                    OnApplyResultCallback(false, _moveFileRecords, _applyFailFileInfos, KRResourceError.APPLY_CHECK_MD5_NOT_MATCH, "UnZip File, Check Md5 Fail");
                }
            });
        }

        // 处理指定 (segIdx, localIndex) 的 DiffTask，完成后从指定位置继续推进到下一组；segments 全部完成时交给 CheckApplyFiles
        private void PartialApplyFiles(int segIdx, int localIndex)
        {
            KRPackApplySegment segment = _activeSegments[segIdx];
            // The global index selects the group, its progress entry and its sources; the local
            // index is what the state file stores.
            int globalIndex = segment.GlobalIndices[localIndex];

            KRGroupFileInfo groupInfo = _updateIndexFile.GroupInfos[globalIndex];
            string diffRelativePath = groupInfo.Dest;
            string krpDiffFilePath = ResolveDiffFilePath(groupInfo.SourcePackName, diffRelativePath);
            string tempDirPath = segment.TempDir;
            MineVan.KRResources.Patch.KRResourcePatchExecutor patchExecutor = MineVan.KRResources.Patch.KRPatchExecutorFactory.Create();
            // The field is overwritten for every group so that Cancel always reaches the current
            // executor.
            _patchExecutor = patchExecutor;
            patchExecutor.PatchProgressChanged = delegate (ulong patchedFileCount, ulong fileTotalCount, ulong patchingFileCurrSize, ulong patchingFileTotalSize,
                                                            ulong patchedCurrBytes, ulong patchTotalBytes) {
                _partialProgressList[globalIndex].fileSize = (long)patchedCurrBytes; // 只更新当前组的 patchedCurrBytes
                _partialProgressList[globalIndex].fileCount = (long)patchedFileCount;

                _logger.LogInformation("currentBytes: " + patchedCurrBytes.ToString() + ", totalBytes: " + patchTotalBytes.ToString());
                // Finished groups keep their final entries, so this sum grows across groups
                // instead of restarting at each group.
                long completedFileSize = 0;
                long completedFileCount = 0;
                foreach (KRPartialProgress partialProgress in _partialProgressList)
                {
                    completedFileSize += partialProgress.fileSize;
                    completedFileCount += partialProgress.fileCount;
                }
                OnApplyProgressCallback(KRUpdateState.APPLY, completedFileSize, _totalSize, completedFileCount, _totalCount);
            };

            patchExecutor.PatchFinished = delegate (int result) {
                _logger.LogInformation("Patch File Complete, Result Code: " + result.ToString());
                // After cancellation, no result is reported and the chain stops.
                if (IsCancelled)
                {
                    return;
                }
                // Only these result values become error results; any other value continues as a
                // finished group.
                if (result == 27 || result == 30)
                {
                    OnApplyResultCallback(false, null, null, KRUpdateResult.ERROR_CODE_FILE_OCCUPANCY, "DIR_PATCH FAIL, Because File OCCUPANCY");
                    return;
                }
                if (result == 24)
                {
                    OnApplyResultCallback(false, null, null, KRUpdateResult.ERROR_CODE_DISK_NOT_ENOUGH_SPACE, "DIR_PATCH FAIL, Because Disk Not Enough Space");
                    return;
                }
                if (result == 25 || result == 28)
                {
                    OnApplyResultCallback(false, null, null, KRUpdateResult.ERROR_CODE_FILE_PERMISSION_DENY, "DIR_PATCH FAIL, Because File Permission Deny");
                    return;
                }

                long completedFileSize = 0;
                long completedFileCount = 0;
                foreach (KRPartialProgress partialProgress in _partialProgressList)
                {
                    completedFileSize += partialProgress.fileSize;
                    completedFileCount += partialProgress.fileCount;
                }
                OnApplyProgressCallback(KRUpdateState.APPLY, completedFileSize, _totalSize, completedFileCount, _totalCount);

                try
                {
                    // The index is saved before sources are deleted, so an interruption between
                    // the two leaves the group marked patched, and ApplyFiles deletes its sources
                    // on the next run. A failed save stops the chain with the old sources
                    // untouched.
                    SetPatchedGroupIndex(segment, localIndex);
                }
                catch (Exception e)
                {
                    _logger.LogError($"SetPatchedGroupIndex Failed, segIdx:{segIdx}, localIndex:{localIndex}", null, null, e);
                    OnApplyResultCallback(false, null, null, KRUpdateResult.ERROR_CODE_FILE_OCCUPANCY, "DIR_PATCH FAIL, Because File OCCUPANCY");
                    return;
                }
                // 本组 patch 完成后，立刻把本组的旧 src 文件从游戏目录删掉
                RemoveSourceFiles(globalIndex);

                // localIndex + 1 may be past the segment's end, in which case the search continues
                // into the next segment from its persisted index.
                var (nextSeg, nextLocal) = NextUnpatched(segIdx, localIndex + 1);
                if (nextSeg >= 0)
                {
                    // Started on a pool task so this handler returns without waiting for the next
                    // group.
                    Task.Run(() => PartialApplyFiles(nextSeg, nextLocal));
                }
                else
                {
                    // 所有 segment 全部 patch 完成：将进度条收敛到 _totalSize
                    OnApplyProgressCallback(KRUpdateState.APPLY, _totalSize, _totalSize, _totalCount, _totalCount);
                    CheckApplyFiles();
                }
            };
            _logger.LogInformation("Start Patch File");
            // Outputs are expected in the segment's TempDir, where CheckApplyFiles verifies them
            // and the resume state file is kept.
            patchExecutor.StartAsyncEx(_gameDirPath, krpDiffFilePath, tempDirPath, TimeSpan.FromSeconds(1));
        }

        public override long GetNeedDiskSize()
        {
            // 峰值本质上等于剩余未 patch 组"逐组 +dst -src"的最大值
            BuildPackSegments();
            return CalcActiveSegmentsPeekDiskUsage();
        }
    }
}
