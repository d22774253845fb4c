/*
 * Narrows an index down to the files that a set of required tags claims, and separately rewrites
 * index groups that cannot be applied as diffs into plain file downloads. Apply first checks that
 * at least one required tag is declared in TagGroups. It then filters the zip and patch mixed
 * units and the groups, recording every unit destination and the kept ones. The resource trees are
 * filtered last, because a file owned by a unit follows that unit's decision rather than its own
 * tags. MatchTags, built on Normalize and StartsWithPrefix, is the one path-to-tags rule used
 * throughout. ApplyGroupDiffFallback uses ResolveGroupUseDiff and on-disk size checks to decide
 * for each group, then edits the index in place.
 */
using System;
using System.Collections.Generic;
using KRLogModule;
using KRSharedUtils;
using System.IO;

namespace KRResources
{
    /// <summary>
    /// 按 requiredTags 对 index 中的全局集合做文件级过滤
    /// 不改变下载逻辑,只让目标单位"看起来只有该标签集合"
    ///
    /// - testZips/testPaths(混合单位):任一条目命中 tags 即保留整个单位
    /// - group 项无整体 tags:由 dstFiles(目标内容)推导,dstFiles 命中 tags 才保留
    /// - 资源树:属于混合单位/group 的文件随其单位取舍,其余文件按自身路径命中 tags 才保留
    /// - deleteFiles:按自身路径命中 tags 才保留
    /// 规则匹配不到任何标签的文件不纳入该单位
    /// </summary>
    public static class KRIndexFileFilter
    {
        /// <summary>
        /// The only static field; every method otherwise works purely on its arguments.
        /// </summary>
        private static readonly KRLogger _logger = KRLog.Factory.CreateLogger("KRIndexFileFilter");

