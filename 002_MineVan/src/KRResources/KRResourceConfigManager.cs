/*
 * Picks the game install directory and builds the paths of its download config, download cache,
 * executable and RHI files from that directory and the launcher cache directory. The constructor
 * reads the saved install directory from user preferences and falls back to the launcher root
 * joined with the configured game directory name. It hands that directory to SetGameDir and then
 * runs Migrate, which needs those paths to be set already. SetGameDir saves the chosen directory
 * back to preferences and starts a disk probe that later sets DiskType. Migrate turns records left
 * by the older launcher into the current download config and local resource index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MineVan.KRConfig;
using MineVan.KRTrack;
using KRLogModule;
using MineVan.KRUserPreferenceSettings;
using KRSharedUtils;
using KRTrackReportModule;
using KRUtils;

namespace KRResources
{
    public class KRResourceConfigManager
    {
        public static readonly string CDN_CONFIG = "cdnConfig.json";
        public static readonly string LAUNCHER_DOWNLOAD_CONFIG = "launcherDownloadConfig.json";
        public static readonly string LAUNCHER_APPLY_CONFIG = "launcherGroupApplyConfig.json";

        public static readonly string LAUNCHER_DOWNLOAD = "launcherDownload";
        public static readonly string INDEX_FILE_CACHE = "indexFileCache";

        public static readonly string INDEX_FILE_NAME = "gameResources.json";
        public static readonly string ORIGIN_INDEX_FILE_NAME = "OriginResource.json";
        public static readonly string LOCAL_INDEX_FILE_NAME = "LocalGameResources.json";
        public static readonly string RHI_SETTING = "RHI_setting.json";
        public static readonly string RHI_CACHE = "RHI_cache.json";
        public static readonly string MODIFY_TIME_CACHE_FILE_NAME = "modifyTimeCache.json";

        private readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRResourceConfigManager>();
        private readonly string GAME_INSTALL_PATH_KEY = "installDirPath";
        private readonly string OLD_GAME_USING_VERSION = "currentVersion";

        public MineVanConfig MineVanConfig { get; set; }
        public KRGameServerConfig KRGameServerConfig { get; set; }

        /// <summary>
        /// Holds "fail" until the disk probe callback reports an SSD flag, and then holds "ssd" or
        /// "hdd".
        /// </summary>
        public string DiskType { get; set; } = "fail";
        public string GameCacheDirPath { get; private set; }
        public string GameConfigFilePath { get; private set; }
        public string GameDownloadingConfigFilePath { get; private set; }
        public string GameDirPath { get; private set; }
        public string DefaultGameDirPath { get; private set; }
        public string KrGameCacheDirPath { get; set; }
        public string RhiSettingPath { get; set; }
        public string RhiCachePath { get; set; }
        public string GameExePath { get; set; }

        public KRResourceConfigManager(MineVanConfig launcherConfig, MineVanAppInfo launcherAppInfo)
        {
            MineVanConfig = launcherConfig;
            KrGameCacheDirPath = launcherAppInfo.LauncherGameCacheDirPath;
            RhiSettingPath = Path.Combine(KrGameCacheDirPath, RHI_SETTING);
            RhiCachePath = Path.Combine(KrGameCacheDirPath, RHI_CACHE);
            DefaultGameDirPath = Path.Combine(launcherAppInfo.LauncherRootDirPath, launcherConfig.GameDirName);
            string gameInstallPath = KRUserPreference.Instance.ReadUserPreference(GAME_INSTALL_PATH_KEY);
            // A missing or empty preference counts as unset, so the default directory is used.
            if (!string.IsNullOrEmpty(gameInstallPath))
            {
                SetGameDir(gameInstallPath);
            }
            else
            {
                SetGameDir(DefaultGameDirPath);
            }
            // Must come after SetGameDir because Migrate reads GameDirPath and GameConfigFilePath.
            Migrate();
        }

        public void SetGameDir(string gameDir)
        {
            GameDirPath = gameDir;
            GameCacheDirPath = Path.Combine(GameDirPath, LAUNCHER_DOWNLOAD);
            GameConfigFilePath = Path.Combine(GameDirPath, LAUNCHER_DOWNLOAD_CONFIG);
            // For gameDir "D:\Game", GameConfigFilePath is D:\Game\launcherDownloadConfig.json,
            // while this one is D:\Game\launcherDownload\launcherDownloadConfig.json.
            GameDownloadingConfigFilePath = Path.Combine(GameDirPath, LAUNCHER_DOWNLOAD, LAUNCHER_DOWNLOAD_CONFIG);
            GameExePath = Path.Combine(GameDirPath, MineVanConfig.GameExeName);
            // Each call overwrites the saved install directory, and on first run the saved value
            // becomes the default path.
            KRUserPreference.Instance.UpdateUserPreference(GAME_INSTALL_PATH_KEY, GameDirPath);
            // 获取磁盘 SSD 还是 HDD
            try
            {
                // DiskType is set only inside the callback, so it may not be updated yet when
                // SetGameDir returns.
                KRDiskUtils.GetPathDiskInfoAsync(gameDir, diskInfo =>
                {
                    if (diskInfo.IsSSD != null)
                    {
                        // When IsSSD is null, DiskType keeps its previous value and only an error
                        // is logged.
                        DiskType = diskInfo.IsSSD.Value == true ? "ssd" : "hdd";
                    }
                    else
                    {
                        _logger.LogError($"DiskInfo Get Fail");
                    }
                });
            }
            catch (Exception e)
            {
                _logger.LogError("Get DirPath Disk Info Fail, ErrorCode: " + e.HResult + ", ErrorMessage: " + e.Message);
            }
        }

        // 用于兼容迁移到多版本共存之前的安装器数据
        private void Migrate()
        {
            try
            {
                string oldVersion = KRUserPreference.Instance.ReadUserPreference(OLD_GAME_USING_VERSION);
                // A stored currentVersion marks data from the single-version launcher, and a null
                // value means there is nothing to migrate.
                if (oldVersion != null)
                {
                    // 迁移老版本
                    if (Directory.Exists(GameDirPath) && MineVanDownloadConfig.Get(GameConfigFilePath) == null)
                    {
                        MineVanDownloadConfig.Save(new MineVanDownloadConfig { Version = oldVersion }, GameConfigFilePath);
                    }
                    // Clearing the key limits this step to one run, whether or not a config was
                    // written.
                    KRUserPreference.Instance.UpdateUserPreference(OLD_GAME_USING_VERSION, null);
                }

            }
            catch (Exception ex)
            {
                try
                {
                    _logger.LogWarning("Migrate throw exception, clear wrong user preference", null, null, ex);
                    // The event carries the exception's HResult and message, and the inner catch
                    // swallows any failure in logging, reporting or clearing so construction still
                    // finishes.
                    KRTrackReport.Report(new KRTrackReportEvent(50002,
                        "dev_compatible_migration_exception",
                        new Dictionary<string, object>
                        {
                            { "code",  ex.HResult },
                            { "msg", ex.Message}
                        }));
                    // 先打点再清理，避免异常导致打点消失
                    KRUserPreference.Instance.UpdateUserPreference(OLD_GAME_USING_VERSION, null);
                }
                catch
                {
                    //ignore
                }
            }

            // Runs even if the first migration threw, since each step has its own try block.
            try
            {
                string localIndexFilePath = Path.Combine(GameDirPath, LOCAL_INDEX_FILE_NAME);

                // If LocalGameResources.json already exists, the old version.txt is left
                // untouched.
                if (!File.Exists(localIndexFilePath))
                {
                    string oldHistoryFilePath = Path.Combine(KrGameCacheDirPath, "version.txt");
                    if (Directory.Exists(GameDirPath) && File.Exists(oldHistoryFilePath))
                    { 
                        // 老资产数据
                        var resource = KRVersion.Get(oldHistoryFilePath);
                        // When KRVersion.Get returns null, nothing is written and the old file is
                        // kept.
                        if (resource != null)
                        {
                            List<OldFileInfo> oldHistoryList = resource.HistoryGameList;
                            var newHistoryList = new List<KRFileInfo>();
                            // A null HistoryGameList makes this loop throw, and that exception is
                            // only logged below.
                            foreach(var oldHistory in oldHistoryList)
                            {
                                // A leading slash is stripped so the stored paths are relative,
                                // e.g. "/Game/a.pak" becomes "Game/a.pak".
                                var dest = oldHistory.Dest.StartsWith("/") ? oldHistory.Dest.Substring(1) : oldHistory.Dest;
                                var newHistory = new KRFileInfo { Md5 = oldHistory.Md5, Path = dest, Size = oldHistory.Size };
                                newHistoryList.Add(newHistory);
                            }
                            KRGameResourceRecord.Save(new KRGameResourceRecord { Resource = newHistoryList }, localIndexFilePath);
                            // The old file is deleted only after Save returns, so if Save throws
                            // the file survives and the next start tries again.
                            FileUtils.DeleteFile(oldHistoryFilePath);
                        }
                    }
                } 
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Migrate localGameResources, throw exception ", null, null, ex);
            }
        }
    }
}
