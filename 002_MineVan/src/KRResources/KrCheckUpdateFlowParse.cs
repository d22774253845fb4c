/*
 * Works out the install or update state of the configured bundle from a server config and reports
 * it as a KRCheckUpdateResult. Per-pack update info is built from the bundle's resource packs.
 * Index files are then downloaded to compute download and disk sizes, in total and per tag. The
 * state is classified into one of six codes from the installed-config and download-config files on
 * disk. The check also prepares predownload info and package-type popup flags, and saves RHI and
 * extend-command configs. CheckUpdateState runs CheckUpdateStateImpl on the thread pool and
 * funnels its result through a callback that fires once, on the WPF dispatcher when one is
 * reachable. RebuildUpdateInfoFromBundle is static and can be used without an instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MineVan;
using MineVan.KRExtendCommand;
using KRLogModule;

namespace KRResources {
    public partial class KRCheckUpdateFlow {
        /// <summary>
        /// Numeric codes written to KRResStateInfo.State: not installed, download in progress,
        /// local available, need update, need repair, and valid online (local packs newer than the
        /// server).
        /// </summary>
        private const int StateNoInstalled = 0;
        private const int StateUpdateInProgress = 1;
        private const int StateLocalAvailable = 2;
        private const int StateNeedUpdate = 3;
        private const int StateNeedRepair = 4;
        private const int StateValidOnline = 5;

        /// <summary>
        /// 预下载的整包是否已经装完（版本一致）。packUpdateInfos 为空时退化为旧版单包判断。
        /// </summary>
        private bool IsPredownloadPackVersionMatch(MineVanDownloadConfig downloadConfig, KRUpdateInfo predownloadUpdateInfo) {
            // Legacy single-pack path: the bundle name itself is looked up in PackStates, and the
            // recorded version must equal the update version exactly.
            if (predownloadUpdateInfo.PackUpdateInfos == null || predownloadUpdateInfo.PackUpdateInfos.Count == 0) {
                PackDownloadState state;
                return downloadConfig.PackStates != null &&
                       downloadConfig.PackStates.TryGetValue(predownloadUpdateInfo.BundleName, out state) &&
                       state.Version == predownloadUpdateInfo.Version;
            }

            // Only packs with a new update are checked, so with no such packs the result is true.
            // A pack with no download record, or with a recorded version that is not string-equal
            // to the target, gives false.
            foreach (var packUpdateInfo in predownloadUpdateInfo.PackUpdateInfos) {
                if (!packUpdateInfo.HasNewUpdate) {
                    continue;
                }

                PackDownloadState state;
                if (downloadConfig.PackStates == null || !downloadConfig.PackStates.TryGetValue(packUpdateInfo.PackName, out state)) {
                    return false;
                }

                if (state.Version != packUpdateInfo.Version) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 判断是否存在可继续的下载/更新:本地记录了对应 bundle 的下载状态且每个需要更新的资源包的本地版本等于目标版本（可走断点续传）
        /// </summary>
        private bool HasContinuableDownload(MineVanDownloadConfig downloadConfig, string bundleName, KRUpdateInfo updateInfo) {
            if (downloadConfig?.BundleStates == null) {
                return false;
            }

            if (!downloadConfig.BundleStates.ContainsKey(bundleName)) {
                return false;
            }

            if (downloadConfig.PackStates == null) {
                return false;
            }

            // Without a pack list nothing can be resumed, even if the bundle has a download
            // record.
            if (updateInfo.PackUpdateInfos == null || updateInfo.PackUpdateInfos.Count == 0) {
                return false;
            }

            var foundPackInDownload = false;

            foreach (var updatePack in updateInfo.PackUpdateInfos) {
                if (!updatePack.HasNewUpdate) {
                    continue;
                }

                foundPackInDownload = true;

                if (!downloadConfig.PackStates.TryGetValue(updatePack.PackName, out var packState)) {
                    return false;
                }

                // Versions are compared with VersionUtils.Compare here, not with string equality,
                // so only a Compare result of 0 counts as resumable.
                if (KRSharedUtils.VersionUtils.Compare(packState.Version, updatePack.Version) != 0) {
                    return false;
                }
            }

            // False when no pack needs an update, even if every download record is present.
            return foundPackInDownload;
        }

        /// <summary>
        /// 检查预下载资源版本是否比当前安装的版本更新
        /// 此判断必须基于 GameConfig 中 resourcePacks[pack].version（真实资源版本），不可使用 bundles[bundle].version（启动器跳转版本）
        /// </summary>
        private bool HasNewerPreDownloadVersion(KRGameServerConfig gameServerConfig, string bundleName) {
            var predown = gameServerConfig.PreDownloadConfig;
            if (predown == null || predown.Bundles == null || predown.ResourcePacks == null) {
                return false;
            }

            if (!predown.Bundles.TryGetValue(bundleName, out var predownBundle) || predownBundle.ResourcePacks == null || predownBundle.ResourcePacks.Count == 0) {
                return false;
            }

            // Packs listed by the predownload bundle but absent from predownload ResourcePacks are
            // skipped. A single pack newer than its official counterpart is enough to return true.
            foreach (var packName in predownBundle.ResourcePacks) {
                if (!predown.ResourcePacks.TryGetValue(packName, out var predownPack)) {
                    continue;
                }

                // Stays null when the official config does not list the pack, and null is passed
                // to Compare as the current version.
                string resCurrentVersion = null;
                if (gameServerConfig.ResourcePacks != null && gameServerConfig.ResourcePacks.TryGetValue(packName, out var officialPack)) {
                    resCurrentVersion = officialPack.Version;
                }

                if (KRSharedUtils.VersionUtils.Compare(predownPack.Version, resCurrentVersion) > 0) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 从 PreDownloadConfig 构建预下载的 KRUpdateInfo
        /// </summary>
        private KRUpdateInfo BuildPreDownloadUpdateInfo(KRGameServerConfig gameServerConfig, string bundleName, string usingVersion, bool forcedPatch) {
            var predown = gameServerConfig.PreDownloadConfig;
            if (predown == null)
                return null;

            if (predown.ResourcePacks == null || predown.ResourcePacks.Count == 0)
                return null;

            if (predown.Bundles == null || predown.Bundles.Count == 0)
                return null;

            // Builds a stand-alone config from the predownload packs and bundles so the normal
            // bundle builder can run on it. The CDN list comes from the predownload section when
            // it is non-empty and from the official config otherwise.
            var predownConfig = new KRGameServerConfig {
                CdnList = (predown.CdnList != null && predown.CdnList.Count > 0) ? predown.CdnList : gameServerConfig.GetCdnList(),
                ResourcePacks = predown.ResourcePacks,
                Bundles = predown.Bundles
            };

            // Each pack's local version is read from disk inside the builder, so HasNewUpdate
            // compares installed pack versions against the predownload versions.
            var updateInfo = BuildUpdateInfoFromBundle(predownConfig, bundleName, usingVersion);
            if (updateInfo == null && forcedPatch) {
                return null;
            }
            return updateInfo;
        }

        /// <summary>
        /// 检查更新的入口方法
        /// 包装 CheckUpdateStateImpl 的同步调用为异步以避免死锁，捕获异常并返回错误结果
        /// 整个检查更新流程在线程池上执行
        /// 回调统一在 Dispatcher 线程调用，回调崩溃被 catch 并记录，防止后续回调无法触发
        /// </summary>
        private void CheckUpdateState(KRGameServerConfig gameServerConfig, KRResUpdateModule.CheckUpdateCallback callback, TimeSpan? timeout = null) {
            // Exceptions thrown by the consumer's callback are logged and swallowed, so they
            // cannot escape onto the dispatcher or thread-pool thread.
            KRResUpdateModule.CheckUpdateCallback safeCallback = result => {
                try {
                    callback(result);
                } catch (Exception ex) {
                    _logger.LogError($"CheckUpdateState callback fail, ErrorCode={ex.HResult}, ErrorMessage={ex.Message}");
                }
            };

            // 使用 callbackInvoked 保证最终回调一定被调用且只有一次，防止第二次调用导致消费侧重复 finalize
            int callbackInvoked = 0;
            // Interlocked.Exchange returns the previous flag value, so only the first caller sees
            // 0 and delivers a result. For example, if the implementation has already reported and
            // then throws, the fallback result from the catch block below is logged and dropped.
            KRResUpdateModule.CheckUpdateCallback scheduleCallback = (callbackResult) => {
                // 全局原子去重：无论哪个分支（业务结果 / 兜底）先到都只允许走一次
                if (Interlocked.Exchange(ref callbackInvoked, 1) != 0) {
                    _logger.LogWarning($"CheckUpdateState: duplicate callback suppressed, BundleName={_configManager.BundleName}, Succ={callbackResult.Succ}, ErrorCode={callbackResult.ErrorCode}");
                    return;
                }

                try {
                    // Posting happens only when a dispatcher exists and this is not its thread. In
                    // every other case the callback runs inline on the current thread.
                    if (TryPostToDispatcher(() => safeCallback(callbackResult))) {
                        return;
                    }
                } catch (Exception dispatchEx) {
                    // Dispatcher 抛异常时（例如进程末尾，或进程里没有 WPF），退化为同步调用，确保最终回调一定执行
                    _logger.LogWarning("CheckUpdateState: dispatcher unavailable, invoke callback inline. ErrorMessage=" + dispatchEx.Message);
                }
                safeCallback(callbackResult);
            };

            // Fire-and-forget: the method returns at once, and any exception from the
            // implementation becomes a failed result carrying the exception's HResult and message.
            Task.Run(() => {
                try {
                    // 先直接调用资源包更新流程执行实际操作，避免阻塞死锁
                    CheckUpdateStateImpl(gameServerConfig, scheduleCallback, timeout);
                } catch (Exception e) {
                    _logger.LogError($"CheckUpdateState run fail, ErrorCode={e.HResult}, ErrorMessage={e.Message}");
                    scheduleCallback(new KRCheckUpdateResult {
                        ErrorCode = e.HResult,
                        ErrorMessage = e.Message,
                        Succ = false
                    });
                }
            });
        }

        /// <summary>
        /// False without a WPF application or on its UI thread. The WPF types stay in this method, so
        /// in a process without WPF only this call throws.
        /// </summary>
        private static bool TryPostToDispatcher(Action action) {
            Dispatcher dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess()) {
                return false;
            }
            // InvokeAsync queues the action without waiting for it, so this thread does not block
            // on the UI thread.
            dispatcher.InvokeAsync(action);
            return true;
        }

        /// <summary>
        /// A pack needs room to unpack when it is a zip, or when its compressed and unpacked sizes
        /// differ. For example, Size 100 with UnCompressSize 100 on an origin pack gives false.
        /// </summary>
        private static bool NeedExtraApplySpace(KRPackUpdateInfo pack) {
            return pack.UpdateType == KRUpdateInfo.KR_UPDATE_TYPE_ZIP || pack.Size != pack.UnCompressSize;
        }

        /// <summary>
        /// 根据 Bundle 配置构建 KRUpdateInfo
        /// 从 gameServerConfig.Bundles[bundleName] 读取 bundle 级配置（resourcePacks）
        /// 遍历 resourcePacks 读取每个包的详细信息
        /// 将结果聚合为 updateInfo.PackUpdateInfos，支持多包更新
        /// </summary>
        private KRUpdateInfo BuildUpdateInfoFromBundle(KRGameServerConfig gameServerConfig, string bundleName, string usingVersion) {
            // Delegates to the static builder with this instance's config manager.
            return RebuildUpdateInfoFromBundle(_configManager, gameServerConfig, bundleName, usingVersion);
        }

        /// <summary>
        /// 填充 updateInfo 的 Size 和 UnCompressSize 字段
        /// 前置要求：updateInfo.PackUpdateInfos 已构建好
        /// 流程：
        ///   1. 遍历有更新的资源包，下载 index 文件
        ///   2. 使用 KRIndexFileSizeCalculator 计算大小
        ///   3. 累加得到总下载大小填充 updateInfo.Size
        /// timeout: 可选的倒计时总预算，需传入本步骤之前已消耗后的剩余时间（GetConfig 与状态判断两步共用
        ///          这一份预算，不能在这里用整段超时串行等待，否则步骤间累加会突破外层检查更新超时窗口）
        /// </summary>
        private bool TryFillUpdateSizes(KRUpdateInfo updateInfo, TimeSpan? timeout = null, bool isPreDownload = false) {
            try {
                var packUpdateInfos = updateInfo.PackUpdateInfos;
                // Without a pack list or a CDN, no index can be fetched. Sizes then keep the sums
                // taken from the server config, and the method reports success.
                if (packUpdateInfos == null || updateInfo.CdnList == null || updateInfo.CdnList.Count == 0) {
                    return true;
                }

                var activePacks = packUpdateInfos.Where(p => p.HasNewUpdate).ToList();
                if (activePacks.Count == 0) {
                    return true;
                }

                var gameDirPath = _configManager.ResDirPath;
                // 批量下载 index 的总预算秒数。
                var remainingBudgetSeconds = timeout == null
                    ? DEFAULT_INDEX_DOWNLOAD_TIMEOUT_SECONDS
                    : (int)Math.Ceiling(timeout.Value.TotalSeconds);
                if (remainingBudgetSeconds <= 0) {
                    _logger.LogWarning("TryFillUpdateSizes: no time budget left before downloading index (timeout exhausted), block check-update.");
                    return false;
                }

                // Update-index specs come first and origin-index specs follow. Each carries a
                // KRIndexDownloadRef tag, so results can be matched back to their packs.
                var indexSpecs = BuildPackIndexDownloadSpecs(updateInfo, activePacks, packUpdateInfos);
                // 主包 index 必须下载成功，否则判为检查更新失败，不能静默吃掉让 finalSize 偏小。
                KRIndexFile[] downloadedIndexes;
                // The downloaded array is read by the same position as the specs list in the loop
                // below.
                if (!KRResourceHelper.BatchDownloadIndexFiles(indexSpecs, out downloadedIndexes, "TryFillUpdateSizes", remainingBudgetSeconds)) {
                    return false;
                }

                var packIndexes = new List<KeyValuePair<KRPackUpdateInfo, KRIndexFile>>();
                var originPackIndexes = new Dictionary<int, KRIndexFile>(); // packIndex -> origin index
                var allTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Slots follow positions in activePacks. A pack with an empty IndexFileUrl gets no
                // spec, so its slot stays null and the check below fails.
                var activeIndexFiles = new KRIndexFile[activePacks.Count];
                for (var i = 0; i < indexSpecs.Count; i++) {
                    var tag = (KRIndexDownloadRef)indexSpecs[i].Tag;
                    var indexFile = downloadedIndexes[i];
                    if (indexFile != null) {
                        if (tag.IsOrigin) {
                            // Origin results are keyed by position in the full pack list, not in
                            // activePacks, matching the loop over packUpdateInfos further down.
                            originPackIndexes[tag.PackIndex] = indexFile;
                        } else {
                            activeIndexFiles[tag.PackIndex] = indexFile;
                        }
                    }
                }

                // 组装 size 计算用的 packIndexes（index 缺失 block 即返回 false，不能续行让 finalSize 偏小）
                for (var packIndex = 0; packIndex < activePacks.Count; packIndex++) {
                    var indexFile = activeIndexFiles[packIndex];
                    if (indexFile == null) {
                        _logger.LogError("TryFillUpdateSizes: update index missing for pack " + activePacks[packIndex].PackName + ", block.");
                        return false;
                    }

                    packIndexes.Add(new KeyValuePair<KRPackUpdateInfo, KRIndexFile>(activePacks[packIndex], indexFile));

                    // Tags are collected only from update indexes. Names differing only by case
                    // count as one tag.
                    if (indexFile.TagGroups != null) {
                        foreach (var tag in indexFile.TagGroups.Keys) {
                            if (!string.IsNullOrEmpty(tag)) {
                                allTags.Add(tag);
                            }
                        }
                    }
                }

                var originPackIndexesForPackageSize = new List<KeyValuePair<KRPackUpdateInfo, KRIndexFile>>();
                var originSizeReliable = true;
                // Origin indexes matter only when there are tags. Every pack, including packs
                // already up to date, must have one; otherwise no per-tag sizes are produced. With
                // no tags the list stays empty, and FillPackageSizes later leaves PackageSizes
                // null.
                if (allTags.Count > 0) {
                    for (var packIndex = 0; packIndex < packUpdateInfos.Count; packIndex++) {
                        KRIndexFile originIndexFile;
                        if (!originPackIndexes.TryGetValue(packIndex, out originIndexFile)) {
                            _logger.LogError("TryFillUpdateSizes: origin index missing for pack " + packUpdateInfos[packIndex].PackName + " but tags present, skip package sizes (originSize not reliable).");
                            originSizeReliable = false;
                            break;
                        }
                        originPackIndexesForPackageSize.Add(new KeyValuePair<KRPackUpdateInfo, KRIndexFile>(packUpdateInfos[packIndex], originIndexFile));
                    }
                }

                // Captured before FillFullSize, which can raise UnCompressSize and set
                // NeedDeCompress. A baseline of 0 is therefore used when decompression only
                // becomes needed after the index-based calculation.
                var zipUnCompressBaseline = updateInfo.NeedDeCompress ? updateInfo.UnCompressSize : 0L;

                // Size 即 totalDownloadSize
                FillFullSize(updateInfo, packIndexes, gameDirPath);

                // 按标签补全 PackageSizes（前端按鉴权等级选档位）
                if (originSizeReliable) {
                    FillPackageSizes(updateInfo, packIndexes, originPackIndexesForPackageSize, allTags, gameDirPath, zipUnCompressBaseline, isPreDownload);
                } else {
                    updateInfo.PackageSizes = null;
                    _logger.LogWarning("TryFillUpdateSizes: origin index incomplete, PackageSizes not filled (frontend falls back to full package only), BundleName=" + updateInfo.BundleName);
                }
                return true;
            } catch (Exception ex) {
                _logger.LogError($"TryFillUpdateSizes fail, block check-update. ErrorCode={ex.HResult}, ErrorMessage={ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Links a download result to its pack: PackIndex is a position in activePacks for update
        /// indexes, and in the full pack list for origin indexes.
        /// </summary>
        private sealed class KRIndexDownloadRef {
            public int PackIndex;
            public bool IsOrigin;
        }

        /// <summary>
        /// Each spec downloads from the first CDN, falls back to the remaining CDNs in order, and
        /// caches under the pack's cache dir and CacheDirName. Callers must ensure CdnList is
        /// non-empty. Origin indexes use the Default apply type and are marked Optional, so a
        /// missing one fails only the per-tag sizes.
        /// </summary>
        private List<KRResourceHelper.KRPackIndexDownloadSpec> BuildPackIndexDownloadSpecs(
                KRUpdateInfo updateInfo,
                List<KRPackUpdateInfo> activePacks,
                List<KRPackUpdateInfo> allPacks) {
            var applyTypeForFilter = KRResourceHelper.GetApplyMethodFeature(_configManager);
            var specs = new List<KRResourceHelper.KRPackIndexDownloadSpec>();

            for (var packIndex = 0; packIndex < activePacks.Count; packIndex++) {
                var packInfo = activePacks[packIndex];
                if (string.IsNullOrEmpty(packInfo.IndexFileUrl)) {
                    continue;
                }

                specs.Add(new KRResourceHelper.KRPackIndexDownloadSpec {
                    Url = KRSharedUtils.UrlUtils.AppendPath(updateInfo.CdnList[0].Url, packInfo.IndexFileUrl),
                    BackUpUrls = BuildBackUpUrls(updateInfo, packInfo.IndexFileUrl),
                    LocalPath = KRSharedUtils.PathUtils.Combine(_configManager.GetPackCacheDirPath(packInfo.PackName), packInfo.CacheDirName, KRResourceConfig.INDEX_FILE_NAME),
                    Md5 = packInfo.IndexFileMd5,
                    ApplyType = applyTypeForFilter,
                    Tag = new KRIndexDownloadRef { PackIndex = packIndex, IsOrigin = false },
                    DisplayName = "update:" + packInfo.PackName
                });
            }

            for (var packIndex = 0; packIndex < allPacks.Count; packIndex++) {
                var packInfo = allPacks[packIndex];
                if (string.IsNullOrEmpty(packInfo.OriginIndexFile)) {
                    continue;
                }

                specs.Add(new KRResourceHelper.KRPackIndexDownloadSpec {
                    Url = KRSharedUtils.UrlUtils.AppendPath(updateInfo.CdnList[0].Url, packInfo.OriginIndexFile),
                    BackUpUrls = BuildBackUpUrls(updateInfo, packInfo.OriginIndexFile),
                    LocalPath = KRSharedUtils.PathUtils.Combine(_configManager.GetPackCacheDirPath(packInfo.PackName), packInfo.CacheDirName, KRResourceConfig.ORIGIN_INDEX_FILE_NAME),
                    Md5 = packInfo.OriginIndexFileMd5,
                    ApplyType = KRApplyType.Default,
                    Tag = new KRIndexDownloadRef { PackIndex = packIndex, IsOrigin = true },
                    DisplayName = "origin:" + packInfo.PackName,
                    Optional = true
                });
            }

            return specs;
        }

        private List<string> BuildBackUpUrls(KRUpdateInfo updateInfo, string relativeIndexPath) {
            var backUpUrls = new List<string>();
            // Starts at 1 because the first CDN is already the primary URL. A single-entry CDN
            // list yields no backups.
            for (var i = 1; i < updateInfo.CdnList.Count; i++) {
                backUpUrls.Add(KRSharedUtils.UrlUtils.AppendPath(updateInfo.CdnList[i].Url, relativeIndexPath));
            }
            return backUpUrls;
        }

        /// <summary>
        /// Replaces updateInfo.Size with the sum of index-based download sizes over every updated
        /// pack. The group apply peak is added up the same way.
        /// </summary>
        private void FillFullSize(KRUpdateInfo updateInfo, List<KeyValuePair<KRPackUpdateInfo, KRIndexFile>> packIndexes, string gameDirPath) {
            long totalSize = 0;
            long applyPeekSize = 0;

            foreach (var packIndex in packIndexes) {
                // The fallback runs on a copy so the downloaded index can be reused unchanged for
                // per-tag filtering. Only the lists are copied, not their elements.
                var indexForCalc = CloneIndexForSizeCalc(packIndex.Value);
                ApplyGroupDiffFallbackForPack(indexForCalc, packIndex.Key, gameDirPath);
                totalSize += KRIndexFileSizeCalculator.CalcDownloadSize(indexForCalc);
                applyPeekSize += KRIndexFileSizeCalculator.CalcGroupApplyPeekSize(indexForCalc, gameDirPath);
            }

            _logger.LogInformation($"FillFullSize: full Size {updateInfo.Size}->{totalSize}, unCompressPeek={applyPeekSize}");
            updateInfo.Size = totalSize;
            // UnCompressSize can only grow here: a stored 200 with a peak of 150 stays 200. Inside
            // this branch NeedDeCompress always ends up true.
            if (applyPeekSize > 0) {
                updateInfo.UnCompressSize = Math.Max(updateInfo.UnCompressSize, applyPeekSize);
                updateInfo.NeedDeCompress = updateInfo.NeedDeCompress || applyPeekSize > 0;
            }
        }

        /// <summary>
        /// For each tag, filters every update index down to that tag, applies the group fallback,
        /// and sums download size, group apply peak and zip unpack size. Origin sizes are summed
        /// from the filtered origin indexes. Keys are case-insensitive, so a lookup such as "min"
        /// matches regardless of case.
        /// </summary>
        private void FillPackageSizes(KRUpdateInfo updateInfo, List<KeyValuePair<KRPackUpdateInfo, KRIndexFile>> packIndexes, List<KeyValuePair<KRPackUpdateInfo, KRIndexFile>> originPackIndexes, HashSet<string> allTags, string gameDirPath, long zipUnCompressBaseline, bool isPreDownload) {
            var diskSpaceCalculationRatio = KRResourceHelper.GetDiskSpaceCalculationRatio(_configManager);
            var packageSizes = new Dictionary<string, KRPackageSizeItem>(StringComparer.OrdinalIgnoreCase);
            foreach (var tag in allTags) {
                var applyTypeTags = new[] { tag };
                long downloadSizeSum = 0;
                long groupPeekSizeSum = 0;
                long zipStagingSumApplyPeek = 0;
                var anyGroupsForDiffTag = false;
                foreach (var packIndex in packIndexes) {
                    var indexForCalc = KRIndexFileFilter.Apply(packIndex.Value, applyTypeTags);
                    // Sticky flag: once any pack has groups under this tag, the zip baseline below
                    // is no longer substituted.
                    if (!anyGroupsForDiffTag) {
                        anyGroupsForDiffTag = indexForCalc?.GroupInfos?.Count > 0;
                    }
                    if (indexForCalc != null) {
                        ApplyGroupDiffFallbackForPack(indexForCalc, packIndex.Key, gameDirPath);
                    }
                    downloadSizeSum += KRIndexFileSizeCalculator.CalcDownloadSize(indexForCalc);
                    groupPeekSizeSum += KRIndexFileSizeCalculator.CalcGroupApplyPeekSize(indexForCalc, gameDirPath);
                    zipStagingSumApplyPeek += KRIndexFileSizeCalculator.CalcZipUnCompressSize(indexForCalc);
                }

                long originSizeSum = 0;
                foreach (var originPackIndex in originPackIndexes) {
                    var originIndexForCalc = KRIndexFileFilter.Apply(originPackIndex.Value, applyTypeTags);
                    originSizeSum += KRIndexFileSizeCalculator.CalcDownloadSize(originIndexForCalc);
                }

                // A tag with no zip staging and no groups falls back to the bundle-level unpack
                // size captured before FillFullSize.
                if (zipStagingSumApplyPeek <= 0 && !anyGroupsForDiffTag) {
                    zipStagingSumApplyPeek = zipUnCompressBaseline;
                }

                var applyPeekSize = Math.Max(groupPeekSizeSum, zipStagingSumApplyPeek);
                long unCompressSize;
                // Worked examples with a download of 1000: without decompression and a ratio of
                // 1.5, 1500 is needed. For a predownload, a MaxFileSize of -1 needs 2000, and a
                // MaxFileSize of 300 needs 1300. Otherwise 1000 plus max(group peak 200, zip 400)
                // needs 1400.
                if (!updateInfo.NeedDeCompress) {
                    unCompressSize = (long)(downloadSizeSum * diskSpaceCalculationRatio);
                } else if (isPreDownload) {
                    unCompressSize = updateInfo.MaxFileSize == -1 ? downloadSizeSum * 2 : updateInfo.MaxFileSize + downloadSizeSum;
                } else {
                    unCompressSize = downloadSizeSum + applyPeekSize;
                }

                packageSizes[tag] = new KRPackageSizeItem {
                    DownloadSize = downloadSizeSum,
                    UnCompressSize = unCompressSize,
                    OriginSize = originSizeSum
                };
                _logger.LogInformation($"FillPackageSizes: tag '{tag}' downloadSize={downloadSizeSum}, unCompressSize={unCompressSize}, originSize={originSizeSum} (isPreDownload={isPreDownload}, groupPeek={groupPeekSizeSum}, zipUnCompress={zipStagingSumApplyPeek}, applyPeek={applyPeekSize}, maxFileSize={updateInfo.MaxFileSize}, needDeCompress={updateInfo.NeedDeCompress}, ratio={diskSpaceCalculationRatio})");
            }

            // Null rather than an empty dictionary when there are no tags.
            // ComputeNeedSelectPackageType treats null as "no popup".
            updateInfo.PackageSizes = packageSizes.Count > 0 ? packageSizes : null;
        }

        private void ApplyGroupDiffFallbackForPack(KRIndexFile indexFile, KRPackUpdateInfo packInfo, string gameDirPath) {
            if (indexFile.GroupInfos == null || indexFile.GroupInfos.Count == 0) {
                return;
            }

            // Groups without a source pack are stamped with this pack's name. This changes the
            // group objects themselves, which the cloned lists share with the downloaded index.
            foreach (var group in indexFile.GroupInfos) {
                if (string.IsNullOrEmpty(group.SourcePackName)) {
                    group.SourcePackName = packInfo.PackName;
                }
            }

            // The single context is keyed by pack name, case-insensitively. The cache dir is the
            // pack cache dir plus CacheDirName, and the origin base joins OriginBaseUrl and
            // OriginFolder.
            var packContexts = new Dictionary<string, KRIndexFileFilter.KRGroupFallbackPackContext>(StringComparer.OrdinalIgnoreCase) {
                [packInfo.PackName] = new KRIndexFileFilter.KRGroupFallbackPackContext {
                    PackCacheDir = KRSharedUtils.PathUtils.Combine(_configManager.GetPackCacheDirPath(packInfo.PackName), packInfo.CacheDirName),
                    OriginBaseUrl = KRSharedUtils.PathUtils.Combine(packInfo.OriginBaseUrl, packInfo.OriginFolder)
                }
            };

            KRIndexFileFilter.ApplyGroupDiffFallback(
                indexFile,
                packContexts,
                gameDirPath,
                _configManager.ResCacheDirPath);
        }

        /// <summary>
        /// Shallow copy for size calculation: the three file lists are new lists holding the same
        /// elements, while the remaining members are shared references.
        /// </summary>
        private static KRIndexFile CloneIndexForSizeCalc(KRIndexFile src) {
            return new KRIndexFile(src.ApplyTypeForFilter) {
                applyTypes = src.applyTypes,
                ZipInfos = src.ZipInfos,
                PatchInfos = src.PatchInfos,
                TagGroups = src.TagGroups,
                DeleteFiles = src.DeleteFiles,
                normalResource = src.normalResource != null
                    ? new List<KRFileInfo>(src.normalResource)
                    : null,
                groupResource = src.groupResource != null
                    ? new List<KRFileInfo>(src.groupResource)
                    : null,
                GroupInfos = src.GroupInfos != null
                    ? new List<KRGroupFileInfo>(src.GroupInfos)
                    : null
            };
        }

        /// <summary>
        /// Returns null when the config has no bundles or packs, when the bundle is unknown or
        /// lists no packs, or when the first listed (primary) pack is missing. Other missing packs
        /// are logged and skipped. The primary pack's version becomes the bundle version.
        /// </summary>
        internal static KRUpdateInfo RebuildUpdateInfoFromBundle(KRResourceConfig configManager, KRGameServerConfig gameServerConfig, string bundleName, string usingVersion) {
            var logger = KRLog.Factory.CreateLogger<KRCheckUpdateFlow>();
            if (gameServerConfig.Bundles == null || gameServerConfig.ResourcePacks == null) {
                return null;
            }

            if (!gameServerConfig.Bundles.ContainsKey(bundleName)) {
                logger.LogError("BuildUpdateInfoFromBundle: bundleName '" + bundleName + "' not found in config.bundles");
                return null;
            }

            var packNames = gameServerConfig.Bundles[bundleName].ResourcePacks;
            if (packNames == null || packNames.Count == 0) {
                logger.LogError("BuildUpdateInfoFromBundle: bundleName '" + bundleName + "' has no resourcePacks");
                return null;
            }

            var updateInfo = new KRUpdateInfo();
            updateInfo.BundleName = bundleName;
            updateInfo.CdnList = gameServerConfig.GetCdnList();
            updateInfo.UsingVersion = usingVersion;

            var primaryPackName = packNames[0];
            if (!gameServerConfig.ResourcePacks.ContainsKey(primaryPackName)) {
                logger.LogError("BuildUpdateInfoFromBundle: primary resourcePack '" + primaryPackName + "' not found");
                return null;
            }
            var primaryPack = gameServerConfig.ResourcePacks[primaryPackName];
            updateInfo.Version = primaryPack.Version;

            var packUpdateInfos = new List<KRPackUpdateInfo>();
            var applyTypeForFilter = KRResourceHelper.GetApplyMethodFeature(configManager);
            foreach (var packName in packNames) {
                if (!gameServerConfig.ResourcePacks.ContainsKey(packName)) {
                    logger.LogError("BuildUpdateInfoFromBundle: resourcePack '" + packName + "' not found in config.resourcePacks");
                    continue;
                }

                var packConfig = gameServerConfig.ResourcePacks[packName];
                var localVersion = configManager.ReadPackVersion(packName);

                // A pack needs an update when it has no local version or an older one. Local
                // "1.0.1" against "1.0.2" gives true; local "1.0.3" gives false and counts later
                // as a downgrade. The Origin* fields keep the full-pack index even when a zip or
                // patch replaces IndexFileUrl below.
                var packUpdateInfo = new KRPackUpdateInfo {
                    PackName = packName,
                    Version = packConfig.Version,
                    LocalVersion = localVersion,
                    IndexFileUrl = packConfig.IndexFile,
                    IndexFileMd5 = packConfig.IndexFileMd5,
                    BaseUrl = packConfig.BaseUrl,
                    Folder = packConfig.Folder,
                    CacheDirName = packConfig.Version,
                    Size = packConfig.Size,
                    UnCompressSize = packConfig.UnCompressSize,
                    HasNewUpdate = string.IsNullOrEmpty(localVersion) || (KRSharedUtils.VersionUtils.Compare(localVersion, packConfig.Version) < 0),
                    UpdateType = KRUpdateInfo.KR_UPDATE_TYPE_ORIGIN,
                    PatchConfigs = packConfig.PatchConfigs ?? new List<KRPatchConfig>(),
                    OriginIndexFile = packConfig.IndexFile,
                    OriginIndexFileMd5 = packConfig.IndexFileMd5,
                    OriginBaseUrl = packConfig.BaseUrl,
                    OriginFolder = packConfig.Folder,
                    OriginSize = packConfig.Size
                };

                // A zip config replaces the sizes, index and download location of the full origin
                // pack.
                var originalZipConfig = packConfig.ZipConfig;
                if (originalZipConfig != null) {
                    packUpdateInfo.UpdateType = KRUpdateInfo.KR_UPDATE_TYPE_ZIP;
                    packUpdateInfo.Size = originalZipConfig.Size;
                    packUpdateInfo.UnCompressSize = originalZipConfig.UnCompressSize;
                    packUpdateInfo.IndexFileUrl = originalZipConfig.IndexFile;
                    packUpdateInfo.IndexFileMd5 = originalZipConfig.IndexFileMd5;
                    packUpdateInfo.Folder = originalZipConfig.Folder;
                    packUpdateInfo.BaseUrl = originalZipConfig.BaseUrl;
                    if (originalZipConfig.Ext != null && originalZipConfig.Ext.ContainsKey("maxFileSize")) {
                        try {
                            // A value that is not a JsonElement or not a number throws here. The
                            // exception is caught and logged, and MaxFileSize keeps its prior
                            // value.
                            var maxFileSizeElement = (JsonElement)originalZipConfig.Ext["maxFileSize"];
                            long maxFileSize = -1;
                            maxFileSizeElement.TryGetInt64(out maxFileSize);
                            packUpdateInfo.MaxFileSize = maxFileSize;
                        } catch (Exception e) {
                            logger.LogInformation("Try Get MaxFileSize Fail, ErrorCode: " + e.HResult + ", ErrorMessage: " + e.Message);
                        }
                    }
                }

                // Patches are looked up only for packs that need an update and already have a
                // local version. The first patch whose Version equals that local version wins. For
                // example, local "1.0.1" uses the patch declared for "1.0.1".
                var patchLocalVersion = packUpdateInfo.HasNewUpdate ? localVersion : "";
                if (packUpdateInfo.HasNewUpdate && !string.IsNullOrEmpty(patchLocalVersion) && packConfig.PatchConfigs != null && packConfig.PatchConfigs.Count > 0) {
                    foreach (var patch in packConfig.PatchConfigs) {
                        if (!string.IsNullOrEmpty(patch.Version) && KRSharedUtils.VersionUtils.Compare(patchLocalVersion, patch.Version) == 0) {
                            logger.LogInformation("BuildUpdateInfoFromBundle: Find Patch for pack '" + packName + "', LocalVersion=" + patchLocalVersion);
                            packUpdateInfo.UpdateType = KRUpdateInfo.KR_UPDATE_TYPE_PATCH;
                            packUpdateInfo.IsPatch = true;
                            packUpdateInfo.PatchConfig = patch;
                            packUpdateInfo.Size = patch.Size;
                            packUpdateInfo.UnCompressSize = patch.UnCompressSize;
                            packUpdateInfo.IndexFileUrl = patch.IndexFile;
                            packUpdateInfo.IndexFileMd5 = patch.IndexFileMd5;
                            packUpdateInfo.Folder = patch.Folder;
                            packUpdateInfo.BaseUrl = patch.BaseUrl;
                            // requiredDiskSpace, when present, replaces the patch's UnCompressSize
                            // as the disk space the patch needs.
                            if (patch.Ext != null && patch.Ext.ContainsKey("requiredDiskSpace")) {
                                try {
                                    var requiredDiskSpaceElement = (JsonElement)patch.Ext["requiredDiskSpace"];
                                    long requiredDiskSpace = -1;
                                    requiredDiskSpaceElement.TryGetInt64(out requiredDiskSpace);
                                    packUpdateInfo.UnCompressSize = requiredDiskSpace;
                                } catch (Exception) {
                                }
                            }
                            if (patch.Ext != null && patch.Ext.ContainsKey("maxFileSize")) {
                                try {
                                    var maxFileSizeElement = (JsonElement)patch.Ext["maxFileSize"];
                                    long maxFileSize = -1;
                                    maxFileSizeElement.TryGetInt64(out maxFileSize);
                                    packUpdateInfo.MaxFileSize = maxFileSize;
                                } catch (Exception) {
                                }
                            }
                            if (patch.Ext != null && patch.Ext.ContainsKey("deltaSize")) {
                                try {
                                    var deltaSizeElement = (JsonElement)patch.Ext["deltaSize"];
                                    long deltaSize = 0;
                                    deltaSizeElement.TryGetInt64(out deltaSize);
                                    packUpdateInfo.DeltaSize = deltaSize;
                                } catch (Exception) {
                                }
                            }

                            var applyEvals = new List<KRApplyEval>();
                            try {
                                // Any failure to read or parse applyEvals leaves the list empty,
                                // so the patch keeps the sizes read above.
                                var deserializedApplyEvals = (List<KRApplyEval>)KRSharedUtils.JsonUtils.SafeDeserialize<List<KRApplyEval>>(patch.Ext?["applyEvals"]?.ToString());
                                if (deserializedApplyEvals != null) {
                                    applyEvals = deserializedApplyEvals;
                                }
                            } catch (Exception) {
                            }
                            // An eval whose name matches the current apply method overrides size,
                            // disk space, max file size and delta. If several match, the last one
                            // wins.
                            foreach (var applyEval in applyEvals) {
                                if (applyEval.Name == applyTypeForFilter) {
                                    packUpdateInfo.Size = applyEval.Size;
                                    packUpdateInfo.UnCompressSize = applyEval.RequiredDiskSpace;
                                    packUpdateInfo.MaxFileSize = applyEval.MaxFileSize;
                                    packUpdateInfo.DeltaSize = applyEval.DeltaSize;
                                }
                            }
                            break;
                        }
                    }
                }

                packUpdateInfos.Add(packUpdateInfo);
            }

            updateInfo.PackUpdateInfos = packUpdateInfos;

            var updatedPackInfos = packUpdateInfos.Where(pack => pack.HasNewUpdate).ToList();
            // Only packs that need an update count toward the bundle size.
            updateInfo.Size = updatedPackInfos.Sum(pack => pack.Size);
            var needExtraApplySpace = updatedPackInfos.Any(NeedExtraApplySpace);
            if (needExtraApplySpace) {
                // Under group apply, patch packs are applied one after another: each needs its
                // UnCompressSize on top of the deltas left by earlier patches. For example,
                // (U=500, D=100) then (U=300) gives max(500, 100+300) = 500. (U=200, D=300) then
                // (U=250) gives max(200, 550) = 550.
                var useGroupApply = applyTypeForFilter == KRApplyType.Group;
                var patchApplyPacks = useGroupApply
                    ? updatedPackInfos.Where(pack => pack.IsPatch && NeedExtraApplySpace(pack)).ToList()
                    : new List<KRPackUpdateInfo>();
                long patchApplySpace = 0;
                if (patchApplyPacks.Count > 0) {
                    long accumulatedDelta = 0;
                    long maxPeakSpace = 0;
                    foreach (var patch in patchApplyPacks) {
                        maxPeakSpace = Math.Max(maxPeakSpace, accumulatedDelta + patch.UnCompressSize);
                        accumulatedDelta += patch.DeltaSize;
                    }
                    patchApplySpace += maxPeakSpace;
                }

                // Packs not covered by the patch peak (all packs when not using group apply) add
                // their full UnCompressSize when they need extra space. Packs without that need
                // add nothing in this branch.
                patchApplySpace += updatedPackInfos.Where(pack => !useGroupApply || !pack.IsPatch).Where(NeedExtraApplySpace).Sum(pack => pack.UnCompressSize);
                updateInfo.UnCompressSize = patchApplySpace;
            } else {
                updateInfo.UnCompressSize = updatedPackInfos.Sum(pack => pack.UnCompressSize);
            }
            updateInfo.NeedDeCompress = needExtraApplySpace;

            // A single-pack bundle caches under its version. Otherwise the name is the first 8
            // lowercase hex characters of an MD5 over "name=version" pairs, sorted by name and
            // joined with ";" (for example "a=1;b=2"). Listing order in the config therefore does
            // not change the directory.
            if (packNames.Count <= 1) {
                updateInfo.CacheDirName = primaryPack.Version;
            } else {
                var packEntries = new List<(string PackName, string Version)>();
                foreach (var packName in packNames) {
                    if (gameServerConfig.ResourcePacks.ContainsKey(packName)) {
                        packEntries.Add((packName, gameServerConfig.ResourcePacks[packName].Version));
                    }
                }

                packEntries.Sort((a, b) => string.Compare(a.PackName, b.PackName, StringComparison.Ordinal));
                var combinedStr = string.Join(";", packEntries.Select(p => p.PackName + "=" + p.Version));
                using (var md5 = MD5.Create()) {
                    var hashBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(combinedStr));
                    updateInfo.CacheDirName = BitConverter.ToString(hashBytes).Replace("-", "").Substring(0, 8).ToLowerInvariant();
                }
            }

            updateInfo.HasNewUpdate = packUpdateInfos.Any(p => p.HasNewUpdate);
            return updateInfo;
        }

        /// <summary>
        /// 补建已安装资源包的本地索引与资源包版本号，避免校验链路误判为未安装
        /// </summary>
        private bool TryCompleteMissingBundleRecord(KRInstalledConfig installedConfig, KRUpdateInfo updateInfo) {
            try {
                installedConfig.UpdateBundleFromUpdateInfo(updateInfo);
                // Clearing State drops any earlier marker, such as repairing, so the record reads
                // as a normal install once it is saved to disk.
                installedConfig.GetOrCreateBundle(updateInfo.BundleName).State = "";
                KRInstalledConfig.Save(installedConfig, _configManager.InstalledConfigFilePath);
                _logger.LogInformation($"Complete installed bundle record, BundleName={updateInfo.BundleName}, Version={updateInfo.Version}");
                return true;
            } catch (Exception e) {
                _logger.LogError($"Complete installed bundle record failed, BundleName={updateInfo.BundleName}, Error={e}");
                return false;
            }
        }

        /// <summary>
        /// 计算弹窗判定（NeedSelectPackageType）与是否同步语言（NeedSyncLauncherPackageTypeToGame）双标志
        ///   needPopup = TierFitsMinimum ? false
        ///             : 没有 pref （全新安装/首次升级）→ true
        ///             : 有 pref → L != G（version 缺失视为脏数据）
        ///   needSync  = !TierFitsMinimum（最小档安装/补丁，语言由 launcher 全权决定）
        /// </summary>
        private bool ComputeNeedSelectPackageType(KRUpdateInfo updateInfo, out bool needSyncLauncherPackageTypeToGame) {
            // Defaults to syncing. The early false returns (not package-type aware, no
            // PackageSizes, an exception) leave it true; it is cleared only when the minimum tier
            // fits.
            needSyncLauncherPackageTypeToGame = true;
            try {
                if (updateInfo == null || !_configManager.IsPackageTypeAware()) {
                    return false;
                }
                bool tierFitsMinimum = false;
                // The minimum tier fits when its download equals the full update size, so choosing
                // a tier cannot shrink the download. For example, min 800 with Size 800 means the
                // minimum tier fits.
                if (updateInfo.PackageSizes != null && updateInfo.PackageSizes.TryGetValue("min", out var minTierInfo) && minTierInfo != null) {
                    tierFitsMinimum = (minTierInfo.DownloadSize == updateInfo.Size);
                } else {
                    // PackageSizes 未填充 → 保守**不弹窗**
                    return false;
                }
                var launcherPref = _configManager.ReadLauncherPackageTypePref();
                var gameTierState = _configManager.ReadGamePackageTierState();

                if (tierFitsMinimum) {

                    needSyncLauncherPackageTypeToGame = false;
                    if (launcherPref != null && gameTierState != null && !string.Equals(launcherPref.PackageType, gameTierState.PackageType, StringComparison.OrdinalIgnoreCase)) {
                        _logger.LogInformation($"ComputeNeedSelectPackageType: repair-like version, L({launcherPref.PackageType}) != G({gameTierState.PackageType}), keep L as-is, no popup");
                    }
                    return false;
                }

                if (launcherPref == null || string.IsNullOrEmpty(launcherPref.PackageType)) {
                    return true;
                }
                // No recorded game tier with a launcher preference present means no popup. A popup
                // needs both values and a case-insensitive mismatch.
                if (gameTierState == null || string.IsNullOrEmpty(gameTierState.PackageType)) {
                    return false;
                }
                if (string.Equals(launcherPref.PackageType, gameTierState.PackageType, StringComparison.OrdinalIgnoreCase)) {
                    return false;
                }
                _logger.LogInformation($"ComputeNeedSelectPackageType: diff type L={launcherPref.PackageType} G={gameTierState.PackageType} => needPopup=True");
                return true;
            } catch (Exception ex) {
                _logger.LogWarning($"ComputeNeedSelectPackageType fail, ErrorCode={ex.HResult}, ErrorMessage={ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Steps run in a fixed order. The update info is built, and index-based sizes are filled
        /// first because NeededSize and the package-type flags depend on them. Then the local state
        /// is classified, the predownload prepared, package-type flags computed, and RHI and
        /// extend-command configs saved. The callback fires once at the end, or once early when
        /// building or sizing fails.
        /// </summary>
        private void CheckUpdateStateImpl(KRGameServerConfig gameServerConfig, KRResUpdateModule.CheckUpdateCallback callback, TimeSpan? timeout = null) {
            var primaryBundleName = _configManager.BundleName;
            var hasPrimaryVersion = true;
            var installedConfig = KRInstalledConfig.Get(_configManager.InstalledConfigFilePath);
            var bundleInfo = installedConfig?.GetBundle(primaryBundleName);

            if (installedConfig != null) {
                _logger.LogInformation("Local InstalledConfig: " + KRSharedUtils.JsonUtils.SafeSerialize(installedConfig));
            }

            // The installed bundle record supplies the using version; an empty string means no
            // installed bundle is known.
            var usingVersion = bundleInfo?.Version ?? "";

            var updateInfo = BuildUpdateInfoFromBundle(gameServerConfig, primaryBundleName, usingVersion);
            if (updateInfo == null) {
                callback(new KRCheckUpdateResult {
                    Succ = false,
                    ErrorCode = KRResourceError.GAME_CONFIG_PARSE_ERROR,
                    ErrorMessage = "Failed to build UpdateInfo for bundle '" + primaryBundleName + "'"
                });
                return;
            }
            if (!TryFillUpdateSizes(updateInfo, timeout)) {
                callback(new KRCheckUpdateResult {
                    Succ = false,
                    ErrorCode = KRResourceError.PARSE_ORIGIN_INDEX_FILE_ERROR,
                    ErrorMessage = "Failed to compute package sizes for bundle '" + primaryBundleName + "' (index fetch failed)"
                });
                return;
            }
            var newVersion = updateInfo.Version;
            if (string.IsNullOrWhiteSpace(newVersion)) {
                // A missing primary version does not stop the classification; it only makes the
                // final result report Succ = false.
                hasPrimaryVersion = false;
            }

            // Requires a non-empty pack list, so a bundle without pack info never counts as fully
            // installed.
            var allPacksInstalled = updateInfo.PackUpdateInfos != null && updateInfo.PackUpdateInfos.Count > 0 && updateInfo.PackUpdateInfos.All(p => !p.HasNewUpdate);
            var hasDowngrade = updateInfo.PackUpdateInfos != null && updateInfo.PackUpdateInfos.Any(p => !string.IsNullOrEmpty(p.LocalVersion) && KRSharedUtils.VersionUtils.Compare(p.LocalVersion, p.Version) > 0);

            // A bundle record without a version, whose packs are all current, is treated as
            // running the newest version.
            if (string.IsNullOrEmpty(usingVersion) && allPacksInstalled && bundleInfo != null) {
                usingVersion = newVersion;
            }

            var baseDownloadConfig = MineVanDownloadConfig.Get(_configManager.ResDownloadingConfigFilePath);
            var hasContinuableDownload = HasContinuableDownload(baseDownloadConfig, primaryBundleName, updateInfo);
            _logger.LogInformation($"BundleName={primaryBundleName}, UsingVersion={usingVersion} (existence only), NewVersion={newVersion} (first pack), HasContinuableDownload={hasContinuableDownload}, AllPacksInstalled={allPacksInstalled}, HasDowngrade={hasDowngrade}");

            var diskSpaceCalculationRatio = KRResourceHelper.GetDiskSpaceCalculationRatio(_configManager);
            var updateSize = updateInfo.Size;
            var updateUnCompressSize = updateInfo.UnCompressSize;
            // Example: with decompression, Size 1000 and UnCompressSize 1500 need 2500. Without
            // it, a ratio of 1.2 needs 1200.
            var stateInfo = new KRResStateInfo {
                BundleName = primaryBundleName,
                NewVersion = newVersion,
                UsingVersion = usingVersion,
                Size = updateSize,
                OriginSize = updateInfo.OriginSize,
                NeededSize = updateInfo.NeedDeCompress ? (updateSize + updateUnCompressSize) : (long)(updateSize * diskSpaceCalculationRatio)
            };
            // Lists packs named in the installed bundle record (case-insensitively) that need an
            // update yet have no local version file. Any such pack forces a repair below.
            var packsMissingVersionFile = updateInfo.PackUpdateInfos?.Where(pack => pack.HasNewUpdate && (bundleInfo?.ResourcePacks?.Contains(pack.PackName, StringComparer.OrdinalIgnoreCase) ?? false) && string.IsNullOrEmpty(pack.LocalVersion)).Select(pack => pack.PackName).ToList() ?? new List<string>();
            var installedPacksMissingVersionFile = packsMissingVersionFile.Count > 0;
            if (installedPacksMissingVersionFile) {
                _logger.LogWarning("Installed bundle pack version file missing, BundleName=" + primaryBundleName + ", Packs=" + string.Join(",", packsMissingVersionFile));
            }
            if (string.IsNullOrEmpty(usingVersion)) {
                var gameExeExists = _configManager.GameExtInfo != null && File.Exists(_configManager.GameExtInfo.GameExePath);
                var packsAlreadyInstalled = updateInfo.PackUpdateInfos != null && updateInfo.PackUpdateInfos.Any(pack => !string.IsNullOrEmpty(pack.LocalVersion));
                // An installed config exists but lacks this bundle while every pack is current:
                // the record is rebuilt. On success the state is local-available, or valid-online
                // when a pack is newer locally.
                if (installedConfig != null && bundleInfo == null && allPacksInstalled) {
                    if (TryCompleteMissingBundleRecord(installedConfig, updateInfo)) {
                        usingVersion = newVersion;
                        stateInfo.UsingVersion = usingVersion;
                        stateInfo.State = hasDowngrade ? StateValidOnline : StateLocalAvailable;
                    } else {
                        stateInfo.State = StateNeedRepair;
                    }
                } else if (installedPacksMissingVersionFile ||
                           (installedConfig == null && allPacksInstalled) ||
                           (gameExeExists && installedConfig == null && !packsAlreadyInstalled) ||
                           (bundleInfo != null && bundleInfo.State == KRInstalledConfig.STATE_REPAIRING)) {
                    stateInfo.State = StateNeedRepair;
                } else {
                    updateInfo.HasNewUpdate = true;
                    stateInfo.State = hasContinuableDownload ? StateUpdateInProgress : StateNoInstalled;
                }
            } else if (installedPacksMissingVersionFile) {
                stateInfo.State = StateNeedRepair;
            } else if (!allPacksInstalled) {
                updateInfo.HasNewUpdate = true;
                // A resumable download that was recorded as a predownload is reported as
                // need-update, not in-progress.
                if (hasContinuableDownload) {
                    BundleDownloadState bundleDownloadState = null;
                    baseDownloadConfig?.BundleStates?.TryGetValue(primaryBundleName, out bundleDownloadState);
                    stateInfo.State = (bundleDownloadState != null && bundleDownloadState.IsPreDownload) ? StateNeedUpdate : StateUpdateInProgress;
                } else {
                    stateInfo.State = StateNeedUpdate;
                }
            } else if (bundleInfo?.State == KRInstalledConfig.STATE_REPAIRING) {
                _logger.LogWarning("Not Update, But Repairing, Continue Repair");
                stateInfo.State = StateNeedRepair;
            } else {
                stateInfo.State = hasDowngrade ? StateValidOnline : StateLocalAvailable;
            }



            // Available states turn into repair when game ext info is known but its exe file is
            // missing. Without ext info the state is kept.
            if (stateInfo.State == StateLocalAvailable || stateInfo.State == StateValidOnline) {
                if (!(_configManager.GameExtInfo == null || (_configManager.GameExtInfo != null && File.Exists(_configManager.GameExtInfo.GameExePath)))) {
                    stateInfo.State = StateNeedRepair;
                }
            }

            KRUpdateInfo predownloadUpdateInfo = null;
            var hasNewerPreDownloadVersion = HasNewerPreDownloadVersion(gameServerConfig, primaryBundleName);
            var isValidOnline = hasDowngrade;

            // A predownload is offered only when the game is playable. Valid-online here arises
            // only with a downgrade, which is also passed on as the forced-patch flag.
            if (stateInfo.State == StateLocalAvailable || (stateInfo.State == StateValidOnline && isValidOnline)) {
                if (hasNewerPreDownloadVersion) {
                    predownloadUpdateInfo = BuildPreDownloadUpdateInfo(gameServerConfig, primaryBundleName, stateInfo.UsingVersion, isValidOnline);
                    if (predownloadUpdateInfo != null && predownloadUpdateInfo.HasNewUpdate) {
                        // Unlike the main update, a sizing failure here only loses the predownload
                        // package sizes; the predownload is still offered.
                        if (!TryFillUpdateSizes(predownloadUpdateInfo, timeout, true)) {
                            _logger.LogWarning("TryFillUpdateSizes for predownload failed, predownload package sizes unavailable, BundleName=" + primaryBundleName);
                        }

                        stateInfo.EnablePreDownload = true;
                        stateInfo.PreDownloadVersion = predownloadUpdateInfo.Version;
                        stateInfo.PreDownloadOriginSize = predownloadUpdateInfo.OriginSize;
                        stateInfo.PreDownloadSize = predownloadUpdateInfo.Size;
                        // With Size 1000, a MaxFileSize of -1 needs 2000 and a MaxFileSize of 300
                        // needs 1300. Without decompression, Size times the disk ratio is used
                        // instead.
                        var predownloadApplyPeekSize = predownloadUpdateInfo.MaxFileSize == -1 ? (predownloadUpdateInfo.Size * 2) : (predownloadUpdateInfo.MaxFileSize + predownloadUpdateInfo.Size);
                        stateInfo.PreDownloadNeededSize = predownloadUpdateInfo.NeedDeCompress ? predownloadApplyPeekSize : (long)(predownloadUpdateInfo.Size * diskSpaceCalculationRatio);

                        var hasContinuableDownloadForPredownload = HasContinuableDownload(baseDownloadConfig, primaryBundleName, predownloadUpdateInfo);
                        // IsFirstPreDownload 严格语义：配置里没有任何可继续的记录 = 首次预下载（即便用户从未启动或正式下载）
                        stateInfo.IsFirstPreDownload = !hasContinuableDownloadForPredownload;

                        // The download config is read from disk again. Completion requires the
                        // bundle flagged complete and every updated pack's recorded version to
                        // match.
                        var downloadConfig = MineVanDownloadConfig.Get(_configManager.ResDownloadingConfigFilePath);
                        if (downloadConfig != null && downloadConfig.BundleStates != null && downloadConfig.BundleStates.TryGetValue(predownloadUpdateInfo.BundleName, out var bundleState) && bundleState.IsPreDownloadComplete) {
                            if (IsPredownloadPackVersionMatch(downloadConfig, predownloadUpdateInfo)) {
                                stateInfo.PreDownloadComplete = true;
                            }
                        }
                    }
                }
            }

            var packageTypeInfo = new KRPackageTypeInfo();
            var needSyncLauncherPackageTypeToGame = true;
            var computedNeedSelectPackageType = ComputeNeedSelectPackageType(updateInfo, out needSyncLauncherPackageTypeToGame);
            // The popup is wanted only for need-update or not-installed states.
            packageTypeInfo.NeedSelectPackageType = (stateInfo.State == StateNeedUpdate || stateInfo.State == StateNoInstalled) && computedNeedSelectPackageType;
            bool predownloadNeedSyncLauncherPackageTypeToGame;
            // The predownload popup additionally requires a first predownload; the sync flag it
            // produces is not used.
            packageTypeInfo.NeedSelectPredownloadPackageType = predownloadUpdateInfo != null && predownloadUpdateInfo.HasNewUpdate && stateInfo.IsFirstPreDownload && ComputeNeedSelectPackageType(predownloadUpdateInfo, out predownloadNeedSyncLauncherPackageTypeToGame);
            updateInfo.NeedSyncLauncherPackageTypeToGame = needSyncLauncherPackageTypeToGame;
            if (_configManager.IsPackageTypeAware()) {
                var prefSnap = _configManager.ReadLauncherPackageTypePref();
                if (prefSnap != null && !string.IsNullOrEmpty(prefSnap.PackageType)) {
                    packageTypeInfo.LastSelectPackageType = prefSnap.PackageType;
                } else {
                    packageTypeInfo.IsFirstSelectPackageType = true;
                }
            }
            stateInfo.PackageTypeInfo = packageTypeInfo;

            stateInfo.PackageSizes = updateInfo.PackageSizes;
            stateInfo.PredownloadPackageSizes = predownloadUpdateInfo?.PackageSizes;

            _logger.LogInformation("Check Update Flow Result: ");
            _logger.LogInformation("UpdateInfo: \n" + KRSharedUtils.JsonUtils.SafeSerialize(updateInfo));
            _logger.LogInformation("StateInfo: \n" + KRSharedUtils.JsonUtils.SafeSerialize(stateInfo));
            if (predownloadUpdateInfo != null) {
                _logger.LogInformation("PreDownloadUpdateInfo: \n" + KRSharedUtils.JsonUtils.SafeSerialize(predownloadUpdateInfo));
            }
            _logger.LogInformation("State: " + stateInfo.State);

            // RHI options are cached to disk and merged with local settings only when game ext
            // info exists; otherwise an empty list is returned.
            var rhiDisplayInfos = new List<MineVan.KRGameProcess.KRRhiSettingInfo>();
            if (_configManager.GameExtInfo != null) {
                var rhiConfig = new KRRHIConfig {
                    RHIOptionSwitch = gameServerConfig.GetRHIOptionSwitch(_configManager.BundleName),
                    RHIOptionList = gameServerConfig.GetRHIOptionList(_configManager.BundleName)
                };
                KRRHIConfig.Save(rhiConfig, _configManager.GameExtInfo.RhiCachePath);

                var localRhiSettings = KRRHISetting.Get(_configManager.GameExtInfo.RhiSettingPath);
                rhiDisplayInfos = MineVan.KRGameProcess.KRGameRhiSettingHelper.GetDisplayInfo(rhiConfig, localRhiSettings);
            }

            KRExtendCommandConfig extendCommandConfig = new KRExtendCommandConfig();
            extendCommandConfig.CommandSwitch = gameServerConfig.GetExtendCommandSwitch(_configManager.BundleName);
            extendCommandConfig.CommandList = gameServerConfig.GetExtendCommandList(_configManager.BundleName);
            // The extend-command config is saved on every call that reaches this point, with or
            // without game ext info.
            KRExtendCommandManager.Get(_configManager.KrGameCacheDirPath).SaveExtendCommandConfig(extendCommandConfig);

            // Succ reflects only whether the primary pack had a version; state and update info are
            // delivered in both cases.
            callback(new KRCheckUpdateResult {
                Succ = hasPrimaryVersion,
                StateInfo = stateInfo,
                UpdateInfo = updateInfo,
                PredownloadUpdateInfo = predownloadUpdateInfo,
                RHIConfigInfos = rhiDisplayInfos,
                FunctionCode = gameServerConfig.GetFunctionCode(_configManager.BundleName),
            });
        }
    }
}
