/*
 * Takes command models queued by the web page bridge and runs the handler for each command id on
 * the WPF UI thread. AddEventMsg puts models on a blocking queue. A background thread started by
 * the constructor takes them in order and posts each one to the dispatcher. The dispatcher looks
 * the id up in a table built by InitH5CallClientJSHandler and calls the matching Handle method,
 * and each of those forwards to the KRWebViewController singleton. Before the thread starts, the
 * constructor routes the download library's logging into the launcher log and applies any saved
 * download speed limit.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using MineVan.KRWebView.Model;
using System.IO.Compression;
using ICSharpCode.SharpZipLib.Zip;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Text.Json.Serialization;
using KRDownloader;
using MineVan.KRWebView.EventAggregator;
using KRSharedUtils;
using MineVan.KRConfig;

namespace MineVan.KRWebView.ViewModel
{
    public class KRWebViewVM
    {
        /// <summary>
        /// Maps each event_id string to its handler. It is null only until the constructor fills
        /// it; after that it is read on the UI thread for every command.
        /// </summary>
        Dictionary<string, Action<KRH5CallClientModel>>? _mapH5CallClient;

        /// <summary>
        /// An unbounded queue between AddEventMsg, called by the JS bridge as producer, and the
        /// constructor's background thread as consumer.
        /// </summary>
        BlockingCollection<KRH5CallClientModel> _msgQueue = new BlockingCollection<KRH5CallClientModel>();

        KRLogModule.KRLogger _logger = KRLogModule.KRLog.Factory.CreateLogger<KRWebViewVM>();

        public KRWebViewVM()
        {
            // Sends the downloader library's own log output into the launcher log through the
            // KRDownloadLoggerCB adapter defined below.
            KRDownloader.KRDownloadLogger.SetLogCallback(new KRDownloadLoggerCB(
                KRLogModule.KRLog.Factory.CreateLogger<KRDownloader.KRDownloadLogger>()));
            // A null or empty preference applies no limit here and leaves the downloader at
            // whatever limit it already has.
            var speedLimitSizeInKB = KRWebViewController.ReadEffectiveSpeedLimitPreference();
            if (!string.IsNullOrEmpty(speedLimitSizeInKB))
            {
                if (double.TryParse(speedLimitSizeInKB, out var limitSizeInKB))
                {
                    // The preference is divided by 1024, so a stored "2048" is passed to
                    // SetLimitSpeed as 2.0. A value such as "fast" fails TryParse and is only
                    // logged.
                    var limitInMB = limitSizeInKB / 1024.0;
                    KRDownloader.KRDownloader.GetInstance().SetLimitSpeed(limitInMB);
                }
                else
                {
                    _logger.LogError($"fail to parse speedlimit: {speedLimitSizeInKB}");
                }
            }
            _logger.LogInformation("speedLimitSizeInKB: " + speedLimitSizeInKB);

            // The map is filled before the consumer thread is created, so the thread never reads a
            // partly built table.
            InitH5CallClientJSHandler();
            Thread msgThread = new Thread(() =>
            {
                try
                {
                    // Waits without limit while the queue is empty. An exception that escapes the
                    // per-command catch ends this loop; the outer catch logs it, and commands
                    // queued after that are not handled.
                    while (_msgQueue.TryTake(out var eventData, -1))
                    {
                        var curModelData = eventData;
                        // Each command is posted to the UI dispatcher through a separate task,
                        // which is waited on before the next is taken, so commands run in arrival
                        // order.
                        Task.Factory.StartNew(() =>
                        {
                            // InvokeAsync returns once the work is queued, so the task's Wait ends
                            // before the handler itself runs. Commands then run one at a time on
                            // the UI thread in dispatcher order.
                            Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                try
                                {
                                    // A command with an empty EventId, for example JSON with no
                                    // event_id, is skipped without any reply to the page.
                                    if (curModelData != null
                                        && !string.IsNullOrEmpty(curModelData.EventId))
                                    {
                                        // Every command except kr_print_log is traced with its id,
                                        // callback number and params. This comparison ignores
                                        // case, so "KR_PRINT_LOG" is not traced either.
                                        if (!curModelData.EventId.Equals(
                                                "kr_print_log", StringComparison.OrdinalIgnoreCase))
                                        {
                                            _logger.LogInformation($"eventId:{curModelData?.EventId},cbid:{curModelData?.CbId}, params:{curModelData?.Params}");
                                        }

                                        // The map uses the default case-sensitive string
                                        // comparison, unlike the check above. So "KR_PRINT_LOG"
                                        // reaches the unknown branch even though it skipped the
                                        // trace.
                                        if (_mapH5CallClient != null
                                            && _mapH5CallClient.ContainsKey(curModelData.EventId))
                                        {
                                            _mapH5CallClient[curModelData.EventId].Invoke(curModelData);
                                        }
                                        else
                                        {
                                            // Unknown ids are answered through the controller's
                                            // callback path with -1 and the text "unknown
                                            // event_id", together with the original model.
                                            KRWebViewController.Instance.HandleCallBackDataToH5(
                                                -1, curModelData, "unknown event_id", new());
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A handler that throws is caught and logged here on the UI
                                    // thread, so one failing command does not stop later ones.
                                    _logger.LogError("KRWebViewVM exception", ex);
                                }
                            });
                        }).Wait();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError($"{ex}");
                }
            });
            // As a background thread it does not keep the process alive when the application
            // exits.
            msgThread.IsBackground = true;
            msgThread.Start();
        }

        /// <summary>
        /// A direct public entry point to the controller's reset. The kr_reset_all_flow command
        /// from the page instead goes through the queue to OnResetAllFlow.
        /// </summary>
        public void ResetModelAllFlow()
        {
            KRWebViewController.Instance.ResetModelAllFlow();
        }

        /// <summary>
        /// Adapter that lets the downloader library write to a launcher logger. It maps the
        /// library's four levels onto the matching logger methods and passes the library's tag as
        /// logKey.
        /// </summary>
        public class KRDownloadLoggerCB : IKRLogCallback
        {
            private KRLogModule.KRLogger _launcherLogger;
            public KRDownloadLoggerCB(KRLogModule.KRLogger logger)
            {
                _launcherLogger = logger;
            }
            public void Log(KR_LOG_LEVEL level, string tag, string message)
            {
                // A level outside the four handled cases matches no case and is dropped without
                // being logged.
                switch (level)
                {
                    case KR_LOG_LEVEL.DEBUG:
                        _launcherLogger.LogDebug(message, logKey: tag);
                        break;
                    case KR_LOG_LEVEL.INFO:
                        _launcherLogger.LogInformation(message, logKey: tag);
                        break;
                    case KR_LOG_LEVEL.WARN:
                        _launcherLogger.LogWarning(message, logKey: tag);
                        break;
                    case KR_LOG_LEVEL.ERROR:
                        _launcherLogger.LogError(message, logKey: tag);
                        break;
                }
            }
        }

        #region h5接口调用
        /// <summary>
        /// Builds the table from the page's event_id strings to the handler methods. Dictionary.Add
        /// throws on a duplicate key, so each id may appear only once or the constructor fails.
        /// </summary>
        void InitH5CallClientJSHandler()
        {
            _mapH5CallClient = new Dictionary<string, Action<KRH5CallClientModel>>();
            _mapH5CallClient?.Add("kr_drag_start", HandleDragStart);
            _mapH5CallClient?.Add("kr_minimized_window", HandleMinimizedWindow);
            _mapH5CallClient?.Add("kr_close_window", HandleCloseWindow);
            _mapH5CallClient?.Add("kr_check_update_status", HandleCheckUpdateStatus);
            _mapH5CallClient?.Add("kr_update", HandleUpdate);
            _mapH5CallClient?.Add("kr_pause", HandlePause);
            _mapH5CallClient?.Add("kr_resume", HandleResume);
            _mapH5CallClient?.Add("kr_stop", HandleStop);
            _mapH5CallClient?.Add("kr_repair", HandleRepair);
            _mapH5CallClient?.Add("kr_pause_repair", HandlePauseRepair);
            _mapH5CallClient?.Add("kr_resume_repair", HandleResumeRepair);
            _mapH5CallClient?.Add("kr_stop_repair", HandleStopRepair);
            _mapH5CallClient?.Add("kr_task_preempt_confirm_result", HandlePreemptConfirmResult);
            _mapH5CallClient?.Add("kr_check_res_valid", HandleCheckResValid);

            // The pre-download commands follow the same start, pause, resume and stop pattern as
            // the update and repair groups above, each with its own controller method.
            _mapH5CallClient?.Add("kr_pre_download", HandlePreDownload);
            _mapH5CallClient?.Add("kr_pause_pre_download", HandlePausePreDownload);
            _mapH5CallClient?.Add("kr_resume_pre_download", HandleResumePreDownload);
            _mapH5CallClient?.Add("kr_stop_pre_download", HandleStopPreDownload);

            _mapH5CallClient?.Add("kr_reset_all_flow", HandleResetAllFlow);
            _mapH5CallClient?.Add("kr_redirect_game_dir", HandleRedirectGameDir);
            _mapH5CallClient?.Add("kr_abort_game_process", HandleAbortGameProcess);
            _mapH5CallClient?.Add("kr_get_launcher_settings", HandleGetLauncherSettings);
            _mapH5CallClient?.Add("kr_set_launcher_settings", HandleSetLauncherSettings);
            _mapH5CallClient?.Add("kr_print_log", HandlePrintLog);
            _mapH5CallClient?.Add("kr_report_data", HandleReportData);

            _mapH5CallClient?.Add("kr_open_external_browser", HandleOpenExternalBrowser);
            _mapH5CallClient?.Add("kr_check_launcher_update", HandleCheckLauncherUpdate);
            _mapH5CallClient?.Add("kr_launcher_update", HandleLauncherUpdate);
            _mapH5CallClient?.Add("kr_exit_launcher", HandleExitLauncher);
            _mapH5CallClient?.Add("kr_get_launcher_conf", HandleGetLauncherConf);
            _mapH5CallClient?.Add("kr_get_game_dir_path", HandleGetGameDirPath);
            _mapH5CallClient?.Add("kr_set_game_dir_path", HandleSetGameDirPath);
            _mapH5CallClient?.Add("kr_start_game_process", HandleStartGameProcess);
            _mapH5CallClient?.Add("kr_get_disk_info", HandleGetDiskInfo);
            // Ids must match exactly, including the capital "I" in this one, because the lookup is
            // case-sensitive.
            _mapH5CallClient?.Add("kr_get_launcher_disk_Info", HandleGetLauncherDiskInfo);
            
            _mapH5CallClient?.Add("kr_select_game_install_dir", HandleSelectGameInstallDir);
            _mapH5CallClient?.Add("kr_get_launcher_language_code", HandleGetLauncherLanguageCode);
            _mapH5CallClient?.Add("kr_get_gpu_info", HandleGetGpuInfo);
            _mapH5CallClient?.Add("kr_get_device_info", HandleGetDeviceInfo);
            _mapH5CallClient?.Add("kr_open_dir", HandleOpenDir);
            _mapH5CallClient?.Add("kr_check_screenshot_dir", HandleCheckScreenshotDir);
            _mapH5CallClient?.Add("kr_set_rhi_info", HandleSetRHIConfig);
            _mapH5CallClient?.Add("kr_get_sdk_user_launcher_cache", HandleGetSDKUserLauncherCache);

            _mapH5CallClient?.Add("kr_get_extend_command_list", HandleGetExtendCommandList);
            _mapH5CallClient?.Add("kr_alter_command", HandleAlterExtendCommand);
            _mapH5CallClient?.Add("kr_create_desktop_shortcut", HandleCreateDesktopShortcut);

            _mapH5CallClient?.Add("kr_uninstall_game", HandleUninstallGame);
            _mapH5CallClient?.Add("kr_set_package_type", HandleSetPackageType);
        }

        /// <summary>
        /// Called on the JS bridge side. It only adds the model to the queue and returns without
        /// waiting for the handler. Add fails only if the queue has been completed or disposed, and
        /// that error is logged.
        /// </summary>
        public void AddEventMsg(KRH5CallClientModel model)
        {
            try
            {
                _msgQueue.Add(model);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Each Handle method from here on passes the model unchanged to the controller method with
        /// the matching name. All of them run on the UI thread through the dispatch loop in the
        /// constructor.
        /// </summary>
        void HandleMinimizedWindow(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnMinimizedWindow(modelData);
        }

        void HandleCloseWindow(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnCloseWindow(modelData);
        }

        void HandleCheckUpdateStatus(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnCheckUpdateStatus(modelData);
        }

        void HandleUpdate(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnUpdate(modelData);
        }

        void HandlePause(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnPause(modelData);
        }

        void HandleResume(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnResume(modelData);
        }

        void HandleStop(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnStop(modelData);
        }

        void HandleRepair(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnRepair(modelData);
        }

        void HandlePauseRepair(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnPauseRepair(modelData);
        }

        void HandleResumeRepair(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnResumeRepair(modelData);
        }

        void HandleStopRepair(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnStopRepair(modelData);
        }

        void HandlePreemptConfirmResult(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnPreemptConfirmResult(modelData);
        }

        void HandleCheckResValid(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnCheckResValid(modelData);
        }

        void HandlePreDownload(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnPreDownload(modelData);
        }

        void HandlePausePreDownload(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnPausePreDownload(modelData);
        }

        void HandleResumePreDownload(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnResumePreDownload(modelData);
        }

        void HandleStopPreDownload(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnStopPreDownload(modelData);
        }

        void HandleResetAllFlow(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnResetAllFlow(modelData);
        }

        void HandleRedirectGameDir(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnRedirectGameDir(modelData);
        }

        void HandleAbortGameProcess(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnAbortGameProcess(modelData);
        }

        /// <summary>
        /// Handles kr_print_log, the one command the dispatch loop does not trace before calling
        /// its handler.
        /// </summary>
        void HandlePrintLog(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnPrintLog(modelData);
        }

        void HandleReportData(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnReportData(modelData);
        }

        void HandleGetLauncherSettings(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnGetLauncherSettings(modelData);
        }

        void HandleSetLauncherSettings(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnSetLauncherSettings(modelData);
        }

        void HandleOpenExternalBrowser(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnOpenExternalBrowser(modelData);
        }

        void HandleCheckLauncherUpdate(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnCheckLauncherUpdate(modelData);
        }

        void HandleLauncherUpdate(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnLauncherUpdate(modelData);
        }

        void HandleGetLauncherConf(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnGetLauncherConf(modelData);
        }

        void HandleSetGameDirPath(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnSetGameDirPath(modelData);
        }

        void HandleGetGameDirPath(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnGetGameDirPath(modelData);
        }

        void HandleStartGameProcess(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnStartGameProcess(modelData);
        }

        void HandleGetDiskInfo(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnGetDiskInfo(modelData);
        }

        void HandleGetLauncherDiskInfo(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnGetLauncherDiskInfo(modelData);
        }

        void HandleSelectGameInstallDir(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnSelectGameInstallDir(modelData);
        }

        void HandleGetLauncherLanguageCode(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnGetLauncherLanguageCode(modelData);
        }

        void HandleGetGpuInfo(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnGetGpuInfo(modelData);
        }

        /// <summary>
        /// For kr_get_device_info, Params holds the params text exactly as the page sent it. Other
        /// commands get params that the JS handler parsed and serialized again.
        /// </summary>
        void HandleGetDeviceInfo(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnGetDeviceInfo(modelData);
        }

        void HandleExitLauncher(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnExitLauncher(modelData);
        }

        void HandleOpenDir(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnOpenDir(modelData);
        }

        void HandleCheckScreenshotDir(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnCheckScreenshotDir(modelData);
        }

        /// <summary>
        /// kr_drag_start is registered first in the table, but the order of registration has no
        /// effect, since dispatch is by exact id lookup.
        /// </summary>
        void HandleDragStart(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnDragStart(modelData);
        }

        void HandleSetRHIConfig(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnSetRHIConfig(modelData);
        }

        void HandleGetSDKUserLauncherCache(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnGetSDKUserLauncherCache(modelData);
        }

        void HandleGetExtendCommandList(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnGetExtendCommandList(modelData);
        }

        void HandleAlterExtendCommand(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnAlterExtendCommand(modelData);
        }

        void HandleCreateDesktopShortcut(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnCreateDesktopShortcut(modelData);
        }

        void HandleUninstallGame(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnUninstallGame(modelData);
        }

        /// <summary>
        /// kr_set_package_type is the last registered id. A new command needs both an entry in
        /// InitH5CallClientJSHandler and a forwarding method like this one.
        /// </summary>
        void HandleSetPackageType(KRH5CallClientModel modelData)
        {
            KRWebViewController.Instance.OnSetPackageType(modelData);
        }
        #endregion
    }
}