        /// <summary>
        /// 按 requiredTags 过滤索引
        /// </summary>
        /// <param name="indexFile">原始索引</param>
        /// <param name="requiredTags">本目标需要的标签集合</param>
        /// <returns>过滤后的新 KRIndexFile</returns>
        public static KRIndexFile? Apply(KRIndexFile? indexFile, string[] requiredTags)
        {
            // A null index passes straight through as null.
            if (indexFile == null) return null;
            // With no required tags, the original instance is returned unfiltered, not a copy.
            if (requiredTags == null || requiredTags.Length == 0) return indexFile;
            if (indexFile.TagGroups == null) return indexFile; // 无标签表 → 安全回退,全量

            // Entries that differ only in case collapse here, e.g. ["HD","hd"] becomes one entry.
            // This matters because the all-undeclared test below compares against required.Count,
            // not requiredTags.Length.
            var required = new HashSet<string>(requiredTags, StringComparer.OrdinalIgnoreCase);
            var tagGroups = indexFile.TagGroups;

            // 安全:required 全部未在 tagGroups.Keys 中声明 → 回退全量,
            // 防止配置错误导致只下载空资源集
            var undeclared = CollectUndeclaredTags(required, tagGroups);
            // Example: with required {hd, sd} and only hd declared, undeclared is [sd], count 1 of
            // 2, so filtering proceeds with hd. If neither were declared, the count 2 equals 2 and
            // the full index is returned.
            if (undeclared.Count > 0 && undeclared.Count == required.Count) // 全部未声明
            {
                _logger.LogWarning("Apply: none of requiredTags is declared in indexFile.tagGroups, fallback to full index (no filtering). " +
                                   $"Undeclared=[{string.Join(",", undeclared)}], Declared=[{string.Join(",", tagGroups.Keys)}]");
                return indexFile;
            }
            if (undeclared.Count > 0) // 部分声明、部分未声明 → 警告(未声明的项将永远匹配不到任何文件)
            {
                _logger.LogWarning("Apply: some requiredTags are not declared in indexFile.tagGroups and will match nothing, " +
                                   $"filtering by the declared ones. Undeclared=[{string.Join(",", undeclared)}], " +
                                   $"Required=[{string.Join(",", requiredTags)}], Declared=[{string.Join(",", tagGroups.Keys)}]");
            }

            // 1) testZips / testPaths —— 混合单位
            //    ① 被命中的混合单位目标路径
            var keptMixedUnitDest = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // ② 全部混合单位目标路径:判定"原本属于混合单位的文件",避免被单文件规则误收
            var allMixedUnitDest = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Both calls share the same two destination sets, so a zip unit and a patch unit with
            // the same Dest act as one owner for the resource-tree decisions; keeping either marks
            // that path as kept.
            var filteredZipInfos = FilterMixedUnits(indexFile.ZipInfos,
                required, tagGroups, keptMixedUnitDest, allMixedUnitDest);
            var filteredPatchInfos = FilterMixedUnits(indexFile.PatchInfos,
                required, tagGroups, keptMixedUnitDest, allMixedUnitDest);

            // 2) testDiffs / testPaths 的 group 项
            var keptGroupDiffDest = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // 保留的 group 目标路径
            var allGroupDiffDest = new HashSet<string>(StringComparer.OrdinalIgnoreCase);  // 全量 group 目标路径

            // When GroupInfos is null or empty, the original list reference is carried into the
            // result unchanged.
            List<KRGroupFileInfo>? filteredGroupInfos = indexFile.GroupInfos;
            if (indexFile.GroupInfos != null && indexFile.GroupInfos.Count > 0)
            {
                filteredGroupInfos = new List<KRGroupFileInfo>();
                foreach (var g in indexFile.GroupInfos)
                {
                    // The destination is recorded before the tag test, so dropped groups still
                    // claim their Dest and keep that file out of the per-file tag check later.
                    if (!string.IsNullOrEmpty(g.Dest)) allGroupDiffDest.Add(g.Dest);
                    if (GroupHitsRequiredTags(g, required, tagGroups))
                    {
                        filteredGroupInfos.Add(g);
                        if (!string.IsNullOrEmpty(g.Dest)) keptGroupDiffDest.Add(g.Dest);
                    }
                }
            }

            // 3) 资源树 / 删除文件
            //    - resource:属于混合单位/group 的文件随其单位取舍,其余按 tags 命中判定
            //    - deleteFiles:按自身路径命中判定
            return new KRIndexFile(indexFile.ApplyTypeForFilter)
            {
                applyTypes = indexFile.applyTypes,
                ZipInfos = filteredZipInfos,
                PatchInfos = filteredPatchInfos,
                GroupInfos = filteredGroupInfos,
                TagGroups = indexFile.TagGroups,
                normalResource = FilterFileList(indexFile.normalResource, required, tagGroups,
                    allGroupDiffDest, keptGroupDiffDest, allMixedUnitDest, keptMixedUnitDest),
                groupResource = FilterFileList(indexFile.groupResource, required, tagGroups,
                    allGroupDiffDest, keptGroupDiffDest, allMixedUnitDest, keptMixedUnitDest),
                DeleteFiles = FilterDeleteFiles(indexFile.DeleteFiles, required, tagGroups)
            };
        }

        /// <summary>
        /// 收集 required 中 tagGroups.Keys 未覆盖的项(不区分大小写;空项也算未覆盖)
        /// </summary>
        private static List<string> CollectUndeclaredTags(HashSet<string> required,
            Dictionary<string, KRTagRule> tagGroups)
        {
            // Keys whose rule is null are left out, so a tag mapped to null counts as undeclared
            // even though it appears in TagGroups.Keys.
            var declared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in tagGroups)
            {
                if (string.IsNullOrEmpty(kv.Key) || kv.Value == null) continue;
                declared.Add(kv.Key); // 不区分大小写:"tag-b" 与 "TAG-B" 视为匹配
            }

            var undeclared = new List<string>();
            foreach (var t in required)
            {
                // A null or empty entry can reach here because the set keeps whatever the caller
                // passed; it is reported as "<empty>" in the warnings.
                if (string.IsNullOrEmpty(t) || !declared.Contains(t)) // 空项总是未声明
                    undeclared.Add(string.IsNullOrEmpty(t) ? "<empty>" : t);
            }
            // Used by Apply only for its count and for the log messages.
            return undeclared;
        }

