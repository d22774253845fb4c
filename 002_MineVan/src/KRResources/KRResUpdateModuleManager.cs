/*
 * Keeps a locked map of update modules keyed by game id and bundle name, builds new modules from
 * app and game configuration, and records the highest pack versions seen in check-update results
 * for each game. There are two registries, one for the current update and one for predownload,
 * plus the last predownload flag. Modules built here feed their results back into
 * PublishCheckUpdateResult, and the two Needs...Recheck methods compare a module's pack versions
 * with those registries. The module map and the version registries use separate locks.
 */
using KRLogModule;
using MineVan.KRConfig;
using KRSharedUtils;
using System;
using System.Collections.Generic;

namespace KRResources
{
    /// <summary>
    /// 资源更新模块管理器
    /// 管理核心更新模块的实例
    /// 线程安全：所有公共方法使用锁保护共享状态
    /// </summary>
    public class KRResUpdateModuleManager
    {
        /// <summary>
        /// 资源更新模块字典，key为"{gameId}_{bundleName}"，value为核心模块实例
        /// </summary>
        private readonly Dictionary<string, KRResUpdateModule> _innerResUpdateModuleMap;

        /// <summary>
        /// 锁对象，保护共享资源访问
        /// </summary>
        private readonly object _moduleMapLock = new object();

        /// <summary>
        /// Maps game id to a table of pack name and highest version string; both levels ignore
        /// case.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _gameMaxPackVersions;
        private readonly Dictionary<string, Dictionary<string, string>> _gameMaxPredownloadPackVersions;
        /// <summary>
        /// The predownload flag from the last result that carried one; a change in it resets the
        /// predownload registry.
        /// </summary>
        private readonly Dictionary<string, bool> _gamePredownloadEnabled;
        private readonly object _packVersionLock = new object();

