/*
 * Coordinates the resource lifecycle of one game install: checking for updates, updating,
 * pre-downloading, repairing, validating files, moving the install directory and launching the
 * game process. Each operation is handed to a flow object that is created on first use, receives
 * the shared KRResourceConfig and this module, and is then reused. The module keeps the results of
 * the last successful check (state info, main update info, predownload info). Update, PreDownload,
 * Repair and CheckResValid read those cached results, so until a check succeeds these flows
 * receive null. Start, pause, resume, cancel, complete and fail transitions are reported through
 * one optional state callback as (flow, state) pairs.
 */
#nullable enable
using MineVan;
using MineVan.KRConfig;
using MineVan.KRExtendCommand;
using MineVan.KRGameProcess;
using KRLogModule;
using KRSharedUtils;
using MineVan.KRResources.Flow;
using MineVan.KRUtils;
using MineVan.KRCps;
using KRException;
using MineVan.KRTrack;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace KRResources
{
    /// <summary>
    /// Holds at most one flow of each kind at a time. A flow field is cleared only by a successful
    /// update, by the Reset methods or by a game directory change, and the next call recreates it.
    /// </summary>
    public class KRResUpdateModule
    {
        /// <summary>
        /// These codes are passed as errorCode to RedirectGameDirPathCallback, and
        /// MapLocateErrorCode translates locate failures into them. Zero is also sent when the user
        /// cancels the directory selection.
        /// </summary>
        public const int REDIRECT_GAME_DIR_NO_ERROR = 0;
        public const int REDIRECT_GAME_DIR_TO_ROOT_ERROR = 1;
        public const int REDIRECT_GAME_DIR_EXE_VERIFY_THUMBS_PRINT_INVALID = 2;
        public const int REDIRECT_GAME_DIR_WITHOUT_RESOURCE = 3;
        public const int REDIRECT_GAME_DIR_EXCEPTION = 4;
        public const int REDIRECT_GAME_DIR_BUNDLE_INCOMPATIBLE = 5;
        public const int REDIRECT_GAME_DIR_MIGRATION_FAILED = 6;

        public delegate void CheckUpdateCallback(KRCheckUpdateResult result);

        public delegate void StartGameProcessCallback(bool success, int errorCode, string errorMessage);

        public delegate void GameProcessStatusChangedCallback(bool isRunning);

        public delegate void GameProcessRestartingCallback(bool restarting);

        public delegate void AbortGameProcessCallback(List<KRGameProcessUtils.KRKillResult> killResults);

        /// <summary>
        /// isAbort is true only when the directory picker returned null; in that case
        /// redirectGameDir is empty and succeed is false.
        /// </summary>
        public delegate void RedirectGameDirPathCallback(bool isAbort, string redirectGameDir, bool succeed, int errorCode);

        /// <summary>
        /// Receives every transition this module reports. For example, an update reports (UPDATE,
        /// START) before it runs and (UPDATE, COMPLETE) or (UPDATE, FAIL) when it ends.
        /// </summary>
        public delegate void ResUpdateStateCallback(KRResUpdateFlow flow, KRResUpdateFlowState state);
        /// <summary>
        /// Static, so every module instance in the process shares it. It holds one lock object per
        /// normalized directory, with keys compared case-insensitively, so MigrateLocateGameDir
        /// calls on the same folder run one after another.
        /// </summary>
        private static readonly ConcurrentDictionary<string, object> s_locateDirectoryLocks =
            new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        private KRResourceConfig _resourceConfig;

        /// <summary>
        /// State from the last successful check; Update passes it to the update flow together with
        /// _updateInfo.
        /// </summary>
        private KRResStateInfo? _stateInfo;

        private KRUpdateInfo? _updateInfo;
        private KRUpdateInfo? _predownloadUpdateInfo;
        /// <summary>
        /// Records whether the server config carried a PreDownloadConfig at the last successful
        /// check; it stays null until a check succeeds.
        /// </summary>
        private bool? _predownloadEnabledSnapshot;
        /// <summary>
        /// Optional observer that receives the main update info, the predownload update info and
        /// the predownload flag after each successful CheckUpdate. CheckLocalState does not call
        /// it.
        /// </summary>
        private readonly Action<KRUpdateInfo?, KRUpdateInfo?, bool?>? _publishPackVersions;

        private KRCheckUpdateFlow? _checkUpdateFlow;

        private KRUpdateFlow? _updateFlow;

        private KRResCheckFlow? _checkFlow;

        private KRPredownloadFlow? _predownloadFlow;

        private KRRepairFlow? _repairFlow;

        private KREnvironmentDetectFlow? _detectEnvironmentFlow;

        private ResUpdateStateCallback? _resUpdateStateCallback;

        /// <summary>
        /// The default is 100 ms. Flows are built with a reference to this module, and the getter
        /// below exposes the value.
        /// </summary>
        private long _progressNotifyIntervalMillis = 100;

        public KRResUpdateModule(KRResourceConfig resourceConfig, Action<KRUpdateInfo?, KRUpdateInfo?, bool?>? publishPackVersions = null)
        {
           
            _resourceConfig = resourceConfig;
            _publishPackVersions = publishPackVersions;
        }

        public void SetUpdateStateCallback(ResUpdateStateCallback callback)
        {
            _resUpdateStateCallback = callback;
        }

        public void SetProgressNotifyIntervalMillis(long progressNotifyIntervalMillis)
        {
            _progressNotifyIntervalMillis = progressNotifyIntervalMillis;
        }

        public long GetProgressNotifyIntervalMillis()
        {
            return _progressNotifyIntervalMillis;
        }

        public string? GetUsingVersion()
        {
            // Reads the installed config file on every call. Returns null when the file or the
            // entry for this bundle is missing.
            KRInstalledConfig? installedConfig = KRInstalledConfig.Get(_resourceConfig.InstalledConfigFilePath);
            return installedConfig?.GetBundle(_resourceConfig.BundleName)?.Version;
        }

        public void CheckUpdate(CheckUpdateCallback callback, TimeSpan? timeout = null)
        {
            // The check flow is created lazily and shared with CheckLocalState.
            if (_checkUpdateFlow == null)
            {
                _checkUpdateFlow = new KRCheckUpdateFlow(_resourceConfig, this);
            }
            _checkUpdateFlow.Exec((KRCheckUpdateResult result) =>
            {
                // The caches are replaced only when the check succeeded and returned state. A
                // failed check keeps the earlier results. The caller's callback always runs
                // afterwards, so it sees the refreshed caches.
                if (result.Succ && result.StateInfo != null)
                {
                    _stateInfo = result.StateInfo;
                    _updateInfo = result.UpdateInfo;
                    _predownloadUpdateInfo = result.PredownloadUpdateInfo;
                    // A snapshot of whether predownload was configured at this moment, kept for
                    // GetPredownloadEnabledSnapshot.
                    _predownloadEnabledSnapshot = _resourceConfig.KRGameServerConfig?.PreDownloadConfig != null;
                    _publishPackVersions?.Invoke(_updateInfo, _predownloadUpdateInfo, _predownloadEnabledSnapshot);
                }
                callback.Invoke(result);
            }, timeout);
        }

        /// <summary>
        /// 获取主更新流程的 per-pack 版本快照。
        /// </summary>
        public IReadOnlyDictionary<string, string?>? GetCurrentPackVersions()
        {
            return BuildPackVersionSnapshot(_updateInfo?.PackUpdateInfos);
        }

        /// <summary>
        /// Reports whether any pack's version on disk differs from the local version recorded at
        /// the last check. It returns true when no pack infos are cached. For example, a recorded
        /// "1.0" and an on-disk "1.1" return true at the first mismatch. Packs without a name are
        /// skipped.
        /// </summary>
        public bool HasCurrentPackLocalVersionChanged()
        {
            var packInfos = _updateInfo?.PackUpdateInfos;
            if (packInfos == null || packInfos.Count == 0)
            {
                return true;
            }

            foreach (KRPackUpdateInfo packInfo in packInfos)
            {
                if (string.IsNullOrEmpty(packInfo.PackName))
                {
                    continue;
                }
                string? nowLocal = _resourceConfig.ReadPackVersion(packInfo.PackName);
                // A null recorded LocalVersion is compared as the empty string. The comparison is
                // ordinal, so case and whitespace differences count as a change.
                if (!string.Equals(nowLocal, packInfo.LocalVersion ?? "", StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 获取预下载流程的 per-pack 版本快照。
        /// </summary>
        public IReadOnlyDictionary<string, string?>? GetPredownloadPackVersions()
        {
            return BuildPackVersionSnapshot(_predownloadUpdateInfo?.PackUpdateInfos);
        }

        public bool? GetPredownloadEnabledSnapshot()
        {
            return _predownloadEnabledSnapshot;
        }

        /// <summary>
        /// Maps each named pack to its version, with names compared case-insensitively. Example:
        /// infos ("Base", "1.2") and ("base", "1.3") produce one entry under the first key, "Base",
        /// holding "1.3", because the indexer overwrites the value.
        /// </summary>
        private static IReadOnlyDictionary<string, string?>? BuildPackVersionSnapshot(IEnumerable<KRPackUpdateInfo>? packInfos)
        {
            if (packInfos == null)
            {
                return null;
            }
            var dict = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            foreach (KRPackUpdateInfo info in packInfos)
            {
                if (string.IsNullOrEmpty(info.PackName))
                {
                    continue;
                }
                dict[info.PackName] = info.Version;
            }
            // Returns null instead of an empty map. Callers therefore get the same answer for "no
            // infos" and "only unnamed packs".
            return dict.Count > 0 ? dict : null;
        }

        /// <summary>
        /// Caches results the same way as CheckUpdate, but takes no timeout and does not notify
        /// _publishPackVersions.
        /// </summary>
        public void CheckLocalState(CheckUpdateCallback callback)
        {
            if (_checkUpdateFlow == null)
            {
                _checkUpdateFlow = new KRCheckUpdateFlow(_resourceConfig, this);
            }
            _checkUpdateFlow.CheckLocalState((KRCheckUpdateResult result) =>
            {
                if (result.Succ && result.StateInfo != null)
                {
                    _stateInfo = result.StateInfo;
                    _updateInfo = result.UpdateInfo;
                    _predownloadUpdateInfo = result.PredownloadUpdateInfo;
                    _predownloadEnabledSnapshot = _resourceConfig.KRGameServerConfig?.PreDownloadConfig != null;
                }
                callback.Invoke(result);
            });
        }

        /// <summary>
        /// Runs the main update with the cached _stateInfo and _updateInfo. START is reported
        /// before Exec. On completion, the state callback fires before the caller's
        /// updateCompleted.
        /// </summary>
        public void Update(KRUpdateFlow.UpdateProgressCallback updateProgressChanged, KRUpdateFlow.UpdateCompleteCallback updateCompleted)
        {
            if (_updateFlow == null)
            {
                _updateFlow = new KRUpdateFlow(_resourceConfig, this);
            }

            // CPS fields are filled before the download begins; that helper logs failures and
            // never stops the update.
            FillFirstCpsFieldsForCurrentGameIfNeeded();

            _resUpdateStateCallback?.Invoke(KRResUpdateFlow.UPDATE, KRResUpdateFlowState.START);
            _updateFlow.Exec(_stateInfo, _updateInfo, updateProgressChanged, (KRUpdateResult updateResult) =>
            {
                if (updateResult.Success)
                {
                    // The launcher package type is copied to the game only after a successful
                    // update, and only when the update info asks for it.
                    if (_updateInfo != null && _updateInfo.NeedSyncLauncherPackageTypeToGame)
                    {
                        _resourceConfig.SyncLauncherPackageTypeToGame();
                    }

                    _resUpdateStateCallback?.Invoke(KRResUpdateFlow.UPDATE, KRResUpdateFlowState.COMPLETE);
                    // Only success drops the flow. After a failure the same instance stays
                    // available for Pause, Resume and Stop, and the next Update reuses it.
                    _updateFlow = null;
                }
                else
                {
                    _resUpdateStateCallback?.Invoke(KRResUpdateFlow.UPDATE, KRResUpdateFlowState.FAIL);
                }
                updateCompleted.Invoke(updateResult);
            });
        }

        /// <summary>
        /// Pause, Resume and Stop act only when an update flow exists, and they report a state only
        /// in that case. After a successful update the field is null, so these calls do nothing and
        /// stay silent.
        /// </summary>
        public void Pause()
        {
            if (_updateFlow != null)
            {
                _updateFlow.Pause();
                _resUpdateStateCallback?.Invoke(KRResUpdateFlow.UPDATE, KRResUpdateFlowState.PAUSE);
            }
        }

        public void Resume()
        {
            if (_updateFlow != null)
            {
                _updateFlow.Resume();
                _resUpdateStateCallback?.Invoke(KRResUpdateFlow.UPDATE, KRResUpdateFlowState.RESUME);
            }
        }

        public void Stop()
        {
            if (_updateFlow != null)
            {
                _updateFlow.Stop();
                _resUpdateStateCallback?.Invoke(KRResUpdateFlow.UPDATE, KRResUpdateFlowState.CANCEL);
            }
        }

        /// <summary>
        /// Uses the cached predownload update info. Unlike Update, the flow is kept after it
        /// completes; only ResetPredownloadFlow or ResetAllFlow drop it.
        /// </summary>
        public void PreDownload(KRPredownloadFlow.PredownloadProgressCallback predownloadProgressCallback, KRPredownloadFlow.PredownloadCompleteCallback predownloadCompleteCallback)
        {
            if (_predownloadFlow == null)
            {
                _predownloadFlow = new KRPredownloadFlow(_resourceConfig, this);
            }
            _resUpdateStateCallback?.Invoke(KRResUpdateFlow.PRE_DOWNLOAD, KRResUpdateFlowState.START);
            _predownloadFlow.Exec(_predownloadUpdateInfo, predownloadProgressCallback, (KRUpdateResult preDownloadResult) =>
            {
                if (preDownloadResult.Success)
                {
                    _resUpdateStateCallback?.Invoke(KRResUpdateFlow.PRE_DOWNLOAD, KRResUpdateFlowState.COMPLETE);
                }
                else
                {
                    _resUpdateStateCallback?.Invoke(KRResUpdateFlow.PRE_DOWNLOAD, KRResUpdateFlowState.FAIL);
                }
                predownloadCompleteCallback.Invoke(preDownloadResult);
            });
        }

        /// <summary>
        /// Repair works from the main update info (_updateInfo), not the predownload info.
        /// </summary>
        public void Repair(KRRepairFlow.RepairProgressCallback repairProgressCallback, KRRepairFlow.RepairCompleteCallback repairCompleteCallback)
        {
            void StartRepairFlow()
            {
                if (_repairFlow == null)
                {
                    _repairFlow = new KRRepairFlow(_resourceConfig, this);
                }
                _resUpdateStateCallback?.Invoke(KRResUpdateFlow.REPAIR, KRResUpdateFlowState.START);
                _repairFlow.Exec(_updateInfo, repairProgressCallback, (KRUpdateResult repairResult) =>
                {
                    if (repairResult.Success)
                    {
                        _resUpdateStateCallback?.Invoke(KRResUpdateFlow.REPAIR, KRResUpdateFlowState.COMPLETE);
                    }
                    else
                    {
                        _resUpdateStateCallback?.Invoke(KRResUpdateFlow.REPAIR, KRResUpdateFlowState.FAIL);
                    }
                    repairCompleteCallback.Invoke(repairResult);
                });
            }

            // A running predownload is stopped first, and the repair starts from Stop's completion
            // callback, so the two never download at the same time. Otherwise the repair starts at
            // once.
            if (_predownloadFlow != null && _predownloadFlow.PredownloadRunning)
            {
                _predownloadFlow.Stop(StartRepairFlow);
            }
            else
            {
                StartRepairFlow();
            }
        }

        /// <summary>
        /// The predownload and repair controls follow the update pattern: they do nothing, and
        /// report nothing, until the matching flow exists.
        /// </summary>
        public void PausePreDownload()
        {
            if (_predownloadFlow != null)
            {
                _predownloadFlow.Pause();
                _resUpdateStateCallback?.Invoke(KRResUpdateFlow.PRE_DOWNLOAD, KRResUpdateFlowState.PAUSE);
            }
        }

        public void ResumePreDownload()
        {
            if (_predownloadFlow != null)
            {
                _predownloadFlow.Resume();
                _resUpdateStateCallback?.Invoke(KRResUpdateFlow.PRE_DOWNLOAD, KRResUpdateFlowState.RESUME);
            }
        }

        public void StopPreDownload()
        {
            if (_predownloadFlow != null)
            {
                _predownloadFlow.Stop();
                _resUpdateStateCallback?.Invoke(KRResUpdateFlow.PRE_DOWNLOAD, KRResUpdateFlowState.CANCEL);
            }
        }

        public void PauseRepair()
        {
            if (_repairFlow != null)
            {
                _repairFlow.Pause();
                _resUpdateStateCallback?.Invoke(KRResUpdateFlow.REPAIR, KRResUpdateFlowState.PAUSE);
            }
        }

        public void ResumeRepair()
        {
            if (_repairFlow != null)
            {
                _repairFlow.Resume();
                _resUpdateStateCallback?.Invoke(KRResUpdateFlow.REPAIR, KRResUpdateFlowState.RESUME);
            }
        }

        public void StopRepair()
        {
            if (_repairFlow != null)
            {
                _repairFlow.Stop();
                _resUpdateStateCallback?.Invoke(KRResUpdateFlow.REPAIR, KRResUpdateFlowState.CANCEL);
            }
        }

        /// <summary>
        /// Reports no state transitions; progress and the result go only to the caller's callbacks.
        /// </summary>
        public void CheckResValid(KRResCheckFlow.ResCheckProgressCallback progressCallback, KRResCheckFlow.ResCheckResultCallback resultCallback)
        {
            if (_checkFlow == null)
            {
                _checkFlow = new KRResCheckFlow(_resourceConfig, this);
            }
            _checkFlow.Exec(_updateInfo, progressCallback, resultCallback);
        }

        /// <summary>
        /// This flow is built without a reference to the module, and its completion callback is
        /// empty, so no result comes back through this class.
        /// </summary>
        public void DetectEnvironment()
        {
            if (_detectEnvironmentFlow == null)
            {
                _detectEnvironmentFlow = new KREnvironmentDetectFlow(_resourceConfig);
            }

            _detectEnvironmentFlow.Exec(() =>
            {

            });
        }

        public bool GetDetectEnvironmentSwitch()
        {
            // Only the exact string "1" turns detection on.
            return MineVanConfig.Get().EnableDetectRuntimeEnvironment == "1";
        }

        public string GetGameDirPath()
        {
            return _resourceConfig.ResDirPath;
        }

        /// <summary>
        /// Returns an empty string when the game ext info or the local game config is missing.
        /// Otherwise it resolves the configured relative lock path under ResDirPath and normalizes
        /// it.
        /// </summary>
        public string GetGameRestartingLockFilePath()
        {
            if (_resourceConfig.GameExtInfo == null)
            {
                return "";
            }

            KRGameConfig? gameConfig = MineVanConfig.Get().GetGameConfig(_resourceConfig.GameExtInfo.GameId);
            if (gameConfig == null)
            {
                return "";
            }

            return KRSharedUtils.PathUtils.Normalize(KRSharedUtils.PathUtils.Combine(_resourceConfig.ResDirPath, gameConfig.GameRestartingLockFilePath));
        }

        /// <summary>
        /// A per-resource setting from KRResourceHelper takes precedence over the game config. For
        /// example, a helper value of false disables restarting even when the config says "1". Only
        /// a null helper value falls back to the config.
        /// </summary>
        public bool GetGameRestartingSwitch()
        {
            if (_resourceConfig.GameExtInfo == null)
            {
                return false;
            }

            KRGameConfig? gameConfig = MineVanConfig.Get().GetGameConfig(_resourceConfig.GameExtInfo.GameId);
            if (gameConfig == null)
            {
                return false;
            }

            bool? enable = KRResourceHelper.GetEnableGameRestarting(_resourceConfig);
            if (enable == null)
            {
                return gameConfig.EnableGameRestarting == "1";
            }
            else
            {
                return enable.Value;
            }
        }

        public string GetDefaultGameDirPath()
        {
            return _resourceConfig.DefaultResDirPath;
        }

        public string GetGameExeName()
        {
            return _resourceConfig.GameExtInfo?.GameExeName ?? "";
        }

        /// <summary>
        /// The comparison uses the raw string before normalization. A path that differs from the
        /// current one only in formatting still goes through the reset.
        /// </summary>
        public void SetResDirPath(string gameDirPath)
        {
            if (gameDirPath == _resourceConfig.ResDirPath)
            {
                return;
            }

            // Flows are stopped before the directory changes, so none keeps working against the
            // old location.
            ResetAllFlow();

            _resourceConfig.SetGameDir(KRSharedUtils.PathUtils.Normalize(gameDirPath));

            // Cache cleanup starts in the background after the new directory is set.
            ClearOtherChannelCache();
        }

        /// <summary>
        /// Kills the processes tied to the game's key files. The callback gets an empty list when
        /// the ext info or the game config is missing. Otherwise all the work, including the
        /// callback, runs on a thread-pool thread.
        /// </summary>
        public void ForceKillKeyProcesses(AbortGameProcessCallback callback)
        {
            if (_resourceConfig.GameExtInfo == null)
            {
                callback.Invoke(new List<KRGameProcessUtils.KRKillResult>());
                return;
            }

            string gameId = _resourceConfig.GameExtInfo.GameId;
            KRGameConfig? gameConfig = MineVanConfig.Get().GetGameConfig(gameId);
            if (gameConfig == null)
            {
                callback.Invoke(new List<KRGameProcessUtils.KRKillResult>());
                return;
            }

            Task.Run(() =>
            {
                List<string> keyFiles = new List<string>();
                keyFiles.AddRange(gameConfig.KeyFileCheckList);
                IEnumerable<string> serverKeyFiles = _resourceConfig.KRGameServerConfig?.GetKeyFileCheckList(_resourceConfig.BundleName) ?? new List<string>();
                // Union removes entries that appear in both the local and the server list, using
                // the default case-sensitive comparer. Each entry is then joined to ResDirPath.
                // Example: local ["a.exe"] and server ["a.exe", "b.exe"] give two paths.
                List<string> keyFilePaths = keyFiles.Union(serverKeyFiles).ToList()
                    .Select(s => KRSharedUtils.PathUtils.Combine(_resourceConfig.ResDirPath, s))
                    .ToList();
                List<KRGameProcessUtils.KRKillResult> killResults = KRGameProcessUtils.KillProcessEx(keyFilePaths);

                // The restart lock file is deleted only after the kill. A failed delete is logged
                // and does not stop the callback.
                if (GetGameRestartingSwitch())
                {
                    string gameRestartingLockFilePath = GetGameRestartingLockFilePath();
                    if (!string.IsNullOrEmpty(gameRestartingLockFilePath))
                    {
                        try
                        {
                            KRSharedUtils.FileUtils.DeleteFile(gameRestartingLockFilePath);
                        }
                        catch (Exception e)
                        {
                            KRLog.GlobalLogger.LogWarning(e, "Fail to delete game restarting lock file: {gameRestartingLockFilePath}", gameRestartingLockFilePath);
                        }
                    }
                }
                callback.Invoke(killResults);
            });
        }

        /// <summary>
        /// Deletes the resource cache directory when the AppId stored in the download config is set
        /// and differs from the current AppId. The work runs on the thread pool, and the outer
        /// catch covers only scheduling the task.
        /// </summary>
        private void ClearOtherChannelCache()
        {
            try
            {
                Task.Run(() =>
                {
                    // Clear res_cache dir
                    try
                    {
                        MineVanDownloadConfig? downloadConfig = MineVanDownloadConfig.Get(_resourceConfig.ResDownloadingConfigFilePath);
                        string oldAppId = downloadConfig?.AppId ?? "";
                        if (!string.IsNullOrWhiteSpace(oldAppId) && oldAppId != MineVanConfig.Get().AppId)
                        {
                            string clearResCachePath = _resourceConfig.ResCacheDirPath;
                            KRLog.GlobalLogger.LogInformation("clear diff appId({localAppId}) launcherDownload: {clearLauncherDownloadPath}", oldAppId, clearResCachePath);
                            List<(string FilePath, string ErrorMessage)> failedResult = KRSharedUtils.FileUtils.TryDeleteDirectory(clearResCachePath);
                            if (failedResult.Count > 0)
                            {
                                KRLog.GlobalLogger.LogWarning("clear diff appId launcherDownload failed: {failedNum}, path: {clearLauncherDownloadPath}, First 10 Errors:", failedResult.Count, clearResCachePath);
                                // Caps the detail lines. For example, 25 failures produce one
                                // summary line plus 10 file lines.
                                for (int i = 0; i < 10 && i < failedResult.Count; ++i)
                                {
                                    KRLog.GlobalLogger.LogWarning("failedFile: {failedFile}", failedResult[i]);
                                }
                            }
                        }
                    }
                    catch (KRUnknownException e)
                    {
                        KRLog.GlobalLogger.LogWarning(e, "clear diff appId launcherDownload failed");
                    }
                });
            }
            catch (Exception e)
            {
                KRLog.GlobalLogger.LogWarning(e, "clear diff appId launcherDownload task failed");
            }
        }

        /// <summary>
        /// Asks the user for a directory, then checks it is not blank, not a root directory and
        /// holds a game exe with a valid signature before migrating. The first check that fails
        /// reports its code.
        /// </summary>
        public void GetRedirectGameDirPath(string gameDirPath, RedirectGameDirPathCallback callback)
        {
            void OnGetRedirectGameDir()
            {
                string? redirectGameDir = KRWindowUtils.SelectRedirectGameInstallDir(gameDirPath);
                if (redirectGameDir == null)
                {
                    callback.Invoke(true, "", false, REDIRECT_GAME_DIR_NO_ERROR);
                    return;
                }

                // A blank selection is reported with the generic exception code, not as a cancel.
                if (string.IsNullOrWhiteSpace(redirectGameDir))
                {
                    callback.Invoke(false, redirectGameDir, false, REDIRECT_GAME_DIR_EXCEPTION);
                    return;
                }

                if (KRSharedUtils.PathUtils.IsRootDir(redirectGameDir))
                {
                    callback.Invoke(false, redirectGameDir, false, REDIRECT_GAME_DIR_TO_ROOT_ERROR);
                    return;
                }

                // The exe check runs before migration, so nothing is written for a directory whose
                // exe fails verification.
                if (!ValidateGameExe(redirectGameDir))
                {
                    callback.Invoke(false, redirectGameDir, false, REDIRECT_GAME_DIR_EXE_VERIFY_THUMBS_PRINT_INVALID);
                    return;
                }

                // The success flag and the mapped error code both come from the migration result.
                KRGameLocateResult migrateResult = MigrateLocateGameDir(redirectGameDir);
                callback.Invoke(false, redirectGameDir, migrateResult.Success, MapLocateErrorCode(migrateResult.ErrorType));
            }

            // Both the fingerprint check and the migration need the server config. When it is
            // missing, CheckUpdate runs first, which also refreshes the caches and notifies
            // _publishPackVersions. If the config is still missing, WITHOUT_RESOURCE is reported.
            if (_resourceConfig.KRGameServerConfig != null)
            {
                OnGetRedirectGameDir();
            }
            else
            {
                CheckUpdate(result =>
                {
                    if (!result.Succ || _resourceConfig.KRGameServerConfig == null)
                    {
                        callback.Invoke(false, "", false, REDIRECT_GAME_DIR_WITHOUT_RESOURCE);
                        return;
                    }
                    OnGetRedirectGameDir();
                });
            }
        }

        /// <summary>
        /// Normalizes the path, takes the per-directory lock, checks that game configs are
        /// available and commits the directory through the compatibility service. On success it
        /// fills CPS fields and returns the service's result unchanged.
        /// </summary>
        public KRGameLocateResult MigrateLocateGameDir(string selectedDirectory)
        {
            string normalizedPath;
            try
            {
                normalizedPath = KRSharedUtils.PathUtils.Normalize(selectedDirectory);
            }
            catch (Exception e)
            {
                // A normalization failure returns InvalidPath with the exception message before
                // any lock is taken.
                return LocateFailure(KRLocateErrorType.InvalidPath, e.Message);
            }

            lock (s_locateDirectoryLocks.GetOrAdd(normalizedPath, _ => new object()))
            {
                if (_resourceConfig.KRGameServerConfig == null || _resourceConfig.GameExtInfo == null)
                {
                    return LocateFailure(KRLocateErrorType.GameConfigUnavailable, "game config unavailable");
                }

                KRGameConfig? localGameConfig = MineVanConfig.Get().GetGameConfig(_resourceConfig.GameExtInfo.GameId);
                if (localGameConfig == null)
                {
                    return LocateFailure(KRLocateErrorType.GameConfigUnavailable, "local game config unavailable");
                }

                // A new compatibility service is built for each call from the local game config,
                // the bundle name and the server config.
                KRGameLocateResult result = new KRGameLocateCompatibilityService(
                    localGameConfig,
                    _resourceConfig.BundleName,
                    _resourceConfig.KRGameServerConfig).Commit(normalizedPath);
                if (!result.Success)
                {
                    return result;
                }

                // CPS fields are filled only after a successful commit.
                FillFirstCpsFieldsForCurrentGameIfNeeded();
                return result;
            }
        }

        /// <summary>
        /// Swallows and logs any exception, so callers such as Update and the migration continue
        /// even when the fill fails.
        /// </summary>
        private void FillFirstCpsFieldsForCurrentGameIfNeeded()
        {
            try
            {
                string? gameId = _resourceConfig.GameExtInfo?.GameId;
                if (string.IsNullOrWhiteSpace(gameId))
                {
                    return;
                }
                KRGameConfig? gameConfig = MineVanConfig.Get().GetGameConfig(gameId);
                if (gameConfig == null)
                {
                    return;
                }
                KRFirstCpsHelper.FillFirstCpsFieldsIfNeeded(gameConfig);
            }
            catch (Exception e)
            {
                KRLog.GlobalLogger.LogWarning(e, "Fill first CPS fields failed");
            }
        }

        /// <summary>
        /// Passes when there is no game ext info, because there is no exe name to check. Otherwise
        /// it verifies the exe's certificate against the server fingerprints for this bundle and
        /// the local default fingerprints; either list may be null.
        /// </summary>
        private bool ValidateGameExe(string selectedDirectory)
        {
            if (_resourceConfig.GameExtInfo == null)
            {
                return true;
            }

            string gameExePath = KRSharedUtils.PathUtils.Normalize(
                KRSharedUtils.PathUtils.Combine(selectedDirectory, _resourceConfig.GameExtInfo.GameExeName));
            List<string>? defaultFingerPrints = MineVanConfig.Get().GetGameConfig(_resourceConfig.GameExtInfo.GameId)?.DefaultFingerPrints;
            var verifyResult = ProcessUtils.VerifyFileCertThumbsPrint(
                gameExePath,
                _resourceConfig.KRGameServerConfig?.GetFingerPrints(_resourceConfig.BundleName),
                defaultFingerPrints);
            return verifyResult.Valid;
        }

        /// <summary>
        /// Every failure result records the current bundle name.
        /// </summary>
        private KRGameLocateResult LocateFailure(KRLocateErrorType errorType, string errorMessage)
        {
            return new KRGameLocateResult
            {
                Success = false,
                ErrorType = errorType,
                ErrorMessage = errorMessage,
                CurrentBundle = _resourceConfig.BundleName,
            };
        }

        /// <summary>
        /// Translates a locate error into a redirect code. For example, ProjectionWriteFailed maps
        /// to 6 (MIGRATION_FAILED), and any type not listed maps to 4 (EXCEPTION).
        /// </summary>
        public static int MapLocateErrorCode(KRLocateErrorType errorType)
        {
            return errorType switch
            {
                KRLocateErrorType.None => REDIRECT_GAME_DIR_NO_ERROR,
                KRLocateErrorType.BundleIncompatible => REDIRECT_GAME_DIR_BUNDLE_INCOMPATIBLE,
                KRLocateErrorType.LegacyMigrationFailed or KRLocateErrorType.ProjectionWriteFailed => REDIRECT_GAME_DIR_MIGRATION_FAILED,
                KRLocateErrorType.GameConfigUnavailable => REDIRECT_GAME_DIR_WITHOUT_RESOURCE,
                KRLocateErrorType.GameExeInvalid => REDIRECT_GAME_DIR_EXE_VERIFY_THUMBS_PRINT_INVALID,
                _ => REDIRECT_GAME_DIR_EXCEPTION,
            };
        }

        /// <summary>
        /// Returns an empty list when there is no game ext info.
        /// </summary>
        public List<KRRhiSettingInfo> GetRHIConfigInfos()
        {
            List<KRRhiSettingInfo> rhiOptions = new List<KRRhiSettingInfo>();
            if (_resourceConfig.GameExtInfo != null)
            {
                KRRHIConfig rhiConfig = KRRHIConfig.Get(_resourceConfig.GameExtInfo.RhiCachePath);
                KRRHISetting rhiSetting = KRRHISetting.Get(_resourceConfig.GameExtInfo.RhiSettingPath);

                rhiOptions = KRGameRhiSettingHelper.GetDisplayInfo(rhiConfig, rhiSetting);
            }

            return rhiOptions;
        }

        public void SetRHIConfigInfo(string cmdOption, int value)
        {
            if (_resourceConfig.GameExtInfo != null)
            {
                KRGameRhiSettingHelper.SaveInfo(cmdOption, value, _resourceConfig.GameExtInfo.RhiSettingPath);
            }
        }

        /// <summary>
        /// A CommandSwitch of 0 turns off all extend commands, and an empty list is returned.
        /// </summary>
        public List<KRExtendCommand> GetExtendCommandSet()
        {
            KRExtendCommandConfig extendCmdConfig = KRExtendCommandManager.Get(_resourceConfig.KrGameCacheDirPath).LoadExtendCommandConfig();
            if (extendCmdConfig.CommandSwitch != 0)
            {
                return extendCmdConfig.CommandList;
            }
            else
            {
                return new List<KRExtendCommand>();
            }
        }

        public void AlterExtendCommand(string extCmdId, bool enable)
        {
            KRExtendCommandManager.Get(_resourceConfig.KrGameCacheDirPath).AlterExtendCommand(extCmdId, enable);
        }

        public string GetRHICommand()
        {
            string rhiCommand = "";
            if (_resourceConfig.GameExtInfo != null)
            {
                KRRHIConfig rhiConfig = KRRHIConfig.Get(_resourceConfig.GameExtInfo.RhiCachePath);
                KRRHISetting rhiSetting = KRRHISetting.Get(_resourceConfig.GameExtInfo.RhiSettingPath);
                rhiCommand = KRGameRhiSettingHelper.GetRHICommand(rhiConfig, rhiSetting);
            }
            return rhiCommand;
        }

        /// <summary>
        /// The launcher's own arguments are appended after the available extend commands, so both
        /// travel together as the trailing arguments.
        /// </summary>
        public List<string> ExtractCommandOption()
        {
            List<string> cmdSet = KRExtendCommandManager.Get(_resourceConfig.KrGameCacheDirPath).ExtractAvailableExtendCommandSet();
            List<string> launcherArgs = MineVanArgUtils.GetLauncherArgs(true);
            KRLog.GlobalLogger.LogInformation("launcher args: " + string.Join(", ", launcherArgs));
            cmdSet.AddRange(launcherArgs);
            return cmdSet;
        }

        /// <summary>
        /// Builds the argument list in this order: the RHI command, the bundle launch arguments,
        /// -krpkg, then the extend commands with the launcher arguments.
        /// </summary>
        public void StartGameProcess(StartGameProcessCallback resultCallback, GameProcessStatusChangedCallback runningCallback, GameProcessRestartingCallback restartingCallback)
        {
            string gameDirPath = GetGameDirPath();
            string gameExeName = GetGameExeName();

            string gameRestartingLockFilePath = "";
            if (GetGameRestartingSwitch())
            {
                gameRestartingLockFilePath = GetGameRestartingLockFilePath();
            }

            string rhiCommandStr = GetRHICommand();
            List<string> args = new();
            if (!string.IsNullOrEmpty(rhiCommandStr))
            {
                args.Add(rhiCommandStr);
            }

            // GameId is null when there is no game ext info.
            args.AddRange(KRBundleLaunchArgsResolver.Resolve(_resourceConfig.GameExtInfo?.GameId, _resourceConfig.BundleName));

            // -krpkg is added only when a package type resolves; otherwise the skip is logged.
            string currentPackageType = _resourceConfig.ResolveGamePackageTypeForCommandLine();
            if (!string.IsNullOrEmpty(currentPackageType))
            {
                args.Add($"-krpkg={currentPackageType}");
            }
            else
            {
                KRLog.GlobalLogger.LogInformation("krpkg skipped (game not package-type-aware, no packageStatePath).");
            }

            List<string> extendCommands = ExtractCommandOption();
            args.AddRange(extendCommands);

            // extendCommands.Count tells the process how many trailing arguments came from extend
            // commands and launcher arguments.
            KRGameProcess proc = new KRGameProcess(gameDirPath, gameExeName, gameRestartingLockFilePath, args, extendCommands.Count, KRTrackGameContextFactory.FromResourceConfig(_resourceConfig));
            proc.Start((bool succeed, int errorCode, string failReason) =>
            {
                resultCallback.Invoke(succeed, errorCode, failReason);
            }, (bool isRunning) =>
            {
                runningCallback.Invoke(isRunning);
                // The process object is disposed as soon as it reports that it is no longer
                // running.
                if (!isRunning)
                {
                    proc.Dispose();
                }
            }, (bool restarting) =>
            {
                restartingCallback.Invoke(restarting);
            });
        }

        /// <summary>
        /// Stops the update, predownload and repair flows before dropping them. The check-update
        /// flow, the environment flow and the cached check results are kept.
        /// </summary>
        public void ResetAllFlow()
        {
            _predownloadFlow?.Stop();
            _updateFlow?.Stop();
            _repairFlow?.Stop();

            _predownloadFlow = null;
            _updateFlow = null;
            _repairFlow = null;
            _checkFlow = null;
        }

        public void ResetPredownloadFlow()
        {
            _predownloadFlow?.Stop();

            _predownloadFlow = null;
        }

        public void ResetUpdateFlow()
        {
            _updateFlow?.Stop();
            _updateFlow = null;
        }

        public void ResetRepairFlow()
        {
            _repairFlow?.Stop();
            _repairFlow = null;
        }

        /// <summary>
        /// The resource check flow has no Stop call here; it is only dropped.
        /// </summary>
        public void ResetCheckFlow()
        {
            _checkFlow = null;
        }

        public KRResourceConfig GetResourceConfig()
        {
            return _resourceConfig;
        }

        /// <summary>
        /// Returns the result of writing the launcher package type.
        /// </summary>
        public bool SetPackageType(string packageType)
        {
            return _resourceConfig.WriteLauncherPackageType(packageType);
        }

        public KRGameServerConfig? GetGameServerConfig()
        {
            return _resourceConfig.KRGameServerConfig;
        }

        /// <summary>
        /// Replaces only the main update info that Update, Repair and CheckResValid use; the state
        /// info and the predownload info are left as they are.
        /// </summary>
        internal void RefreshUpdateInfo(KRUpdateInfo? updateInfo)
        {
            _updateInfo = updateInfo;
        }
    }

}