        /// <summary>
        /// Returns null for a null input, so an absent list stays absent while a present one may
        /// come back empty. The two destination sets are filled as a side effect for every unit,
        /// kept or not.
        /// </summary>
        private static List<KRMixedFileInfo>? FilterMixedUnits(List<KRMixedFileInfo>? mixedInfos,
            HashSet<string> required, Dictionary<string, KRTagRule> tagGroups,
            HashSet<string> keptDest, HashSet<string> allDest)
        {
            if (mixedInfos == null) return null;
            var result = new List<KRMixedFileInfo>();
            foreach (var info in mixedInfos)
            {
                // Units with no Dest are still filtered, but they cannot claim any resource-tree
                // file.
                if (!string.IsNullOrEmpty(info.Dest)) allDest.Add(info.Dest);
                if (MixedUnitHitsRequiredTags(info, required, tagGroups))
                {
                    result.Add(info);
                    if (!string.IsNullOrEmpty(info.Dest)) keptDest.Add(info.Dest);
                }
            }
            return result;
        }

        private static bool MixedUnitHitsRequiredTags(KRMixedFileInfo info,
            HashSet<string> required, Dictionary<string, KRTagRule> tagGroups)
        {
            if (info.Entries == null || info.Entries.Count == 0)
            {
                // Entries 为空的 mixed unit 无法推导 tags,按安全方向保留
                _logger.LogWarning("MixedUnitHitsRequiredTags: unit has no entries, keep conservatively. " +
                                   $"Dest={info.Dest}, SourcePack={info.SourcePackName}");
                return true;
            }
            foreach (var e in info.Entries)
            {
                // A unit is kept as soon as any single entry path carries any required tag, so one
                // matching file pulls in the whole unit.
                if (MatchTags(e.Path, tagGroups).Overlaps(required)) return true;
            }
            return false;
        }

        /// <summary>
        /// group 项命中判定
        /// group 的标签适用性由 dstFiles(目标内容)推导,不看 srcFiles:
        /// dstFiles 命中 = 这个差量的目的文件属于本目标 tags → 值得下
        /// dstFiles 为空的 group 无法推导 tags,视为命中以降低误过滤风险
        /// </summary>
        private static bool GroupHitsRequiredTags(KRGroupFileInfo group,
            HashSet<string> required, Dictionary<string, KRTagRule> tagGroups)
        {
            if (group.DstFiles == null || group.DstFiles.Count == 0)
            {
                _logger.LogWarning("GroupHitsRequiredTags: group has no dstFiles, keep diff conservatively. " +
                                   $"Diff={group.Dest}, SourcePack={group.SourcePackName}");
                return true;
            }
            foreach (var f in group.DstFiles)
            {
                // Only destination paths are tested; SrcFiles play no part in whether a group is
                // kept.
                if (MatchTags(f.Path, tagGroups).Overlaps(required)) return true;
            }
            return false;
        }

        /// <summary>
        /// 资源树过滤:
        /// 属于混合单位/group 范围的文件 → 随其单位是否保留而取舍
        /// 其余文件 → 按 tags 命中判定(命中才纳入)
        /// </summary>
        private static List<KRFileInfo>? FilterFileList(List<KRFileInfo>? files,
            HashSet<string> required, Dictionary<string, KRTagRule> tagGroups,
            HashSet<string> allGroupDiffDest, HashSet<string> keptGroupDiffDest,
            HashSet<string> allMixedUnitDest, HashSet<string> keptMixedUnitDest)
        {
            if (files == null) return null;
            var result = new List<KRFileInfo>();
            foreach (var f in files)
            {
                // An empty path skips the ownership checks and falls through to MatchTags, which
                // returns no tags for it, so such entries are always dropped.
                if (!string.IsNullOrEmpty(f.Path))
                {
                    // Mixed units are checked before groups, so a path claimed by both follows the
                    // mixed unit's decision.
                    if (allMixedUnitDest.Contains(f.Path)) // 该文件属于混合单位(testZips/testPaths)
                    {
                        if (keptMixedUnitDest.Contains(f.Path)) result.Add(f); // 被命中的混合单位 → 纳入
                        // The continue stops an owned file from being rescued by its own tags when
                        // its unit was dropped.
                        continue;
                    }
                    if (allGroupDiffDest.Contains(f.Path)) // 该文件属于 testDiffs/testPaths 的 group 范围
                    {
                        if (keptGroupDiffDest.Contains(f.Path)) result.Add(f); // 被命中的 group → 纳入
                        continue;
                    }
                }
                // 独立文件:按 tags 命中判定
                if (MatchTags(f.Path, tagGroups).Overlaps(required))
                    result.Add(f);
            }
            return result;
        }

