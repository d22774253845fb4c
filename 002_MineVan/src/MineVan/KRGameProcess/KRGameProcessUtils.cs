/*
 * Forcibly ends game executables. KillProcess reads the bundle's key-file check list from the
 * resource config, resolves each entry ending in ".exe" against the resource directory, and asks
 * ProcessUtils to kill it; a throwing kill is logged and the loop moves on. KillProcessEx takes
 * full paths directly and returns a KRKillResult for each path where ProcessUtils.KillProcessEx
 * returned true. Both methods catch and log exceptions instead of passing them to the caller.
 */
using System.Collections.Generic;
using MineVan.KRUtils;
using KRSharedUtils;
using KRLogModule;
using KRResources;

namespace MineVan.KRGameProcess
{
    // 进程控制实例
    public class KRGameProcessUtils
    {
        /// <summary>
        /// Static logger shared by both static methods.
        /// </summary>
        private static readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRGameProcessUtils>();
        public static void KillProcess(KRResourceConfig configManager)
        {
            try
            {
                // A null server config means nothing is killed; only a warning is logged.
                KRGameServerConfig? gameServerConfig = configManager.KRGameServerConfig;
                if (gameServerConfig != null)
                {
                    //文件判断需要加上BundleName
                    List<string>? checkList = gameServerConfig.GetKeyFileCheckList(configManager.BundleName);

                    // A null or empty check list ends the method without logging.
                    if (checkList != null && checkList.Count > 0)
                    {
                        foreach (var key in checkList)
                        {
                            // Case-sensitive suffix check: entries ending in ".EXE" or
                            // non-executable key files are skipped.
                            if (key.EndsWith(".exe"))
                            {
                                //强制关闭进程，是包含了 .exe 进程
                                _logger.LogInformation("Try Kill Exe Process: " + key);
                                // Check-list keys are relative to the resource directory, so they
                                // are joined to ResDirPath before normalizing.
                                string exefilepath = PathUtils.Combine(configManager.ResDirPath, key);
                                // The inner try keeps one failed kill from stopping the remaining
                                // entries.
                                try
                                {
                                    ProcessUtils.KillProcess(PathUtils.Normalize(exefilepath));
                                }
                                catch (System.Exception ex)
                                {
                                    _logger.LogWarning("Kill Process Exception, Process: " + key + ", ErrorCode: " + ex.HResult + ", ErrorMessage: " + ex.Message);
                                }
                            }
                        }
                    }
                }
                else
                {
                    _logger.LogWarning("GameServerConfig Is Empty, Skip Kill Game Process");
                }
            }
            catch (System.Exception ex)
            {
                // The outer catch covers failures while reading the config or the check list.
                _logger.LogError("Kill Game Process Exception, ErrorCode: " + ex.HResult + ", ErrorMessage: " + ex.Message);
            }
        }

        /// <summary>
        /// Outcome of one kill attempt, with the normalized path and the code and message from
        /// ProcessUtils.KillProcessEx.
        /// </summary>
        public record KRKillResult
        {
            public string? ProcessPath;
            public int ErrorCode;
            public string? ErrorMessage;
        }
        public static List<KRKillResult> KillProcessEx(List<string> processFullPathList)
        {
            List<KRKillResult> retList = new List<KRKillResult>();
            // An exception ends the loop, but the results gathered so far are still returned.
            try
            {
                foreach (var processPath in processFullPathList)
                {
                    if (processPath.EndsWith(".exe"))
                    {
                        _logger.LogInformation("Try Kill Exe Process: " + processPath);
                        int errorCode = 0;
                        string errorMsg = string.Empty;
                        // Only paths where this call returns true get an entry, so a path that
                        // fails or is skipped has no result in the list.
                        if (ProcessUtils.KillProcessEx(PathUtils.Normalize(processPath), out errorCode, out errorMsg))
                        {
                            KRKillResult processResult = new KRKillResult
                            {
                                ProcessPath = PathUtils.Normalize(processPath),
                                ErrorCode = errorCode,
                                ErrorMessage = errorMsg
                            };
                            retList.Add(processResult);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                _logger.LogError("Kill Game Process Exception, ErrorCode: " + ex.HResult + ", ErrorMessage: " + ex.Message);
            }
            // Empty when no path ends in ".exe", none returned true, or the first attempt threw.
            return retList;
        }
    }
}
