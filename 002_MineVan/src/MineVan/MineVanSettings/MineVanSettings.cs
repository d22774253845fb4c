/*
 * Turns launcher auto-start on or off through the current user's Windows Run registry key, and
 * checks whether it is set. Both methods serialize registry access on one lock and return false
 * for an empty app name or a missing key. Any exception becomes a trace line and a false result.
 */
using Microsoft.Win32;

using System.Diagnostics;

namespace MineVan.MineVanSettings
{
    public class MineVanSettings
    {
        /// <summary>
        /// One shared instance; the public constructor still allows separate instances, each with
        /// its own lock.
        /// </summary>
        private static Lazy<MineVanSettings> _lazyInstance = new Lazy<MineVanSettings>(() =>
        {
            return new MineVanSettings();
        });
        public static MineVanSettings Instance = _lazyInstance.Value;

        public MineVanSettings() 
        {
        }

        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private readonly object _lockObject = new object();

        /// <summary>
        /// Enabling writes a value named strAppName holding the quoted exe path followed by the
        /// parameters. For example, path C:\Apps\run.exe with params --silent gives
        /// "C:\Apps\run.exe" --silent; the quotes keep paths with spaces intact. Disabling deletes
        /// the value only if it is present, and returns true even when it was absent.
        /// </summary>
        public bool EnableLauncherAutoStart(bool bEnable, string strAppName, string strExePath, string strParams)
        {
            try
            {
                if (string.IsNullOrEmpty(strAppName))
                {
                    return false;
                }
                lock (_lockObject)
                {
                    RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKeyPath, true);
                    if (key == null)
                    {
                        return false;
                    }
                    if (bEnable)
                    {
                        string exeFile = "\"" + strExePath + "\"";
                        if (!string.IsNullOrEmpty(strParams))
                        {
                            exeFile = exeFile + " " + strParams;
                        }

                        key.SetValue(strAppName, exeFile);
                    }
                    else if (key.GetValue(strAppName) != null)
                    {
                        key.DeleteValue(strAppName);
                    }

                    key.Close();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString() ?? "");
            }

            return false;
        }

        /// <summary>
        /// Returns true only when the value exists and its string form is non-empty.
        /// </summary>
        public bool IsLauncherAutoStartExisted(string strAppName)
        {
            try
            {
                if (string.IsNullOrEmpty(strAppName))
                {
                    return false;
                }
                lock (_lockObject)
                {
                    RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKeyPath, false);
                    if (key == null)
                    {
                        return false;
                    }
                    object keyValue = key.GetValue(strAppName);
                    bool isExisted = false;
                    if (keyValue != null && !string.IsNullOrEmpty(keyValue.ToString()))
                    {
                        isExisted = true;
                    }

                    key.Close();
                    return isExisted;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString() ?? "");
            }

            return false;
        }
    }
}