        public KRResUpdateModuleManager()
        {
            // Unlike the registries, module keys are matched with case.
            _innerResUpdateModuleMap = new Dictionary<string, KRResUpdateModule>();
            _gameMaxPackVersions = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            _gameMaxPredownloadPackVersions = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            _gamePredownloadEnabled = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 将 gameId 与 bundleName 拼成内部存储 key。
        /// 本类内所有涉及 key 的读写都必须通过此方法，避免手拼字符串导致 key 不一致。
        /// </summary>
        public static string BuildModuleKey(string gameId, string bundleName = "default")
        {
            // For example, game g1 with the default bundle gives "g1_default".
            return gameId + "_" + bundleName;
        }

        /// <summary>
        /// 获取资源更新模块
        /// </summary>
        /// <param name="gameId">游戏ID</param>
        /// <param name="bundleName">BundleName</param>
        /// <returns>资源更新模块实例，如果不存在则返回null</returns>
        public KRResUpdateModule GetResUpdateModule(string gameId, string bundleName = "default")
        {
            string key = BuildModuleKey(gameId, bundleName);
            lock (_moduleMapLock)
            {
                return _innerResUpdateModuleMap.TryGetValue(key, out KRResUpdateModule module) ? module : null;
            }
        }

        /// <summary>
        /// 设置资源更新模块（用于测试或预先设置）
        /// </summary>
        /// <param name="gameId">游戏ID</param>
        /// <param name="bundleName">BundleName</param>
        /// <param name="resUpdateModule">资源更新模块实例</param>
        public void SetResUpdateModule(string gameId, string bundleName, KRResUpdateModule resUpdateModule)
        {
            string key = BuildModuleKey(gameId, bundleName);
            lock (_moduleMapLock)
            {
                // Replaces any module already stored under the same key.
                _innerResUpdateModuleMap[key] = resUpdateModule;
            }
        }

        /// <summary>
        /// 移除资源更新模块（用于测试清理）
        /// </summary>
        /// <param name="gameId">游戏ID</param>
        /// <param name="bundleName">BundleName</param>
        /// <returns>是否成功移除</returns>
        public bool RemoveResUpdateModule(string gameId, string bundleName)
        {
            string key = BuildModuleKey(gameId, bundleName);
            lock (_moduleMapLock)
            {
                return _innerResUpdateModuleMap.Remove(key);
            }
        }

        /// <summary>
        /// 创建资源更新模块
        /// </summary>
        /// <param name="gameId">游戏ID</param>
        /// <param name="bundleName">BundleName</param>
        /// <returns>资源更新模块实例</returns>
        public KRResUpdateModule CreateResUpdateModule(string gameId, string bundleName = "default")
        {
            // 获取配置信息
            var launcherAppInfo = MineVanAppInfo.Get();
            // With no game config, every game-specific setting falls back to an empty string and a
            // module is still built.
            var gameConfig = MineVanConfig.Get().GetGameConfig(gameId);

            // 构建资源配置
            string launcherRootDirPath = launcherAppInfo.LauncherRootDirPath;
            string gameDirectory = gameConfig != null ? KRGameInstallLocator.ResolveResDirName(gameConfig, bundleName) : "";
            string configUrl = gameConfig?.ConfigUrl ?? "";
            string backUpConfigUrl = gameConfig?.BackUpConfigUrl ?? "";
            string envConfigUrl = Environment.GetEnvironmentVariable("KR_CONFIG_URL");
            // The KR_CONFIG_URL environment variable, when set, replaces both the primary and the
            // backup config URL.
            if (!string.IsNullOrEmpty(envConfigUrl))
            {
                configUrl = envConfigUrl;
                backUpConfigUrl = envConfigUrl;
            }
            string resId = gameConfig?.ResId ?? "";
            string appKey = gameConfig?.AppKey ?? "";
            string launcherCachePath = launcherAppInfo.GetGameCacheDirPath(gameId);
            string bundleId = gameId;
            string serverCode = gameConfig?.ServerCode ?? "";
            string gameExeName = gameConfig?.GameExeName ?? "";

            // 创建资源配置
            KRResUpdateModule resUpdateModule = new KRResUpdateModule(
                new KRResourceConfig(
                    launcherRootDirPath, gameDirectory, configUrl, backUpConfigUrl,
                    resId, appKey, launcherCachePath, bundleId, gameExeName,
                    bundleName, serverCode
                ),
                (updateInfo, predownloadUpdateInfo, predownloadEnabled) => PublishCheckUpdateResult(gameId, updateInfo, predownloadUpdateInfo, predownloadEnabled)
            );

            // The module isn't added to the map; callers store it with SetResUpdateModule. Its
            // result callback captures gameId, so every bundle of a game feeds the same
            // registries.
            return resUpdateModule;
        }


        /// <summary>
        /// 发布检查更新结果（分包版本号登记表维护）
        ///
        /// 维护两份独立的全局分包版本号登记表：
        ///   _gameMaxPackVersions         — 当前下载器更新的分包版本号
        ///   _gameMaxPredownloadPackVersions — 预下载阶段的分包版本号（受配置开关控制是否生效）
        ///
        /// 线程安全：使用 _packVersionLock 保护共享状态
        /// </summary>
        public void PublishCheckUpdateResult(string gameId, KRUpdateInfo updateInfo, KRUpdateInfo predownloadUpdateInfo,
            bool? predownloadEnabled = null)
        {
            // An empty game id is ignored and no registry is touched.
            if (string.IsNullOrEmpty(gameId)) return;

            lock (_packVersionLock)
            {
                // Current versions are always merged, and a version is only ever raised, never
                // lowered.
                PublishMaxVersions(_gameMaxPackVersions, gameId, updateInfo?.PackUpdateInfos);
                if (predownloadEnabled != null)
                {
                    // On the first flag for a game, or a change in the flag, the predownload
                    // registry is dropped; turning predownload off therefore clears it, and
                    // nothing is published while the flag is false.
                    if (!_gamePredownloadEnabled.TryGetValue(gameId, out bool prev) || prev != predownloadEnabled.Value)
                    {
                        _gameMaxPredownloadPackVersions.Remove(gameId);
                    }
                    _gamePredownloadEnabled[gameId] = predownloadEnabled.Value;
                    if (predownloadEnabled.Value)
                    {
                        PublishMaxVersions(_gameMaxPredownloadPackVersions, gameId, predownloadUpdateInfo?.PackUpdateInfos);
                    }
                }
                else
                {
                    // Without a flag, predownload versions merge as usual and the stored flag is
                    // left alone.
                    PublishMaxVersions(_gameMaxPredownloadPackVersions, gameId,
                        predownloadUpdateInfo?.PackUpdateInfos);
                }
            }
        }

        /// <summary>
        /// 获取预下载功能是否启用。
        /// 返回 null 表示从未执行过检查更新。
        /// </summary>
        public bool? GetPredownloadEnabled(string gameId)
        {
            lock (_packVersionLock)
            {
                return _gamePredownloadEnabled.TryGetValue(gameId, out var val) ? (bool?)val : null;
            }
        }

        public bool NeedsCurrentPackRecheck(string gameId, IReadOnlyDictionary<string, string> modulePackVersions)
        {
            lock (_packVersionLock)
            {
                return NeedsPackRecheck(_gameMaxPackVersions, gameId, modulePackVersions);
            }
        }

        public bool NeedsPredownloadPackRecheck(string gameId, IReadOnlyDictionary<string, string> modulePackVersions)
        {
            lock (_packVersionLock)
            {
                return NeedsPackRecheck(_gameMaxPredownloadPackVersions, gameId, modulePackVersions);
            }
        }

        public void ClearGamePackVersions(string gameId)
        {
            if (string.IsNullOrEmpty(gameId)) return;
            lock (_packVersionLock)
            {
                _gameMaxPackVersions.Remove(gameId);
                _gameMaxPredownloadPackVersions.Remove(gameId);
                _gamePredownloadEnabled.Remove(gameId);
            }
        }

        private static void PublishMaxVersions(Dictionary<string, Dictionary<string, string>> registry, string gameId,
            IEnumerable<KRPackUpdateInfo> packInfos)
        {
            // Null pack info leaves the registry unchanged, without even creating the game entry.
            // Packs with no name or no version are skipped.
            if (packInfos == null) return;
            if (!registry.TryGetValue(gameId, out var map))
            {
                map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                registry[gameId] = map;
            }
            foreach (var packInfo in packInfos)
            {
                if (string.IsNullOrEmpty(packInfo.PackName) || string.IsNullOrEmpty(packInfo.Version)) continue;
                // For example, if 1.2 is stored and 1.3 arrives, 1.3 replaces it only when
                // VersionUtils.Compare ranks it higher.
                if (!map.TryGetValue(packInfo.PackName, out var existing) ||
                    KRSharedUtils.VersionUtils.Compare(packInfo.Version, existing) > 0)
                {
                    map[packInfo.PackName] = packInfo.Version;
                }
            }
        }

        private static bool NeedsPackRecheck(Dictionary<string, Dictionary<string, string>> registry, string gameId,
            IReadOnlyDictionary<string, string> modulePackVersions)
        {
            // A module with no pack versions always needs a recheck; an empty game id or a game
            // without a registry never does.
            if (modulePackVersions == null || modulePackVersions.Count == 0) return true;
            if (string.IsNullOrEmpty(gameId)) return false;

            if (!registry.TryGetValue(gameId, out var maxMap)) return false;

            foreach (var kvp in modulePackVersions)
            {
                // Packs missing from the registry are ignored. For example, with registry {A:
                // 2.0}, module versions {A: 1.5, B: 9} return true because of A, while {A: 2.0}
                // returns false.
                if (maxMap.TryGetValue(kvp.Key, out var maxVer))
                {
                    if (string.IsNullOrEmpty(kvp.Value) || KRSharedUtils.VersionUtils.Compare(kvp.Value, maxVer) < 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 获取所有更新模块（用于查询游戏是否已初始化）
        /// 返回副本以确保线程安全
        /// </summary>
        /// <returns>所有资源更新模块的副本</returns>
        public Dictionary<string, KRResUpdateModule> GetAllResUpdateModule()
        {
            lock (_moduleMapLock)
            {
                // Only the map is copied; the module instances are shared with the live map.
                return new Dictionary<string, KRResUpdateModule>(_innerResUpdateModuleMap);
            }
        }
    }
}
