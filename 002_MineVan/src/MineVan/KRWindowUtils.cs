/*
 * Opens a folder picker for choosing a game install directory or a redirect directory. The picker
 * starts from the given path, or from its parent, or from the launcher root when neither exists.
 * SelectGameInstallDir then makes the chosen path end in the game's configured directory name and,
 * on any exception, falls back to that name under the launcher root. SelectRedirectGameInstallDir
 * returns the chosen folder as picked and can be replaced by a test delegate.
 */
using MineVan.KRConfig;
using KRLogModule;
using KRSharedUtils;
using Microsoft.Win32;
using System;
using System.IO;

namespace MineVan
{
    public static class KRWindowUtils
    {
        /// <summary>
        /// When set, SelectRedirectGameInstallDir calls this instead of showing a dialog and
        /// returns its result directly.
        /// </summary>
        public static Func<string, string> SelectRedirectGameInstallDirOverrideForTest;

        public static string SelectGameInstallDir(string initialDirectory, string gameId)
        {
            try
            {
                if (!Directory.Exists(initialDirectory))
                {
                    string parentDir = PathUtils.GetParentDir(initialDirectory);
                    initialDirectory = Directory.Exists(parentDir) ? parentDir : MineVanAppInfo.Get().LauncherRootDirPath;
                }
                initialDirectory = PathUtils.Normalize(initialDirectory);

                OpenFolderDialog openFolderDialog = new OpenFolderDialog
                {
                    AddToRecent = false, // 不添加最近使用的文件夹
                    InitialDirectory = initialDirectory // 设置文件夹
                };

                // ShowDialog returns a nullable bool; false means the user cancelled, which yields
                // null.
                if (openFolderDialog.ShowDialog() == false)
                {
                    return null;
                }

                string selectedFolder = openFolderDialog.FolderName;

                selectedFolder = selectedFolder.TrimEnd('\\'); // 去除末尾反斜杠

                // The config is looked up only after the dialog closes, so an unknown gameId still
                // shows the picker but then returns null.
                KRGameConfig gameConfig = MineVanConfig.Get().GetGameConfig(gameId);
                if (gameConfig == null)
                {
                    return null;
                }
                // Example: picking D:\Games with GameDirName X gives D:\Games\X after
                // normalization, while picking D:\Games\X keeps it as is. This is a text suffix
                // check, so any folder whose name ends with that text is also kept.
                if (!selectedFolder.EndsWith(gameConfig.GameDirName))
                {
                    selectedFolder = PathUtils.Normalize(PathUtils.Combine(selectedFolder, gameConfig.GameDirName));
                }

                return selectedFolder;
            }
            catch (Exception ex)
            {
                // 任何异常场景下，返回默认安装目录
                KRLog.GlobalLogger.LogWarning("SelectGameInstallDir throw exception", null, null, ex);
                // The fallback also returns null when the game has no config.
                KRGameConfig gameConfig = MineVanConfig.Get().GetGameConfig(gameId);
                if (gameConfig == null)
                {
                    return null;
                }
                return PathUtils.Normalize(PathUtils.Combine(MineVanAppInfo.Get().LauncherRootDirPath, gameConfig.GameDirName));
            }
        }

        public static string SelectRedirectGameInstallDir(string initialDirectory)
        {
            if (SelectRedirectGameInstallDirOverrideForTest != null)
            {
                return SelectRedirectGameInstallDirOverrideForTest(initialDirectory);
            }

            try
            {
                if (!Directory.Exists(initialDirectory))
                {
                    string parentDir = PathUtils.GetParentDir(initialDirectory);
                    initialDirectory = Directory.Exists(parentDir) ? parentDir : MineVanAppInfo.Get().LauncherRootDirPath;
                }
                initialDirectory = PathUtils.Normalize(initialDirectory);

                OpenFolderDialog openFolderDialog = new OpenFolderDialog
                {
                    AddToRecent = false, // 不添加最近使用的文件夹
                    InitialDirectory = initialDirectory // 设置文件夹
                };

                if (openFolderDialog.ShowDialog() == false)
                {
                    return null;
                }
                return openFolderDialog.FolderName.TrimEnd('\\');
            }
            catch (Exception ex)
            {
                KRLog.GlobalLogger.LogWarning("SelectRedirectGameInstallDir throw exception", null, null, ex);
                // An exception yields an empty string, while a cancelled dialog yields null, so
                // callers can tell the two apart.
                return "";
            }
        }
    }
}
