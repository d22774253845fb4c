/*
 * Works out where each bundle of a game is installed and which bundles are actually present. An
 * install directory comes first from the "resources" user preference, a JSON list of cached
 * resource entries matched by the game's ResId and the bundle name. Without a match it falls back
 * to the launcher root joined with the game or bundle directory name. A bundle counts as installed
 * when launcherDownloadConfig.json in that directory lists it. Most lookups catch exceptions, log
 * a warning and return an empty or default result rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MineVan;
using KRLogModule;
using MineVan.KRUserPreferenceSettings;
using KRResources;
using KRSharedUtils;
using KRUtils;

namespace MineVan.KRConfig {
    /// <summary>
    /// 游戏安装位置解析工具。
    /// </summary>
    public static class KRGameInstallLocator {
        private static readonly KRLogger s_logger = KRLog.Factory.CreateLogger(nameof(KRGameInstallLocator));

        /// <summary>
        /// The implicit bundle of every game; it maps to GameDirName and is the name given to
        /// preference entries that carry no bundle name.
        /// </summary>
        private const string DEFAULT_BUNDLE_NAME = "default";
        private const string INSTALLED_CONFIG_FILE = "launcherDownloadConfig.json";
        private const string PREF_KEY_RESOURCES = "resources";

        /// <summary>
        /// 解析某个 bundle 的资源目录名 (GameDirName 或 bundle 的 BundleDirName).
        /// </summary>
        public static string ResolveResDirName(KRGameConfig game, string bundleName = DEFAULT_BUNDLE_NAME) {
            var resDirName = game.GameDirName;
            // The default bundle always uses GameDirName, even if a bundle named "default" is
            // listed, and unknown names fall back to it too; the name match here is
            // case-sensitive, unlike KRGameConfig.GetBundleConfig.
            if (game.Bundles != null && bundleName != DEFAULT_BUNDLE_NAME) {
                var bundle = game.Bundles.Find(p => p.Name == bundleName);
                if (bundle != null) {
                    resDirName = bundle.BundleDirName;
                }
            }
            return resDirName;
        }

        /// <summary>
        /// 推测默认位置 (LauncherRoot/{resDirName}).
        /// </summary>
        public static string GetDefaultInstallDir(KRGameConfig game, string bundleName = DEFAULT_BUNDLE_NAME) {
            return PathUtils.Normalize(PathUtils.Combine(MineVanAppInfo.Get().LauncherRootDirPath, ResolveResDirName(game, bundleName)));
        }

        /// <summary>
        /// 检查默认位置是否存在资源目录.
        /// </summary>
        public static bool IsInstalledAtDefault(KRGameConfig game, string bundleName = DEFAULT_BUNDLE_NAME) {
            try {
                var defaultDir = GetDefaultInstallDir(game, bundleName);
                // An existing but empty directory counts as not installed.
                return Directory.Exists(defaultDir) && Directory.EnumerateFileSystemEntries(defaultDir).Any();
            } catch (Exception e) {
                s_logger.LogWarning($"IsInstalledAtDefault check failed for {game.GameIdentity}: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// 返回默认位置下已存在资源目录的游戏.
        /// </summary>
        public static List<KRGameConfig> GetInstalledGames() {
            var list = new List<KRGameConfig>();
            try {
                var config = MineVanConfig.Get();
                if (config.GameConfigArray == null) {
                    return list;
                }

                // Only the default bundle at its default location is checked, so a game found only
                // through the preference path or only as a non-default bundle is not listed.
                foreach (var info in config.GameConfigArray) {
                    if (info != null && IsInstalledAtDefault(info)) {
                        list.Add(info);
                    }
                }
            } catch (Exception e) {
                s_logger.LogWarning($"GetInstalledGames failed: {e.Message}");
            }
            return list;
        }

        /// <summary>
        /// 枚举该游戏「真正已下载/已安装」的积木包名集合.
        ///
        /// <para>候选集合 = {default} ∪ {bundle.Name | bundle ∈ game.Bundles}.
        /// 对每个候选，按 <see cref="GetBundleInstallDir(KRGameConfig, string)"/> 解析安装目录，
        /// 读取其中的 launcherDownloadConfig.json，再调用 <c>GetBundle(bundleName)</c>
        /// 判定该积木包确为已安装.</para>
        ///
        /// <para>KRInstalledConfig.Get 返回 null 视为未安装，解析异常被吞并记告警.</para>
        /// </summary>
        /// <param name="game">游戏配置对象.</param>
        /// <returns>已确认真正安装的积木包名集合.</returns>
        public static HashSet<string> GetInstalledBundleNames(KRGameConfig? game) {
            // Ordinal, so bundle names differing only in case stay separate entries.
            var result = new HashSet<string>(StringComparer.Ordinal);
            if (game == null) {
                return result;
            }

            // Default is always a candidate; if a listed bundle is also named "default" it is
            // checked twice, but the set keeps one entry.
            var candidates = new List<string> { DEFAULT_BUNDLE_NAME };
            if (game.Bundles != null) {
                foreach (var b in game.Bundles) {
                    if (b != null && !string.IsNullOrEmpty(b.Name)) {
                        candidates.Add(b.Name);
                    }
                }
            }

            // Each candidate is checked on its own; a failure logs and moves on, so one unreadable
            // config does not hide the other bundles.
            foreach (var bundleName in candidates) {
                try {
                    var installDir = GetBundleInstallDir(game, bundleName);
                    var filePath = PathUtils.Normalize(PathUtils.Combine(installDir, INSTALLED_CONFIG_FILE));
                    var config = KRInstalledConfig.Get(filePath);
                    // The file must exist and also contain an entry for this bundle name.
                    if (config?.GetBundle(bundleName) != null) {
                        result.Add(bundleName);
                    }
                } catch (Exception e) {
                    s_logger.LogWarning($"GetInstalledBundleNames check failed for {game.GameIdentity}/{bundleName}: {e.Message}");
                }
            }
            return result;
        }

        /// <summary>
        /// 判断积木包 <paramref name="bundleName"/> 在剔除自身后，是否为该游戏
        /// 真正已安装积木包集合中的最后一份.
        /// </summary>
        /// <param name="game">游戏配置对象.</param>
        /// <param name="bundleName">待切走的积木包名.</param>
        /// <returns>剔除该包后已确认真正安装的积木包集合为空时返回 true.</returns>
        public static bool IsLastInstalledBundle(KRGameConfig? game, string bundleName) {
            // Example: installed {default, mieliao}; removing mieliao leaves {default}, so false.
            // A name not in the set changes nothing. Errors in the lookup are swallowed, so an
            // unreadable bundle counts as not installed.
            var remaining = GetInstalledBundleNames(game);
            remaining.Remove(bundleName);
            return remaining.Count == 0;
        }

        /// <summary>
        /// 获取目标 bundle 的安装目录：优先读偏好记录的安装路径，否则为默认位置.
        /// </summary>
        public static string GetBundleInstallDir(KRGameConfig game, string bundleName = DEFAULT_BUNDLE_NAME) {
            try {
                // If reading the preference throws, this goes straight to the default location
                // without running the parsing overload.
                var resourcesContent = KRUserPreference.Instance.ReadUserPreference(PREF_KEY_RESOURCES);
                return GetBundleInstallDir(game, bundleName, resourcesContent);
            } catch (Exception e) {
                s_logger.LogWarning($"GetBundleInstallDir read pref failed for {game.GameIdentity}/{bundleName}: {e.Message}");
                return GetDefaultInstallDir(game, bundleName);
            }
        }

        /// <summary>
        /// 指定偏好内容参与判定的重载：优先读偏好记录的实际安装路径，缺失或异常时 fallback 到默认路径.
        /// </summary>
        internal static string GetBundleInstallDir(KRGameConfig game, string bundleName, string? resourcesContent) {
            try {
                if (!string.IsNullOrEmpty(resourcesContent)) {
                    // The as cast turns any result that is not a list into null, which falls
                    // through to the default path.
                    var list = JsonUtils.SafeDeserialize<List<KRResUserCache>>(resourcesContent!) as List<KRResUserCache>;
                    if (list != null) {
                        foreach (var item in list) {
                            // Entries match on ResId, not GameId; the first matching entry with a
                            // non-empty path wins.
                            if (item == null || item.ResId != game.ResId) {
                                continue;
                            }
                            // An entry with no bundle name counts as the default bundle; names
                            // compare case-sensitively here.
                            var candidateName = string.IsNullOrEmpty(item.BundleName) ? DEFAULT_BUNDLE_NAME : item.BundleName;
                            if (candidateName == bundleName && !string.IsNullOrEmpty(item.InstallDirPath)) {
                                return PathUtils.Normalize(item.InstallDirPath);
                            }
                        }
                    }
                }
            } catch (Exception e) {
                s_logger.LogWarning($"GetBundleInstallDir read pref failed for {game.GameIdentity}/{bundleName}: {e.Message}");
            }

            // Reached when the preference is empty or malformed, has no match, or the match has an
            // empty path.
            return GetDefaultInstallDir(game, bundleName);
        }
    }
}
