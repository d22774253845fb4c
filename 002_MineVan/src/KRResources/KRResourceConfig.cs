/*
 * Derives every on-disk path the resource flow uses from one game directory, and stores that
 * directory per resource ID and bundle in the user preference store. The constructor takes the
 * stored install path for the matching ResId and bundle when one exists, and otherwise uses
 * resRootPath combined with resDirName; both routes go through SetGameDir. SetGameDir recomputes
 * the cache and config paths, rebuilds GameExtInfo, writes the choice back to preferences,
 * migrates an old version record into the local index, and requests disk info to set DiskType. The
 * package-type methods look up the game profile's package state path by GameId and fall back to
 * "max", null or false when it is absent or a call throws.
 */
using MineVan.KRUserPreferenceSettings;
using KRLogModule;
using KRSharedUtils;

namespace KRResources;

public class KRResourceConfig
{
    private readonly string GAME_INSTALL_PATH_KEY = "installDirPath";
    /// <summary>
    /// Preference key holding the JSON list of KRResUserCache entries; ReadResUserCache reads it
    /// and UpdateResUserCache rewrites the whole list.
    /// </summary>
    private readonly string RESOURCES = "resources";

    readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRResourceConfig>();

    /// <summary>
    /// Both ResConfigFilePath and InstalledConfigFilePath name this file directly in ResDirPath,
    /// and ResDownloadingConfigFilePath names it under the launcherDownload cache folder.
    /// </summary>
    public static readonly string LAUNCHER_DOWNLOAD_CONFIG = "launcherDownloadConfig.json";
    public static readonly string LAUNCHER_APPLY_CONFIG = "launcherGroupApplyConfig.json";
    /// <summary>
    /// Subfolder of ResDirPath that becomes ResCacheDirPath; GetPackCacheDirPath puts per-pack
    /// folders under it.
    /// </summary>
    public static readonly string LAUNCHER_DOWNLOAD = "launcherDownload";
    /// <summary>Per-pack version config dir under ResDirPath (e.g. ResDirPath\launcherDownloadConfig\&lt;pack&gt;.json)</summary>
    public static readonly string PACK_VERSION_DIR = "launcherDownloadConfig";
    public static readonly string INDEX_FILE_CACHE = "indexFileCache";
    public static readonly string INDEX_FILE_NAME = "gameResources.json";
    public static readonly string ORIGIN_INDEX_FILE_NAME = "OriginResource.json";
    /// <summary>
    /// Migrate only runs when this file is missing from ResDirPath, so its presence marks the
    /// directory as already migrated.
    /// </summary>
    public static readonly string LOCAL_INDEX_FILE_NAME = "LocalGameResources.json";
    public static readonly string MODIFY_TIME_CACHE_FILE_NAME = "modifyTimeCache.json";

    public KRGameServerConfig? KRGameServerConfig { get; set; }

    /// <summary>
    /// 缓存目录
    /// </summary>
    public string ResCacheDirPath { get; private set; } = "";

    /// <summary>
    /// 本地缓存的游戏配置文件
    /// </summary>
    public string ResConfigFilePath { get; private set; } = "";

    /// <summary>
    /// 安装路径下的游戏配置文件，该文件用于描述该游戏版本
    /// </summary>
    public string InstalledConfigFilePath { get; private set; } = "";

    /// <summary>
    /// 管控下载过程中Launcher下载的游戏配置文件，下载完成后，会将其迁移到游戏安装路径
    /// </summary>
    public string ResDownloadingConfigFilePath { get; private set; } = "";

    /// <summary>
    /// 游戏资源目录
    /// </summary>
    public string ResDirPath { get; private set; } = "";

    /// <summary>
    /// 游戏所在磁盘类型
    /// </summary>
    public string DiskType { get; set; } = "fail";

    /// <summary>
    /// 启动器游戏默认安装路径
    /// </summary>
    public string DefaultResDirPath { get; private set; }
    
    /// <summary>
    /// 启动器缓存路径
    /// </summary>
    public string KrGameCacheDirPath { get; set; }
    
    /// <summary>
    /// 游戏配置 URL
    /// </summary>
    public string ConfigUrl { get; private set; }
    