        private static List<string>? FilterDeleteFiles(List<string>? deleteFiles,
            HashSet<string> required, Dictionary<string, KRTagRule> tagGroups)
        {
            if (deleteFiles == null) return null;
            var result = new List<string>();
            foreach (var path in deleteFiles)
            {
                // Delete entries have no unit owner and are kept only when their own path matches
                // a required tag; a delete path that matches no rule is removed from the list.
                if (MatchTags(path, tagGroups).Overlaps(required))
                    result.Add(path);
            }
            return result;
        }

        /// <summary>
        /// 计算某路径命中的标签集合
        /// 规则来自 indexFile.tagGroups,每个 rule 按形状匹配:
        /// 非空 excludePrefixes → 命中当且仅当 path 不在任一前缀下(黑名单);
        /// 否则 → 命中当且仅当 path 等于某个 exact 或以某个 prefix 开头(白名单);
        /// 标签名为空或规则为空的项跳过,不认领
        /// </summary>
        /// <param name="path">文件路径</param>
        /// <param name="tagGroups">indexFile.tagGroups,可为 null</param>
        public static HashSet<string> MatchTags(string path, Dictionary<string, KRTagRule>? tagGroups)
        {
            // The comparer is case-insensitive, so callers can overlap the result directly with
            // the required set.
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(path) || tagGroups == null || tagGroups.Count == 0) return result;
            // Example: "\\Data\\HD\\a.pak" becomes "Data/HD/a.pak" before any rule is compared.
            var normalized = Normalize(path);
            foreach (var kv in tagGroups)
            {
                var tag = kv.Key;
                var rule = kv.Value;
                if (rule == null || string.IsNullOrEmpty(tag)) continue; // 标签空的项不认领任何路径
                // A rule with exclude prefixes ignores its Exact and Prefixes lists entirely.
                // Example: excludePrefixes ["hd/"] tags "sd/a.pak" but not "hd/a.pak". An exclude
                // prefix that normalizes to empty, such as "/", excludes every path.
                if (rule.ExcludePrefixes is { Count: > 0 }) // exclude 分支优先:未被排除 = 命中
                {
                    bool excluded = false;
                    foreach (var pfx in rule.ExcludePrefixes)
                    {
                        if (StartsWithPrefix(normalized, pfx))
                        {
                            excluded = true;
                            break;
                        }
                    }
                    if (!excluded) result.Add(tag); // 未被任一前缀覆盖才命中
                    continue;
                }
                // Whitelist branch: exact entries are compared whole after normalizing both sides,
                // and prefixes are tried only when no exact entry matched.
                bool hit = false;
                if (rule.Exact != null)
                {
                    foreach (var ex in rule.Exact)
                    {
                        if (string.Equals(normalized, Normalize(ex), StringComparison.OrdinalIgnoreCase))
                        {
                            hit = true;
                            break;
                        }
                    }
                }
                if (!hit && rule.Prefixes != null)
                {
                    foreach (var pfx in rule.Prefixes)
                    {
                        if (StartsWithPrefix(normalized, pfx))
                        {
                            hit = true;
                            break;
                        }
                    }
                }
                // Every matching tag is added, so one path can carry several tags and serve
                // several targets.
                if (hit) result.Add(tag);
            }
            return result;
        }

        private static bool StartsWithPrefix(string normalizedPath, string prefix)
        {
            // The prefix is normalized the same way as the path, so "\\Data\\" and "Data/" behave
            // identically.
            string np = Normalize(prefix);
            // 规范化后为空的前缀(如 "/")匹配所有路径
            if (np.Length == 0) return true;
            // This is a plain string prefix test, not a directory-aware one: prefix "data/h" also
            // matches "data/hd/x".
            return normalizedPath.StartsWith(np, StringComparison.OrdinalIgnoreCase);
        }

        private static string Normalize(string path)
        {
            if (string.IsNullOrEmpty(path)) return string.Empty;
            // Backslashes become slashes and all leading slashes are trimmed, e.g. "//a\\b"
            // becomes "a/b". Trailing and repeated inner slashes are kept.
            var normalized = path.Replace('\\', '/');
            int i = 0;
            while (i < normalized.Length && normalized[i] == '/') i++;
            return i > 0 ? normalized.Substring(i) : normalized;
        }

        // ─── index 层 group 回退
        //
        // 对无法以差量方式安装的 group,在 index 中改写为"直接下载其目的文件"入口:
        // 移除 group 的 diff 资源条目,把 dstFiles 追加进资源树,并从 GroupInfos 中移除该 group
        // ───

        /// <summary>
        /// 包上下文:包自身文件树根目录 + 来源服务器地址
        /// </summary>
        public class KRGroupFallbackPackContext
        {
            // 包自身文件树根目录
            public string PackCacheDir { get; set; } = "";
            // 包的来源服务器地址,为空时不改写 FromFolder
            public string OriginBaseUrl { get; set; } = "";
        }

        /// <summary>
        /// index 层 group 回退:找出需回退的 group → 改写为独立文件下载
        /// 包名在 packCtxByName 中缺失时,目的端目录使用 fallbackCacheDir,来源地址为空
        /// </summary>
        /// <param name="indexFile">目标 index,in-place 改写 GroupInfos 与 Resource</param>
        /// <param name="packCtxByName">包名 → 包上下文</param>
        /// <param name="gameDirPath">游戏目录(group 源端判定目录)</param>
        /// <param name="fallbackCacheDir">包上下文缺失时使用的目的端目录</param>
        /// <returns>是否有回退 group</returns>
        public static bool ApplyGroupDiffFallback(KRIndexFile indexFile,
            Dictionary<string, KRGroupFallbackPackContext> packCtxByName,
            string? gameDirPath, string fallbackCacheDir)
        {
            // Returns false without touching the index when there is nothing to rewrite, including
            // when Resource is null.
            if (indexFile == null) return false;
            var groups = indexFile.GroupInfos;
            if (groups == null || groups.Count == 0) return false; // 无 group
            var resource = indexFile.Resource;
            if (resource == null) return false;

            // 资源树按 path 索引
            var idxByPath = new Dictionary<string, KRFileInfo>(StringComparer.OrdinalIgnoreCase);
            // The path index is case-insensitive; with duplicate paths, only the later entry is
            // reachable through it.
            foreach (var f in resource)
            {
                if (string.IsNullOrEmpty(f.Path)) continue;
                idxByPath[f.Path] = f; // 同路径以后出现者覆盖
            }

            var remain = new List<KRGroupFileInfo>();
            // This first pass only decides; nothing in the index changes until every group has
            // been checked.
            foreach (var g in groups)
            {
                var packName = g.SourcePackName ?? "";
                string packCacheDir;
                KRGroupFallbackPackContext? packContext;
                // A missing pack context does not stop the check: packCacheDir falls back, and
                // packContext is null but unused on that path.
                if (packCtxByName.TryGetValue(packName, out packContext)) // 有包上下文:用该包自身文件树根目录
                    packCacheDir = packContext.PackCacheDir;
                else // 包上下文缺失:回退 fallbackCacheDir
                    packCacheDir = fallbackCacheDir;

                // -1 stands for "no diff entry in the resource tree". IsFileExistWithSize rejects
                // negative sizes, so such a group can only use a diff through complete source
                // files.
                long diffSize = -1;
                if (!string.IsNullOrEmpty(g.Dest) && idxByPath.TryGetValue(g.Dest, out var diffEntry))
                    diffSize = diffEntry.Size; // index 中的 diff 大小是期望值
                // A false result means the group is not applied as a diff, and it goes to the
                // fallback list.
                if (!ResolveGroupUseDiff(g, diffSize, packCacheDir, gameDirPath))
                    remain.Add(g); // 此 group 须回退为独立文件下载
            }

            if (remain.Count == 0)
                return false; // 无须回退的 group

            var fallbackSet = new HashSet<KRGroupFileInfo>(remain);
            foreach (var g in remain)
            {
                var packName = g.SourcePackName ?? "";
                string origin;
                KRGroupFallbackPackContext? packContext;
                // Only the origin is needed in this pass; a missing context leaves FromFolder of
                // each destination file untouched.
                if (packCtxByName.TryGetValue(packName, out packContext))
                    origin = packContext.OriginBaseUrl;
                else // 包上下文缺失 → 不改写来源地址
                    origin = "";

                // 移除 group 的 diff 资源条目
                if (!string.IsNullOrEmpty(g.Dest) && idxByPath.TryGetValue(g.Dest, out var diffEntry))
                {
                    // The entry is removed from both the list and the path index, so a later group
                    // with the same Dest finds nothing to remove.
                    resource.Remove(diffEntry);
                    idxByPath.Remove(g.Dest);
                }

                // 目标文件 → 追加到 resource(全量要下)
                foreach (var dstFile in g.DstFiles)
                {
                    if (string.IsNullOrEmpty(dstFile.Path)) continue;
                    // Destination file objects are updated even when their path is already in the
                    // tree and they are not added.
                    dstFile.SourcePackName = packName;
                    if (!string.IsNullOrEmpty(origin))
                        dstFile.FromFolder = origin;
                    // Existing entries win: a destination path already present, including one
                    // added by an earlier fallback group, is not added twice.
                    if (!idxByPath.ContainsKey(dstFile.Path))
                    {
                        resource.Add(dstFile);
                        idxByPath[dstFile.Path] = dstFile;
                    }
                }
            }

            // 从 GroupInfos 中移除已回退的 group
            groups.RemoveAll(g => fallbackSet.Contains(g));
            // True means GroupInfos and Resource were both changed in place.
            return true;
        }

        /// <summary>
        /// 判定 group 是否走差量安装:
        /// 目的端 dstFiles 在包缓存目录中已完整 → false(无需差量)
        /// diff 文件在包缓存目录中存在且大小符合 → true
        /// 否则源端 srcFiles 在游戏目录中完整 → true,不完整 → false(回退)
        /// </summary>
        public static bool ResolveGroupUseDiff(KRGroupFileInfo group, long diffSize, string packCacheDir, string gameDirPath)
        {
            // The checks run in this order, and the first one that decides wins. Complete
            // destination files give false, so the caller turns the group into plain entries.
            // Example: destination files are incomplete and the diff file in packCacheDir is 2048
            // bytes with diffSize 2048, so the result is true. With diffSize -1 the check moves on
            // to the source files.
            if (group.DstFiles.Count > 0 && AllFilesExistWithSize(group.DstFiles, packCacheDir))
                return false;

            if (!string.IsNullOrEmpty(group.Dest) && IsFileExistWithSize(group.Dest, diffSize, packCacheDir))
                return true;

            // An empty SrcFiles list gives false, so a group with neither a usable diff nor source
            // files falls back.
            return group.SrcFiles.Count > 0 && AllFilesExistWithSize(group.SrcFiles, gameDirPath);
        }

        /// <summary>
        /// An empty list counts as complete, which is why ResolveGroupUseDiff tests Count &gt; 0
        /// first.
        /// </summary>
        private static bool AllFilesExistWithSize(List<KRFileInfo> files, string baseDir)
        {
            foreach (var f in files)
            {
                if (!IsFileExistWithSize(f.Path, f.Size, baseDir)) return false;
            }
            return true;
        }

        private static bool IsFileExistWithSize(string relativePath, long expectSize, string baseDir)
        {
            // Empty paths and negative expected sizes never count as present.
            if (string.IsNullOrEmpty(relativePath) || expectSize < 0) return false;
            try
            {
                // Any exception while combining the path or reading file info is treated as the
                // file being absent.
                var fi = new System.IO.FileInfo(PathUtils.Combine(baseDir, relativePath));
                // The size must match exactly; a larger or partial file counts as missing.
                return fi.Exists && fi.Length == expectSize;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
