/*
 * Public entry points of the update check. Exec downloads the server config and subtracts the time
 * spent from the optional timeout. It then tries the gray config, stores the chosen config on the
 * config manager, and runs the state check. CheckLocalState skips the download and reuses the
 * config stored by an earlier Exec. Failures found before any asynchronous work are reported
 * synchronously through the same callback.
 */
using System;
using System.Diagnostics;
using KRLogModule;

namespace KRResources {
    public partial class KRCheckUpdateFlow {
        /// <summary>
        /// 检查本地资源的状态
        /// </summary>
        public void CheckLocalState(KRResUpdateModule.CheckUpdateCallback callback) {
            try {
                // Requires a server config already stored on the manager, such as by an earlier
                // Exec.
                if (_configManager == null || _configManager.KRGameServerConfig == null) {
                    callback(new KRCheckUpdateResult {
                        ErrorCode = KRResourceError.CHECK_LOCAL_STATE_FAIL,
                        ErrorMessage = "Check Local State Fail, Parse Game Config Error, Because Game Config is Empty",
                        Succ = false
                    });
                    return;
                }
                // No timeout is passed, so the index downloads use the default 30-second budget.
                CheckUpdateState(_configManager.KRGameServerConfig, callback);
            } catch (Exception e) {
                callback(new KRCheckUpdateResult {
                    ErrorCode = e.HResult,
                    ErrorMessage = e.Message,
                    Succ = false
                });
            }
        }

        /// <summary>
        /// The optional timeout is one budget for the whole check: the config download, the gray
        /// request, and the index downloads share it.
        /// </summary>
        public void Exec(KRResUpdateModule.CheckUpdateCallback callback, TimeSpan? timeout = null) {
            try {
                if (timeout != null) {
                    _logger.LogInformation("check update with timeout: {timeout}", new object[] { timeout });
                }
                var configUrl = this._configManager.ConfigUrl;
                var backupConfigUrl = this._configManager.BackUpConfigUrl;
                // Only the primary URL is required; the backup may be empty.
                if (string.IsNullOrEmpty(configUrl)) {
                    callback(new KRCheckUpdateResult {
                        ErrorCode = KRResourceError.GAME_CONFIG_PARSE_ERROR,
                        ErrorMessage = "Parse Game Config Error, Because Config Url is Empty",
                        Succ = false
                    });
                    return;
                }
                if (string.IsNullOrEmpty(this._configManager.ResCacheDirPath)) {
                    callback(new KRCheckUpdateResult {
                        ErrorCode = KRResourceError.LAUNCHER_CACHE_DIR_EMPTY,
                        ErrorMessage = "Download Config File Error, Because CacheDirPath is Empty",
                        Succ = false
                    });
                    return;
                }

                // Times the config download so the remaining budget can be passed on. For example,
                // a 20 s timeout with 3.5 s spent leaves 16.5 s.
                var sw = Stopwatch.StartNew();
                InitGameServerConfig(configUrl, backupConfigUrl, (succ, errCode, errMsg, gameServerConfig) => {
                    sw.Stop();
                    if (succ && gameServerConfig != null) {
                        if (timeout != null) {
                            timeout -= TimeSpan.FromMilliseconds(sw.ElapsedMilliseconds);
                            // With the budget spent, the gray request is skipped and the state
                            // check runs with a non-positive timeout. That check then fails with
                            // PARSE_ORIGIN_INDEX_FILE_ERROR unless no pack needs an index
                            // download.
                            if (timeout <= TimeSpan.Zero) {
                                _logger.LogWarning("InitGameServerConfig timeout, elapsed: {elapsed}ms", new object[] { sw.ElapsedMilliseconds });
                                _configManager.KRGameServerConfig = gameServerConfig;
                                CheckUpdateState(gameServerConfig, callback, timeout);
                                return;
                            }
                        }
                        TryGetGrayConfig(gameServerConfig, (updateConfig) => {
                            // The chosen config is stored before the state check, so a later
                            // CheckLocalState sees the gray config when it was selected.
                            _configManager.KRGameServerConfig = updateConfig;
                            CheckUpdateState(updateConfig, callback, timeout);
                        }, timeout);
                    } else {
                        callback(new KRCheckUpdateResult {
                            ErrorCode = errCode,
                            ErrorMessage = errMsg,
                            Succ = false
                        });
                    }
                }, timeout: timeout);
            } catch (Exception e) {
                // Covers exceptions thrown while starting the check; failures inside the
                // asynchronous callbacks are reported through their own paths.
                callback(new KRCheckUpdateResult {
                    ErrorCode = e.HResult,
                    ErrorMessage = e.Message,
                    Succ = false
                });
            }
        }
    }
}