    /// <summary>
    /// 备份配置 URL
    /// </summary>
    public string BackUpConfigUrl { get; private set; }
    
    /// <summary>
    /// 资源 ID
    /// </summary>
    public string ResId { get; private set; }
    
    /// <summary>
    /// 资源密钥
    /// </summary>
    public string ResSecret { get; private set; }

    /// <summary>
    /// bundle name for multi-package titles (default = first bundle).
    /// </summary>
    public string BundleName { get; private set; } = "default";

    /// <summary>
    /// Null unless the constructor got a non-empty gameId; the package-type lookups then query the
    /// game config with an empty GameId.
    /// </summary>
    public KRGameExtInfo? GameExtInfo { get; private set; }

    public KRResourceConfig(string resRootPath, string resDirName, string configUrl, string backUpConfigUrl,
        string resId, string resSecret, string resConfigCacheDirPath, string? gameId, string? gameExeName,
        string bundleName = "default", string serverCode = "")
    {
        // These must be set before SetGameDir runs, because SetGameDir saves ResId and BundleName
        // to preferences and Migrate reads KrGameCacheDirPath.
        KrGameCacheDirPath = resConfigCacheDirPath;
        ConfigUrl = configUrl;
        BackUpConfigUrl = backUpConfigUrl;
        ResId = resId;
        ResSecret = resSecret;
        BundleName = bundleName;

        // For example, resRootPath "D:\Games" and resDirName "Title" give "D:\Games\Title".
        DefaultResDirPath = Path.Combine(resRootPath, resDirName);

        KRResUserCache? resUserCache = ReadResUserCache(resId, bundleName);
        var userPreferenceInstallPath = resUserCache?.InstallDirPath;
        // An empty stored path counts as missing; either way SetGameDir saves the chosen path, so
        // on first run the default becomes the stored preference.
        if (!string.IsNullOrEmpty(userPreferenceInstallPath))
        {
            SetGameDir(userPreferenceInstallPath);
        }
        else
        {
            SetGameDir(DefaultResDirPath);
        }

        // GameExtInfo is built only after SetGameDir has set ResDirPath, so SetGameDir's rebuild
        // step is skipped during construction.
        if (!string.IsNullOrEmpty(gameId))
        {
            this.GameExtInfo = new KRGameExtInfo(KrGameCacheDirPath, this.ResDirPath ?? "", gameExeName ?? "", gameId, serverCode);
        }
    }

