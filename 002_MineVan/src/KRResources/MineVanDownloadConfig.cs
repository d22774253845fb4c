/*
 * Keeps the launcher's download progress as JSON. The top-level fields mirror one bundle plus the
 * "default" pack, while per-bundle and per-pack states live in two dictionaries keyed
 * case-insensitively. Get loads the file and makes sure both dictionaries use a case-insensitive
 * comparer. Save and RemoveBundleAndPacksFromFile write under a lock chosen per path from a static
 * dictionary, so writes to one file within this process run one at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Serialization;
using KRSharedUtils;
using KRLogModule;

namespace KRResources;

    /// <summary>
    /// 启动器下载状态配置
    /// 顶层字段视为 default bundle 的外观;bundle/pack 各自的状态存于 bundleStates/packStates
    /// </summary>
    public class MineVanDownloadConfig
    {

        // 移动中
        public static readonly string STATE_MOVING = "moving";
    
        // 下载完成
        public static readonly string STATE_DOWNLOAD_COMPLETE = "download_completed";
    
        // 修复中
        public static readonly string STATE_REPAIRING = "repairing";

        /// <summary>
        /// Only AppId is set; every other field keeps its default.
        /// </summary>
        public MineVanDownloadConfig(string resId)
        {
            AppId = resId;
        }

        public MineVanDownloadConfig()
        {
        }
    
        // AppID
        [JsonPropertyName("appId")]
        public string AppId { get; set; } = "";
        // 版本号
        [JsonPropertyName("version")]
        public string Version { get; set; } = "";
        // 可复用版本号
        [JsonPropertyName("reUseVersion")]
        public string ReUseVersion { get; set; } = "";
        // 下载状态
        [JsonPropertyName("state")]
        public string State { get; set; } = "";
        // 是否为预下载
        [JsonPropertyName("isPreDownload")]
        public bool IsPreDownload { get; set; } = false;
        // 缓存目录名
        [JsonPropertyName("cacheDirName")]
        public string? CacheDirName { get; set; }
        // 可复用缓存目录名
        [JsonPropertyName("reUseCacheDirName")]
        public string? ReUseCacheDirName { get; set; }
        // 下载状态集合
        [JsonPropertyName("packStates")]
        public Dictionary<string, PackDownloadState>? PackStates { get; set; }
        // bundle 下载状态集合
        [JsonPropertyName("bundleStates")]
        public Dictionary<string, BundleDownloadState>? BundleStates { get; set; }

        /// <summary>
        /// 获取或创建 bundle 下载状态
        /// bundle-first 下载状态读取入口
        /// </summary>
        public BundleDownloadState GetOrCreateBundleState(string bundleName)
        {
            // Created lazily with a case-insensitive comparer, so "Main" and "main" reach the same
            // state.
            BundleStates ??= new Dictionary<string, BundleDownloadState>(StringComparer.OrdinalIgnoreCase);
            if (!BundleStates.TryGetValue(bundleName, out var bundleState))
            {
                bundleState = new BundleDownloadState();
                BundleStates[bundleName] = bundleState;
            }

            return bundleState;
        }

        /// <summary>
        /// 获取或创建 pack 下载状态
        /// </summary>
        public PackDownloadState GetOrCreatePackState(string packName)
        {
            // Same lazy, case-insensitive creation as for bundle states.
            PackStates ??= new Dictionary<string, PackDownloadState>(StringComparer.OrdinalIgnoreCase);
            if (!PackStates.TryGetValue(packName, out var packState))
            {
                packState = new PackDownloadState();
                PackStates[packName] = packState;
            }

            return packState;
        }

        // 移除 bundle 及其 pack 的下载状态,返回剩余 bundle 数
        public int RemoveBundleAndPacks(string bundleName, IEnumerable<string> packNames)
        {
            // Only the listed pack names are removed; a null list removes no packs.
            BundleStates?.Remove(bundleName);
            if (packNames != null && PackStates != null)
            {
                foreach (var packName in packNames)
                {
                    PackStates.Remove(packName);
                }
            }

            // The count drives RemoveBundleAndPacksFromFile: 0, including when BundleStates is
            // null, means no bundle remains.
            return BundleStates?.Count ?? 0;
        }

        // 从配置文件中移除 bundle 及其 pack 的下载状态,无剩余 bundle 时删除文件
        internal static void RemoveBundleAndPacksFromFile(string configPath, string bundleName, IEnumerable<string> packNames)
        {
            // This early exit is taken without locking; the existence check is repeated inside the
            // lock because another caller may delete the file in between.
            if (string.IsNullOrEmpty(configPath) || !File.Exists(configPath)) return;

            // The lock key is the full path compared case-insensitively, so different spellings of
            // the same path share one lock.
            lock (_saveLocks.GetOrAdd(NormalizePathForLock(configPath), _ => new object()))
            {
                if (!File.Exists(configPath)) return;

                // Read and parse exceptions are not caught here and reach the caller; a null
                // result is turned into InvalidDataException.
                var config = JsonUtils.Deserialize<MineVanDownloadConfig>(File.ReadAllText(configPath));
                if (config == null)
                {
                    throw new InvalidDataException($"Invalid launcher download config: {configPath}");
                }

                // Rebuilding the dictionaries first makes the removals case-insensitive even if
                // deserialization produced another comparer.
                config.NormalizeDictionaries();
                var remainingBundles = config.RemoveBundleAndPacks(bundleName, packNames);
                // The file is deleted rather than rewritten when no bundle remains, including a
                // file that had no bundleStates at all.
                if (remainingBundles <= 0)
                {
                    File.Delete(configPath);
                }
                else
                {
                    FileUtils.WriteAtomic(JsonUtils.Serialize(config), configPath);
                }
            }
        }

        // 将指定 bundle 的状态与 default pack 的版本信息同步到顶层字段
        public void SyncBundleToTopLevel(string bundleName)
        {
            // A missing dictionary or bundle leaves all top-level fields unchanged.
            if (BundleStates == null) return;
            if (!BundleStates.TryGetValue(bundleName, out var bs)) return;

            State = bs.State;
            IsPreDownload = bs.IsPreDownload;

            // Version and cache directory fields always come from the "default" pack, whatever
            // bundle name is passed; if that pack is absent they keep their previous values.
            if (PackStates != null && PackStates.TryGetValue("default", out var ps))
            {
                Version = ps.Version;
                CacheDirName = ps.CacheDirName;
                ReUseVersion = ps.ReUseVersion;
                ReUseCacheDirName = ps.ReUseCacheDirName;
            }
        }

        /// <summary>
        /// 有效版本目录(优先独立版本目录,旧配置缺失时回退 Version)
        /// </summary>
        [JsonIgnore]
        public string? EffectiveCacheDirName => string.IsNullOrEmpty(CacheDirName) ? Version : CacheDirName;

        /// <summary>
        /// 有效复用版本目录(优先独立版本目录,旧配置缺失时回退 ReUseVersion)
        /// </summary>
        [JsonIgnore]
        public string? EffectiveReUseCacheDirName => string.IsNullOrEmpty(ReUseCacheDirName) ? ReUseVersion : ReUseCacheDirName;

        /// <summary>
        /// 规范化配置路径,作为文件锁的键
        /// </summary>
        private static string NormalizePathForLock(string configPath)
        {
            try
            {
                // GetFullPath resolves relative paths against the current directory, so "cfg.json"
                // and its absolute form map to the same lock.
                return Path.GetFullPath(configPath);
            }
            catch
            {
                // If the path cannot be resolved, the raw string is used as the key.
                return configPath;
            }
        }

        // 保存配置(按路径加锁)
        public static void Save(MineVanDownloadConfig downloadConfig, string configPath)
        {
            // Serialization happens outside the lock, so only the file write is serialized per
            // path, and only within this process.
            var json = JsonUtils.Serialize(downloadConfig);
            lock (_saveLocks.GetOrAdd(NormalizePathForLock(configPath), _ => new object()))
            {
                FileUtils.WriteAtomic(json, configPath);
            }
        }
        // 按配置路径区分的文件锁
        private static readonly ConcurrentDictionary<string, object> _saveLocks =
            new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);



        // 读取配置,失败时返回 null
        public static MineVanDownloadConfig? Get(string configPath)
        {
            try
            {
                if (string.IsNullOrEmpty(configPath)) return null;
                if (!File.Exists(configPath)) return null;
                var config = JsonUtils.Deserialize<MineVanDownloadConfig>(File.ReadAllText(configPath));
                // Applied on load so that lookups by bundle or pack name ignore case.
                config?.NormalizeDictionaries();
                return config;
            }
            catch
            {
                // Every failure, including a parse error, gives null without logging, so a missing
                // file and a broken one look the same to callers.
                return null;
            }
        }

        private void NormalizeDictionaries()
        {
            // The check compares the comparer instance; any other comparer causes a copy into a
            // new case-insensitive dictionary. Keys that collide when case is ignored make that
            // copy throw, which Get turns into null.
            if (BundleStates != null && !ReferenceEquals(BundleStates.Comparer, StringComparer.OrdinalIgnoreCase))
            {
                BundleStates = new Dictionary<string, BundleDownloadState>(BundleStates, StringComparer.OrdinalIgnoreCase);
            }

            if (PackStates != null && !ReferenceEquals(PackStates.Comparer, StringComparer.OrdinalIgnoreCase))
            {
                PackStates = new Dictionary<string, PackDownloadState>(PackStates, StringComparer.OrdinalIgnoreCase);
            }
        }
    
    }



    #region 下载状态

    /// <summary>
    /// 包下载状态
    /// </summary>
    public class PackDownloadState
    {
        /// <summary>
        /// 版本号
        /// </summary>
        [JsonPropertyName("version")]
        public string Version { get; set; } = "";

        /// <summary>
        /// 缓存目录名(优先使用此字段定位版本目录,缺失时回退 version)
        /// </summary>
        [JsonPropertyName("cacheDirName")]
        public string CacheDirName { get; set; } = "";

        /// <summary>
        /// 是否处于移动状态
        /// </summary>
        [JsonPropertyName("isMoving")]
        public bool IsMoving { get; set; } = false;
        /// <summary>
        /// 可重用版本号(用于 diff 上一版本)
        /// </summary>
        [JsonPropertyName("reUseVersion")]
        public string ReUseVersion { get; set; } = "";

        /// <summary>
        /// 可重用缓存目录名
        /// </summary>
        [JsonPropertyName("reUseCacheDirName")]
        public string ReUseCacheDirName { get; set; } = "";

        /// <summary>
        /// 移动状态时的目标目录名
        /// </summary>
        [JsonPropertyName("movingCacheDirName")]
        public string MovingCacheDirName { get; set; } = "";

        /// <summary>
        /// 有效缓存目录名(优先 cacheDirName,缺失时回退 version)
        /// </summary>
        [JsonIgnore]
        public string EffectiveCacheDirName => string.IsNullOrEmpty(CacheDirName) ? Version : CacheDirName;

        /// <summary>
        /// 有效复用缓存目录名(优先 reUseCacheDirName,缺失时回退 reUseVersion)
        /// </summary>
        [JsonIgnore]
        public string EffectiveReUseCacheDirName => string.IsNullOrEmpty(ReUseCacheDirName) ? ReUseVersion : ReUseCacheDirName;
    }

    #endregion
