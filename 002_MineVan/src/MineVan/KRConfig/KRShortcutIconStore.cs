/*
 * Keeps one copy of each game's icon at AppDataDirPath/ico/<GameIdentity>.ico. SyncAllIcons walks
 * every configured game, and EnsureIcon handles one game and returns its path. Both create the
 * icon directory first and then call SyncOne, which resolves the source under the assets
 * directory, compares MD5 hashes and copies only when the hashes differ or the target is missing.
 * Every failure inside SyncOne is logged and becomes false, so neither public method throws
 * because of one game's icon.
 */
using System;
using MineVan.KRComponentUpdate.KRCommon;
using KRLogModule;
using KRSharedUtils;

namespace MineVan.KRConfig
{
    /// <summary>
    /// 图标落盘:把游戏 ICO 从资源目录复制到持久目录(文件以 gameIdentity 命名)。
    ///   - 比对当前落盘 ICO 的 MD5,与源相同则跳过
    ///   - 不同则整文件覆盖
    /// </summary>
    public static class KRShortcutIconStore
    {
        private static readonly KRLogger s_logger = KRLog.Factory.CreateLogger("KRShortcutIconStore");

        private const string ICON_DIR_NAME = "ico";

        public static string GetIconDirPath(MineVanConfig config)
        {
            // The icon folder lives under the app data directory, not the assets directory the
            // icons are copied from.
            return PathUtils.Normalize(PathUtils.Combine(config.AppDataDirPath, ICON_DIR_NAME));
        }

        /// <summary>
        /// Must build the same name as SyncOne's destination, or EnsureIcon would look for a file
        /// SyncOne never wrote.
        /// </summary>
        public static string GetGameIconPath(MineVanConfig config, string gameIdentity)
        {
            return PathUtils.Normalize(
                PathUtils.Combine(GetIconDirPath(config), gameIdentity + ".ico"));
        }

        /// <summary>把配置里所有游戏的图标同步到持久路径。
        /// 失败的游戏跳过不抛,只返回成功数。</summary>
        public static int SyncAllIcons(MineVanConfig config, string assetsDirPath)
        {
            // Counts only games whose icon copy succeeded or was already up to date; games without
            // an icon or identity are not counted.
            int ok = 0;
            string iconDir = GetIconDirPath(config);
            // The directory must exist before SyncOne, because File.Copy does not create missing
            // folders.
            FileUtils.EnsureDir(iconDir);
            foreach (var game in config.GameConfigArray)
            {
                if (SyncOne(game, assetsDirPath, iconDir))
                {
                    ok++;
                }
            }
            s_logger.LogInformation("SyncAllIcons done, ok={Count}", new object[] { ok });
            return ok;
        }

        /// <summary>确保指定游戏的图标落盘到持久路径。
        /// 成功 -> 返回落盘绝对路径;
        /// 失败(源文件丢失/磁盘错)-> 返回 null。</summary>
        public static string EnsureIcon(MineVanConfig config, KRGameConfig game, string assetsDirPath)
        {
            string iconDir = GetIconDirPath(config);
            FileUtils.EnsureDir(iconDir);
            // False covers a missing icon or identity, a missing source file and any I/O
            // exception.
            if (!SyncOne(game, assetsDirPath, iconDir))
            {
                return null;
            }
            string dst = GetGameIconPath(config, game.GameIdentity);
            return System.IO.File.Exists(dst) ? dst : null;
        }

        private static bool SyncOne(KRGameConfig game, string assetsDirPath, string iconDir)
        {
            try
            {
                // Games without an icon or identity are skipped silently, without a log entry.
                if (string.IsNullOrEmpty(game.GameIcon) || string.IsNullOrEmpty(game.GameIdentity))
                {
                    return false;
                }
                // GameIcon is taken as relative to assetsDirPath, e.g. assets dir A and GameIcon
                // "x/g.ico" give A/x/g.ico.
                string src = PathUtils.Normalize(PathUtils.Combine(assetsDirPath, game.GameIcon));
                if (!System.IO.File.Exists(src))
                {
                    s_logger.LogWarning("Icon source not found: {Src} (game={Game})", new object[] { src, game.GameIdentity });
                    return false;
                }
                string dst = PathUtils.Normalize(PathUtils.Combine(iconDir, game.GameIdentity + ".ico"));

                // MD5 相同则跳过
                if (System.IO.File.Exists(dst)
                    && KRComponentUpdate.KRCommon.KRUtils.GetFileMD5(src) == KRComponentUpdate.KRCommon.KRUtils.GetFileMD5(dst))
                {
                    return true;
                }
                // 不同则直接覆盖
                System.IO.File.Copy(src, dst, overwrite: true);
                s_logger.LogInformation("Synced icon {Game}: {Src} -> {Dst}", new object[] { game.GameIdentity, src, dst });
                return true;
            }
            catch (Exception e)
            {
                // The null-conditional covers a null game: accessing its GameIcon above throws
                // NullReferenceException, which lands here and is logged with an empty name.
                s_logger.LogWarning("SyncOne failed for {Game}: {Message}", new object[] { game?.GameIdentity ?? "", e.Message });
                return false;
            }
        }
    }
}