    /// <summary>
    /// Returns the first entry whose ResId and bundle match, treating a stored empty bundle as
    /// "default"; returns null when the preference is empty, deserializes to null, or has no match.
    /// </summary>
    private KRResUserCache? ReadResUserCache(string resId, string bundleName)
    {
        var resUserCacheStr = KRUserPreference.Instance.ReadUserPreference(RESOURCES);
        if (!string.IsNullOrEmpty(resUserCacheStr))
        {
            var resUserCacheList = JsonUtils.SafeDeserialize<List<KRResUserCache>>(resUserCacheStr);
            if (resUserCacheList != null)
            {
                for (var i = 0; i < resUserCacheList.Count; i++)
                {
                    var resUserCache = resUserCacheList[i];
                    var rcBundle = string.IsNullOrEmpty(resUserCache.BundleName) ? "default" : resUserCache.BundleName;

                    if (resUserCache.ResId == resId && rcBundle == bundleName)
                    {
                        return resUserCache;
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Read-modify-write of the whole list: every matching entry gets the new path, and the entry
    /// is appended only when none matched. If the stored value is empty or deserializes to null,
    /// the saved list holds just this entry.
    /// </summary>
    private void UpdateResUserCache(KRResUserCache resUserCache)
    {
        var resUserCacheStr = KRUserPreference.Instance.ReadUserPreference(RESOURCES);

        var resId = resUserCache.ResId;
       
        List<KRResUserCache>? resUserCacheList = null;
        var isExist = false;
        if (!string.IsNullOrEmpty(resUserCacheStr))
        {
            resUserCacheList = JsonUtils.SafeDeserialize<List<KRResUserCache>>(resUserCacheStr);
            if (resUserCacheList != null)
            {
                for (var i = 0; i < resUserCacheList.Count; i++)
                {
                    var resUserCacheTemp = resUserCacheList[i];
                    var rcBundle = string.IsNullOrEmpty(resUserCacheTemp.BundleName) ? "default" : resUserCacheTemp.BundleName;

                    // Only the stored bundle is normalized to "default"; the incoming BundleName
                    // is compared as given.
                    if (resUserCacheTemp.ResId == resId && rcBundle == resUserCache.BundleName)
                    {
                        isExist = true;
                        resUserCacheTemp.InstallDirPath = resUserCache.InstallDirPath;
                        resUserCacheTemp.BundleName = resUserCache.BundleName;
                    }
                }
            }
        }

        if (!isExist)
        {
            resUserCacheList ??= new List<KRResUserCache>();
            resUserCacheList.Add(resUserCache);
        }

        KRUserPreference.Instance.UpdateUserPreference(RESOURCES, JsonUtils.SafeSerialize(resUserCacheList));
    }

    public void SetGameDir(string gameDir)
    {
        ResDirPath = gameDir;

        // For example, ResDirPath "D:\G" gives ResCacheDirPath "D:\G\launcherDownload" and
        // ResDownloadingConfigFilePath "D:\G\launcherDownload\launcherDownloadConfig.json".
        ResCacheDirPath = Path.Combine(ResDirPath, LAUNCHER_DOWNLOAD);
        ResConfigFilePath = Path.Combine(ResDirPath, LAUNCHER_DOWNLOAD_CONFIG);
        InstalledConfigFilePath = Path.Combine(ResDirPath, LAUNCHER_DOWNLOAD_CONFIG);
        ResDownloadingConfigFilePath = Path.Combine(ResCacheDirPath, LAUNCHER_DOWNLOAD_CONFIG);

        // Rebuilt so the extension info points at the new directory, keeping the previous exe
        // name, game ID and server code.
        if (this.GameExtInfo != null)
        {
            this.GameExtInfo = new KRGameExtInfo(KrGameCacheDirPath, ResDirPath, this.GameExtInfo.GameExeName, this.GameExtInfo.GameId, this.GameExtInfo.ServerCode);
        }

        UpdateResUserCache(new KRResUserCache(ResId, ResDirPath, BundleName));

        // Runs after the paths are set because it reads ResDirPath for the local index location.
        Migrate();
        try
        {
            // DiskType keeps its previous value ("fail" at first) unless the callback receives a
            // non-null IsSSD; the catch covers exceptions thrown by this call itself.
            KRUtils.KRDiskUtils.GetPathDiskInfoAsync(gameDir, (diskInfo) =>
            {
                if (diskInfo.IsSSD != null)
                {
                    DiskType = (bool)diskInfo.IsSSD ? "ssd" : "hdd";
                }
                else
                {
                    _logger.LogError("DiskInfo Get Fail");
                }
            });
        }
        catch (Exception e)
        {
            _logger.LogError($"Get DirPath Disk Info Fail, ErrorCode: {e.HResult}, ErrorMessage: {e.Message}");
        }
    }

    /// <summary>
    /// Per-pack download cache directory: ResCacheDirPath\{resourcePackName}.
    /// When resourcePackName is empty returns ResCacheDirPath directly (fallback).
    /// </summary>
    public string GetPackCacheDirPath(string resourcePackName)
    {
        // An empty name yields the shared cache folder, so all unnamed packs share one directory.
        if (string.IsNullOrEmpty(resourcePackName))
        {
            _logger.LogWarning(
                "GetPackCacheDirPath called with empty resourcePackName, falling back to ResCacheDirPath. This may indicate a missing SourcePackName upstream.");
            return ResCacheDirPath;
        }
        return Path.Combine(ResCacheDirPath, resourcePackName);
    }

    /// <summary>
    /// Per-pack version config file path: ResDirPath\launcherDownloadConfig\{packName}.json
    /// </summary>
    public string GetPackVersionConfigPath(string packName)
    {
        // For example, packName "base" gives ResDirPath\launcherDownloadConfig\base.json; packName
        // is not checked.
        return Path.Combine(ResDirPath, PACK_VERSION_DIR, packName + ".json");
    }

    /// <summary>
    /// True when the game profile has a usable <c>package_state_path</c>.
    /// </summary>
    public bool IsPackageTypeAware()
    {
        try
        {
            // True only when a config exists for the GameId and its PackageStatePath is non-empty;
            // any exception yields false.
            return !string.IsNullOrEmpty(
                MineVan.KRConfig.MineVanConfig.Get().GetGameConfig(GameExtInfo?.GameId ?? "")?.PackageStatePath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"IsPackageTypeAware fail, ErrorCode={ex.HResult}, ErrorMessage={ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Reads the launcher preference when package-type-aware.
    /// Returns "max" when nothing can be resolved.
    /// </summary>
    public string ReadPackageType()
    {
        bool isAware;
        try
        {
            isAware = IsPackageTypeAware();
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"ReadPackageType: IsPackageTypeAware fail, ErrorCode={ex.HResult}, ErrorMessage={ex.Message}, default max");
            return "max";
        }

        // The preference is consulted only for package-type-aware profiles; otherwise the result
        // is "max" regardless of what is stored.
        if (!isAware) return "max";

        try
        {
            var pref = KRPackageTypePreference.Read(ResId, BundleName);
            if (pref != null && !string.IsNullOrEmpty(pref.PackageType))
            {
                // Whitespace is trimmed, so a stored " X " returns "X"; an empty or missing
                // preference returns "max".
                return pref.PackageType.Trim();
            }
            return "max";
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"ReadPackageType: read launcher preference fail (package-type-aware), ErrorCode={ex.HResult}, ErrorMessage={ex.Message}, default max");
            return "max";
        }
    }

    /// <summary>
    /// Package type argument for the game command line; null when the profile has no package state path.
    /// </summary>
    public string? ResolveGamePackageTypeForCommandLine()
    {
        try
        {
            // Same profile lookup as IsPackageTypeAware; the helper then resolves the value from
            // ResDirPath, this path and BundleName, and any exception yields null.
            var basePath = MineVan.KRConfig.MineVanConfig.Get().GetGameConfig(GameExtInfo?.GameId ?? "")?.PackageStatePath ?? "";
            if (string.IsNullOrEmpty(basePath))
            {
                return null;
            }

            return KRPackageStateHelper.ResolvePackageTypeForCommandLine(ResDirPath, basePath, BundleName);
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"ResolveGamePackageTypeForCommandLine fail, skip krpkg. ErrorCode={ex.HResult}, ErrorMessage={ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Launcher preference only -- does NOT touch the game cache. SyncLauncherPackageTypeToGame handles game state.
    /// </summary>
    public bool WriteLauncherPackageType(string packageType, string? updatedAtUtc = null)
    {
        return KRPackageTypePreference.Write(ResId, BundleName, packageType, updatedAtUtc);
    }

    public KRPackageTypePreference.KRPackageTypePrefItem? ReadLauncherPackageTypePref()
    {
        return KRPackageTypePreference.Read(ResId, BundleName);
    }

    public KRPackageTierState? ReadGamePackageTierState()
    {
        // Unlike the sibling methods there is no try/catch here, so exceptions from the config
        // lookup or the helper reach the caller.
        var basePath = MineVan.KRConfig.MineVanConfig.Get().GetGameConfig(GameExtInfo?.GameId ?? "")?.PackageStatePath ?? "";
        if (string.IsNullOrEmpty(basePath))
        {
            return null;
        }
        return KRPackageStateHelper.ReadTierState(ResDirPath, basePath, BundleName);
    }

    /// <summary>
    /// Returns true only if the game state file was actually written.
    /// </summary>
    public bool SyncLauncherPackageTypeToGame()
    {
        try
        {
            // Three gates in order: aware profile, non-empty launcher preference, non-empty state
            // path; failing any one returns false without writing.
            if (!IsPackageTypeAware()) return false;

            var pref = KRPackageTypePreference.Read(ResId, BundleName);
            if (pref == null || string.IsNullOrEmpty(pref.PackageType))
            {
                return false;
            }

            var basePath = MineVan.KRConfig.MineVanConfig.Get().GetGameConfig(GameExtInfo?.GameId ?? "")?.PackageStatePath ?? "";
            if (string.IsNullOrEmpty(basePath))
            {
                return false;
            }

            return KRPackageStateHelper.WriteGamePackageType(ResDirPath, basePath, BundleName, pref.PackageType);
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"SyncLauncherPackageTypeToGame fail, ErrorCode={ex.HResult}, ErrorMessage={ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Required tags for the package type read from the launcher preference.
    /// </summary>
    public string[] ResolveRequiredTags()
    {
        // Tags follow ReadPackageType, so its "max" fallback also decides the tags when nothing is
        // resolved.
        var type = ReadPackageType();
        _logger.LogInformation(
            $"ResolveRequiredTags: bundle={BundleName}, packageType={type}");
        return KRPackageStateHelper.MapPackageTypeToRequiredTags(type);
    }

    /// <summary>
    /// Read a pack's locally-installed version from launcherDownloadConfig/{packName}.json.
    /// Returns "" when absent or unparseable.
    /// </summary>
    public string ReadPackVersion(string packName)
    {
        var path = GetPackVersionConfigPath(packName);
        // A missing file returns "" without logging; a read or parse exception is logged and
        // returns ""; a null Version also gives "".
        if (!File.Exists(path)) return "";
        try
        {
            var json = File.ReadAllText(path);
            return JsonUtils.Deserialize<PackVersionConfig>(json)?.Version ?? "";
        }
        catch (Exception ex)
        {
            _logger.LogError($"ReadPackVersion failed for '{packName}': {ex.Message}");
            return "";
        }
    }

    /// <summary>
    /// Atomically write a pack's version to launcherDownloadConfig/{packName}.json.
    /// </summary>
    public void WritePackVersion(string packName, string version)
    {
        try
        {
            // Builds the same path as GetPackVersionConfigPath and creates the folder first;
            // failures are only logged, so the caller cannot tell whether the write happened.
            var dir = Path.Combine(ResDirPath, PACK_VERSION_DIR);
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, packName + ".json");
            var json = JsonUtils.Serialize(new PackVersionConfig { PackName = packName, Version = version });
            FileUtils.WriteAtomic(json, path);
        }
        catch (Exception ex)
        {
            _logger.LogError($"WritePackVersion failed for pack={packName}, version={version}, ErrorCode={ex.HResult}, ErrorMessage={ex.Message}");
        }
    }
    
    private void Migrate()
    {
        try
        {
            var localGameResourceIndex = Path.Combine(ResDirPath, LOCAL_INDEX_FILE_NAME);

            //do migrate
            if (!File.Exists(localGameResourceIndex))
            {
                // Version record in the launcher cache folder; its HistoryGameList is converted
                // into the local resource index.
                var gameMergeVersionPath = Path.Combine(KrGameCacheDirPath, "version.txt");

                //dest directory exist;
                if (Directory.Exists(ResDirPath) && File.Exists(gameMergeVersionPath))
                {
                    var historyGameVersion = KRVersion.Get(gameMergeVersionPath);

                    if (historyGameVersion != null)
                    {
                        var oldFileInfos = historyGameVersion.HistoryGameList;
                        var fileInfos = new List<KRFileInfo>();
                        foreach (var oldFileInfo in oldFileInfos)
                        {
                            // Removes one leading slash so paths are relative, e.g. "/Data/a.pak"
                            // becomes "Data/a.pak".
                            var dest = oldFileInfo.Dest.StartsWith("/") ? oldFileInfo.Dest.Substring(1) : oldFileInfo.Dest;
                            var fileInfo = new KRFileInfo
                            {
                                Md5 = oldFileInfo.Md5,
                                Path = dest,
                                Size = oldFileInfo.Size
                            };
                            fileInfos.Add(fileInfo);
                        }

                        KRGameResourceRecord.Save(new KRGameResourceRecord { Resource = fileInfos }, localGameResourceIndex);

                        // Deleted only after Save succeeds; if Save throws, the record stays and
                        // migration is tried again on the next SetGameDir.
                        FileUtils.DeleteFile(gameMergeVersionPath);
                    }
                }
            }
        }
        catch (Exception e)
        {
            // Exceptions are logged as a warning and not rethrown, so SetGameDir carries on with
            // the disk info request.
            _logger.LogWarning("Migrate localGameResources, throw exception ", null, null, e);
        }
    }
}
