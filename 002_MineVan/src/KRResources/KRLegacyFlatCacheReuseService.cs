/*
 * Carries finished work from an old shared cache directory into the per-pack cache directories.
 * Migration reads the old directory's apply config, and its PatchedIndex says how many groups of
 * the old flat index were fully built. Each of those groups is matched by signature to exactly one
 * group of the new merged index and its output files are moved into that pack's krpdiff_temp. Each
 * pack then gets an apply config whose PatchedIndex covers only the unbroken run of migrated
 * groups from its first group. Every step logs and swallows its own failures, so a failed
 * migration only leaves more work to redo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KRLogModule;

namespace KRResources {
    /// <summary>
    /// 旧版平铺 cacheDir 的复用/迁移 helper。
    ///
    /// 背景：老启动器的增量下载把所有 pack 的文件都塞进一个平铺的 cacheDir（以及
    /// 派生的 krdiff_temp/ / krzip_temp/），导致：
    ///   1) reuse 状态只能是全局单指针，无法表达任意 pack 子集并存；
    ///   2) 多个 pack 共享一个 cacheDir，并发写导致相互踩踏。
    /// 现在启动器为每个 pack 维护自己独立的 {packCacheDir}/{cacheDirName}/ 树；但存量客户端
    /// 遗留的旧平铺 cacheDir，其中已完成的文件不能丢 —— 这就是本 helper 要兑现的语义。
    /// </summary>
    internal sealed class KRLegacyFlatCacheReuseService {
        /// <summary>
        /// Supplies each pack's cache directory path and the ResId written into newly created apply
        /// configs.
        /// </summary>
        private readonly KRResourceConfig _configManager;
        /// <summary>
        /// Its PackUpdateInfos list decides which packs may receive migrated groups; groups from
        /// any other pack are ignored.
        /// </summary>
        private readonly KRUpdateInfo _updateInfo;
        private readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRLegacyFlatCacheReuseService>();

        public KRLegacyFlatCacheReuseService(KRResourceConfig configManager, KRUpdateInfo updateInfo) {
            _configManager = configManager;
            _updateInfo = updateInfo;
        }

        /// <summary>
        /// The two temp directories are deleted by separate calls, so a failure on the first still
        /// lets the second be tried.
        /// </summary>
        internal void DeleteUnsupportedLegacyApplyTempsBestEffort(string legacyCacheDir) {
            TryDeleteLegacyApplyTempBestEffort(Path.Combine(legacyCacheDir, "krdiff_temp"));
            TryDeleteLegacyApplyTempBestEffort(Path.Combine(legacyCacheDir, "krzip_temp"));
        }

        /// <summary>
        /// 覆盖写下载安装包并重新安装时，旧 cacheDir 可能已经在上一轮中途执行过部分改写。
        /// 这里只使用当前安装包 flat index 的 group.Dest 与 size 签名识别已经构建完成的旧 group，
        /// 并把已完成 group 的输出投影到目标 pack 子工作区。没有任何进度 marker 时直接返回。
        /// </summary>
        internal void TryMigrateLegacyFlatGroupApplyProgressBestEffort(
            KRLegacyFlatCacheSource source,
            KRIndexFile oldFlatIndex,
            KRIndexFile newMergedIndex) {
            // With no groups on either side no signature can match, so there is nothing to
            // migrate.
            if (oldFlatIndex.GroupInfos == null || oldFlatIndex.GroupInfos.Count == 0 ||
                newMergedIndex.GroupInfos == null || newMergedIndex.GroupInfos.Count == 0) {
                return;
            }

            string legacyGroupTempDir = Path.Combine(source.CacheDirPath, "krpdiff_temp");
            MineVan.MineVanApplyConfig legacyApplyConfig = MineVan.MineVanApplyConfig.Get(
                Path.Combine(legacyGroupTempDir, KRResourceConfig.LAUNCHER_APPLY_CONFIG));
            // A negative PatchedIndex means the old run finished no group, so no output is worth
            // keeping.
            if (legacyApplyConfig == null || legacyApplyConfig.PatchedIndex < 0) {
                return;
            }

            List<KRPackUpdateInfo> packs = _updateInfo.PackUpdateInfos;
            Dictionary<string, KRPackUpdateInfo> packByName = packs?.ToDictionary(p => p.PackName, p => p, StringComparer.OrdinalIgnoreCase)
                ?? new Dictionary<string, KRPackUpdateInfo>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, int> signatureToMergedIndex = new Dictionary<string, int>(StringComparer.Ordinal);
            HashSet<string> ambiguousSignatures = new HashSet<string>(StringComparer.Ordinal);
            Dictionary<int, int> mergedToLocalIndex = new Dictionary<int, int>();
            Dictionary<string, int> groupCountByPackName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            // Numbers each pack's groups in merged order to get the index they will have inside
            // that pack alone. For example, merged groups owned by packs A, B, A get local indices
            // A:0, B:0, A:1.
            for (int i = 0; i < newMergedIndex.GroupInfos.Count; i++) {
                KRGroupFileInfo group = newMergedIndex.GroupInfos[i];
                if (string.IsNullOrEmpty(group.SourcePackName) || !packByName.ContainsKey(group.SourcePackName)) {
                    continue;
                }
                int localIndex;
                if (!groupCountByPackName.TryGetValue(group.SourcePackName, out localIndex)) {
                    localIndex = 0;
                }
                mergedToLocalIndex[i] = localIndex;
                groupCountByPackName[group.SourcePackName] = localIndex + 1;

                string signature = BuildGroupSignature(group);
                // A signature seen twice is marked ambiguous rather than mapped. The first mapping
                // stays in the dictionary, but the ambiguous set blocks it later, because an old
                // group could belong to either match.
                if (signatureToMergedIndex.ContainsKey(signature)) {
                    ambiguousSignatures.Add(signature);
                } else {
                    signatureToMergedIndex[signature] = i;
                }
            }

            // One flag per local group of each pack; a flag is set only after that group's outputs
            // are confirmed or moved into the pack tree.
            Dictionary<string, bool[]> projectedByPack = new Dictionary<string, bool[]>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, int> pair in groupCountByPackName) {
                projectedByPack[pair.Key] = new bool[pair.Value];
            }

            // Groups up to PatchedIndex count as finished, clamped to the old index size. For
            // example, PatchedIndex 5 with 3 old groups scans indices 0 to 2.
            int maxLegacyIndex = Math.Min(legacyApplyConfig.PatchedIndex, oldFlatIndex.GroupInfos.Count - 1);
            for (int legacyIndex = 0; legacyIndex <= maxLegacyIndex; legacyIndex++) {
                string signature = BuildGroupSignature(oldFlatIndex.GroupInfos[legacyIndex]);
                if (ambiguousSignatures.Contains(signature) || !signatureToMergedIndex.TryGetValue(signature, out int mergedIndex)) {
                    continue;
                }

                KRGroupFileInfo groupInfo = newMergedIndex.GroupInfos[mergedIndex];
                string packName = groupInfo.SourcePackName;
                if (!packByName.TryGetValue(packName, out KRPackUpdateInfo packInfo) ||
                    !mergedToLocalIndex.TryGetValue(mergedIndex, out int localGroupIndex)) {
                    continue;
                }

                string packGroupTempDir = KRSharedUtils.PathUtils.Combine(
                    _configManager.GetPackCacheDirPath(packName),
                    packInfo.CacheDirName,
                    "krpdiff_temp");
                // A flag stays false when any output is missing or a move throws, so a partial
                // group is never counted as done.
                if (TryMoveLegacyFlatGroupOutputsBestEffort(legacyGroupTempDir, packGroupTempDir, groupInfo)) {
                    projectedByPack[packName][localGroupIndex] = true;
                }
            }

            foreach (KeyValuePair<string, bool[]> projected in projectedByPack) {
                // Only a prefix counts as progress, because the apply config records a single
                // index. Flags true,true,false,true give 1, so the fourth group is rebuilt even
                // though its files were moved.
                int patchedIndex = GetContinuousPatchedIndex(projected.Value);
                if (patchedIndex < 0 || !packByName.TryGetValue(projected.Key, out KRPackUpdateInfo packInfo)) {
                    continue;
                }
                string packGroupTempDir = KRSharedUtils.PathUtils.Combine(
                    _configManager.GetPackCacheDirPath(projected.Key),
                    packInfo.CacheDirName,
                    "krpdiff_temp");
                SaveProjectedGroupApplyConfigBestEffort(packGroupTempDir, patchedIndex);
            }
        }

        /// <summary>
        /// 清掉顶层全局 reuse 指针（ReUseVersion / ReUseCacheDirName）。
        /// 指针此时已经没有可读取的事实来源，继续留着会误导后续的复用判断。
        /// 失败只 warn 不抛。
        /// </summary>
        internal void ClearLegacyFlatReusePointerBestEffort(MineVanDownloadConfig downloadConfig, KRLegacyFlatCacheSource source) {
            // When the source does not ask for it, the top-level pointer is left untouched.
            if (!source.ClearTopLevelReuseAfterUse) {
                return;
            }
            try {
                downloadConfig.ReUseVersion = "";
                downloadConfig.ReUseCacheDirName = "";
                MineVanDownloadConfig.Save(downloadConfig, _configManager.ResDownloadingConfigFilePath);
            } catch (Exception e) {
                _logger.LogWarning("Clear legacy flat reuse pointer failed, CacheDirName=" + source.CacheDirName + ", ErrorCode=" + e.HResult + ", ErrorMessage=" + e.Message);
            }
        }
        #region Helpers

        private void TryDeleteLegacyApplyTempBestEffort(string tempDirPath) {
            try {
                KRSharedUtils.FileUtils.DeleteDirectory(tempDirPath);
            } catch (Exception e) {
                _logger.LogWarning("Delete legacy apply temp failed, Path=" + tempDirPath + ", ErrorCode=" + e.HResult + ", ErrorMessage=" + e.Message);
            }
        }

        /// <summary>
        /// Returns the last index of the leading run of true values, or -1 when the array is empty
        /// or its first entry is false.
        /// </summary>
        private static int GetContinuousPatchedIndex(bool[] completedLocalGroups) {
            int patchedIndex = -1;
            for (int i = 0; i < completedLocalGroups.Length; i++) {
                if (!completedLocalGroups[i]) {
                    break;
                }
                patchedIndex = i;
            }
            return patchedIndex;
        }

        private bool TryMoveLegacyFlatGroupOutputsBestEffort(string legacyGroupTempDir, string packGroupTempDir, KRGroupFileInfo groupInfo) {
            try {
                // First pass only checks. Each output must already exist with the right size in
                // either the pack tree or the old tree, otherwise nothing is moved and the group
                // is reported as unfinished.
                foreach (KRFileInfo dstFile in groupInfo.DstFiles) {
                    string legacyFilePath = KRSharedUtils.PathUtils.Combine(legacyGroupTempDir, dstFile.Path);
                    string packFilePath = KRSharedUtils.PathUtils.Combine(packGroupTempDir, dstFile.Path);
                    if (!FileHasExpectedSize(packFilePath, dstFile.Size) && !FileHasExpectedSize(legacyFilePath, dstFile.Size)) {
                        return false;
                    }
                }

                // Second pass moves from the old tree only the files the pack tree lacks, so
                // outputs already in place are never overwritten. An empty DstFiles list returns
                // true.
                foreach (KRFileInfo dstFile in groupInfo.DstFiles) {
                    string legacyFilePath = KRSharedUtils.PathUtils.Combine(legacyGroupTempDir, dstFile.Path);
                    string packFilePath = KRSharedUtils.PathUtils.Combine(packGroupTempDir, dstFile.Path);
                    if (!FileHasExpectedSize(packFilePath, dstFile.Size)) {
                        KRSharedUtils.FileUtils.Move(legacyFilePath, packFilePath);
                    }
                }
                return true;
            } catch (Exception e) {
                _logger.LogWarning("Move legacy flat group outputs failed, Dest=" + groupInfo.Dest + ", ErrorCode=" + e.HResult + ", ErrorMessage=" + e.Message);
                return false;
            }
        }

        private void SaveProjectedGroupApplyConfigBestEffort(string packGroupTempDir, int patchedIndex) {
            try {
                string configPath = KRSharedUtils.PathUtils.Combine(packGroupTempDir, KRResourceConfig.LAUNCHER_APPLY_CONFIG);
                MineVan.MineVanApplyConfig config = MineVan.MineVanApplyConfig.Get(configPath);
                // Never lowers progress. A pack config that already records the same or a higher
                // index is left as is.
                if (config != null && config.PatchedIndex >= patchedIndex) {
                    return;
                }
                if (config == null) {
                    config = new MineVan.MineVanApplyConfig {
                        AppId = _configManager.ResId
                    };
                }
                // Marks the pack as mid-patching at the projected index, so the pack apply can
                // resume after the last migrated group.
                config.State = MineVan.MineVanApplyConfig.STATE_PATCHING;
                config.PatchedIndex = patchedIndex;
                MineVan.MineVanApplyConfig.Save(config, configPath);
            } catch (Exception e) {
                _logger.LogWarning("Save projected group apply config failed, TempDir=" + packGroupTempDir + ", PatchedIndex=" + patchedIndex + ", ErrorCode=" + e.HResult + ", ErrorMessage=" + e.Message);
            }
        }

        /// <summary>
        /// Builds a key from Dest and every source and destination file's path, size and MD5, in
        /// list order. For example, Dest "a" with one source file "x" of size 10 and MD5 "m" and no
        /// destination files gives "a|src:x,10,m;|dst:". Null values become empty text.
        /// </summary>
        private static string BuildGroupSignature(KRGroupFileInfo group) {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append(group.Dest ?? "");
            builder.Append("|src:");
            AppendFileSignatures(builder, group.SrcFiles);
            builder.Append("|dst:");
            AppendFileSignatures(builder, group.DstFiles);
            return builder.ToString();
        }

        private static void AppendFileSignatures(System.Text.StringBuilder builder, List<KRFileInfo> files) {
            if (files == null) {
                return;
            }
            foreach (KRFileInfo file in files) {
                builder.Append(file.Path ?? "");
                builder.Append(',');
                builder.Append(file.Size);
                builder.Append(',');
                builder.Append(file.Md5 ?? "");
                builder.Append(';');
            }
        }

        /// <summary>
        /// A missing file, a size mismatch or any exception while reading file info all count as
        /// not matching.
        /// </summary>
        private static bool FileHasExpectedSize(string filePath, long expectedSize) {
            try {
                FileInfo info = new FileInfo(filePath);
                return info.Exists && info.Length == expectedSize;
            } catch {
                return false;
            }
        }
        #endregion
    }
}
