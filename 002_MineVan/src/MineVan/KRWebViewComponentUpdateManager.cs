/*
 * Runs a WebView2 component update and drives its window from the update flow's events. The
 * constructor wires the flow's start, stop, pause and resume callbacks to two UI schedulers and
 * subscribes to its stage and progress events; the caller then calls Start. Events are marshalled
 * onto the UI thread through the dispatcher. Stage changes create the update window once, switch
 * it to the progress view and store that view model in _viewModel. Progress values go into the
 * schedulers, which call back into UpdateProgressView and UpdateSpeedView. The end of the flow is
 * reported through OnWebViewComponentUpdated.
 */
using MineVan.KRComponentUpdate.KRCommon;
using MineVan.KRComponentUpdate.KRFlow;
using MineVan.KRComponentUpdate.KRModel;
using MineVan.KRComponentUpdate.KRView;
using KRLogModule;
using System;
using System.Collections.Generic;

namespace MineVan
{
    public class KRWebViewComponentUpdateManager
    {
        private readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRWebViewComponentUpdateManager>();

        /// <summary>
        /// skipUpdate is true when the flow finishes with SKIP status and false when it finishes
        /// with SUCCESSFUL; the property is init-only, so it has to be set in the object
        /// initializer.
        /// </summary>
        public delegate void OnWebViewComponentUpdatedCallback(bool skipUpdate);
        public OnWebViewComponentUpdatedCallback OnWebViewComponentUpdated { get; init; }

        private KRComponentUpdateFlow? _componentUpdateFlow;
        private KRUpdateWindow? _componentUpdateWindow;
        /// <summary>
        /// Holds the view model most recently returned by the window's progress view. It stays null
        /// until a stage is shown, and while it is null both scheduler handlers do nothing.
        /// </summary>
        private KRMainViewModel? _viewModel;

        private readonly KRProgressUIUpdateScheduler _progressUpdateScheduler;
        private readonly KRSpeedUIUpdateScheduler _speedUpdateScheduler;

        private System.Windows.Threading.Dispatcher _dispatcher;
        private string _webView2Version;
        /// <summary>
        /// When true, the FETCH/PROCESSING event returns early, so the window is not opened at that
        /// point; the same flag is also passed to the flow.
        /// </summary>
        private bool _loaded = false;

        public KRWebViewComponentUpdateManager(System.Windows.Threading.Dispatcher dispatcher, bool loaded, string webView2Version)
        {
            _dispatcher = dispatcher;
            _webView2Version = webView2Version;
            _loaded = loaded;

            // The schedulers are built before the flow, because the flow's Started and Resumed
            // callbacks start them.
            _progressUpdateScheduler = new KRProgressUIUpdateScheduler()
            {
                UIUpdateHandler = UpdateProgressView
            };

            _speedUpdateScheduler = new KRSpeedUIUpdateScheduler()
            {
                UIUpdateHandler = UpdateSpeedView
            };

            // Pausing and stopping both just halt the two schedulers, and resuming does the same
            // as starting; the flow itself keeps its own state.
            _componentUpdateFlow = new KRComponentUpdateFlow(loaded, _webView2Version)
            {
                StartedAction = StartUIUpdateScheduler,
                StopedAction = StopUIUpdateScheduler,
                PausedAction = StopUIUpdateScheduler,
                ResumedAction = StartUIUpdateScheduler
            };
            // The handlers are attached in the constructor, before Start can run, so no early
            // stage or progress event is missed.
            _componentUpdateFlow.StageStatusChanged += OnStageStatusChanged;
            _componentUpdateFlow.ProgressChanged += OnProgressChanged;
        }


        public void Start()
        {
            _componentUpdateFlow!.Start();
        }


        private void StartUIUpdateScheduler()
        {
            // 启动进度条UI更新调度器
            _progressUpdateScheduler.Start();
            // 启动速度UI更新调度器
            _speedUpdateScheduler.Start();
        }

        private void StopUIUpdateScheduler()
        {
            // 暂停进度条UI更新调度器
            _progressUpdateScheduler.Stop();
            // 暂停速度UI更新调度器
            _speedUpdateScheduler.Stop();
        }

        /// <summary>
        /// Returns true after requesting shutdown, either when no flow is running or when the user
        /// confirms exit. Returns false when there is no window to ask from or when the user
        /// cancels.
        /// </summary>
        private bool HandleCloseEvent()
        {
            if (_componentUpdateFlow == null || !_componentUpdateFlow!.IsRunning())
            {
                // 资源更新流程已经没有在运行了，可以直接退出
                System.Windows.Application.Current.Shutdown();
                return true;
            }

            // 资源更新流程正在运行，挂起流程，[可能存在竞态]
            KRTrackReportModule.KRTrackReport.Report(new KRTrackReportModule.KRTrackReport.TrackReportData(42012, "starter_webViewCheck_exe_quit", new Dictionary<string, object>()));
            // The flow is paused before the dialog, so no update work advances while the user
            // decides; this also stops the schedulers through PausedAction.
            _componentUpdateFlow?.Pause();

            // 弹框准备退出
            if (_componentUpdateWindow == null)
                return false;

            // The dialog result drives both branches below: true stops the flow and shuts down,
            // false resumes it.
            bool result = _componentUpdateWindow!.ShowExitDlg();
            if (result)
            {
                // 终止资源更新流程
                _componentUpdateFlow?.Stop();
                KRTrackReportModule.KRTrackReport.Report(new KRTrackReportModule.KRTrackReport.TrackReportData(42013, "starter_webViewCheck_exe_quit_confirm", new Dictionary<string, object>()));

                // 退出程序
                System.Windows.Application.Current.Shutdown();
                return result;
            }
            else
            {
                // 继续资源更新流程
                _componentUpdateFlow?.Resume();
                KRTrackReportModule.KRTrackReport.Report(new KRTrackReportModule.KRTrackReport.TrackReportData(42014, "starter_webViewCheck_exe_quit_cancel", new Dictionary<string, object>()));
                return result;
            }
        }

        /// <summary>
        /// Reports the error code and message from the flow's last result before clearing the shown
        /// error, so the report describes the failure being retried.
        /// </summary>
        private void HandleRetryEvent()
        {
            if (_componentUpdateFlow == null)
            {
                _logger.LogError("Worker is null");
                return;
            }

            // 上报失败重试
            KRTrackReportModule.KRTrackReport.Report(new KRTrackReportModule.KRTrackReport.TrackReportData(42012, "starter_webViewCheck_exe_fail_retry", new Dictionary<string, object>
            {
                ["starter_webViewCheck_error_code"] = _componentUpdateFlow.Result.Result,
                ["starter_webViewCheck_error_msg"] = GetReportMsg(_componentUpdateFlow.Result.Error)
            }));

            // 清理错误提示内容
            _viewModel?.ResetError();
            _componentUpdateFlow.Retry();
        }


        private void OnStageStatusChanged(object? sender, KRComponentUpdateStageStatusChangedEventArgs e)
        {
            // Invoke is synchronous, so the flow's calling thread waits until the UI has handled
            // the stage change.
            _dispatcher.Invoke(() =>
            {
                HandleStageStatusChanged(e);
            });
        }

        /// <summary>
        /// The cases are tested in order. CANCELED is only logged. FAILED is logged and, except at
        /// PRECHECK, reported and shown. FETCH/PROCESSING returns when _loaded is true. FINISH
        /// notifies the caller. Every other event makes sure the window exists and shows the
        /// progress view for its stage.
        /// </summary>
        private void HandleStageStatusChanged(KRComponentUpdateStageStatusChangedEventArgs e)
        {
            if (e.Status == KRComponentUpdateStageStatus.CANCELED)
            {
                // 流程执行取消
                _logger.LogWarning($"Component update flow canceled, e: {e}");
                return;
            }
            else if (e.Status == KRComponentUpdateStageStatus.FAILED)
            {
                // 更新失败
                _logger.LogWarning($"Component update flow failed, e: {e}");
                // A PRECHECK failure is only logged: it is not reported and no error is shown in
                // the window.
                if (e.Stage != KRComponentUpdateStage.PRECHECK)
                {
                    // 上报新框架下载失败
                    KRTrackReportModule.KRTrackReport.Report(new KRTrackReportModule.KRTrackReport.TrackReportData(42010, "starter_webViewCheck_exe_fail", new Dictionary<string, object>
                    {
                        ["starter_webViewCheck_error_code"] = e.Result.Result,
                        ["starter_webViewCheck_error_msg"] = GetReportMsg(e.Result.Error),
                        ["dev_err_msg"] = e.Result.Message ?? string.Empty
                    }));
                    HandleError(e.Result);
                }
                return;
            }
            else if (e.Stage == KRComponentUpdateStage.FETCH && e.Status == KRComponentUpdateStageStatus.PROCESSING)
            {
                // 显示UpdateWindow
                _logger.LogInformation($"Component info obtained successfully, UpdateWindow will be displayed, e: {e}");
                if (_loaded)
                {
                    return;
                }
            }

            // A FINISH event with any status other than SUCCESSFUL or SKIP returns without
            // invoking the callback.
            if (e.Stage == KRComponentUpdateStage.FINISH)
            {
                // 更新结束了，通知调用方
                _logger.LogInformation($"Component updated successfully, UpdateWindow will be closed, e: {e}");
                if (e.Status == KRComponentUpdateStageStatus.SUCCESSFUL)
                {
                    OnWebViewComponentUpdated?.Invoke(false);
                    return;
                }
                else if(e.Status == KRComponentUpdateStageStatus.SKIP)
                {
                    OnWebViewComponentUpdated?.Invoke(true);
                }
                return;
            }

            // The window is created the first time an event reaches this point, and is reused for
            // every later stage.
            if (_componentUpdateWindow == null)
            {
                _componentUpdateWindow = new KRUpdateWindow
                {
                    RetryBtnClickedHandler = HandleRetryEvent,
                    CloseWindowHandler = HandleCloseEvent,
                    Title = KRLanguageManager.Instance["WindowTitle"]
                };
                _componentUpdateWindow.Show();
                // The update window is shown before the main window is closed. With
                // OnLastWindowClose, closing the main window then does not end the application,
                // because the update window is still open.
                System.Windows.Application.Current.ShutdownMode = System.Windows.ShutdownMode.OnLastWindowClose;
                if (System.Windows.Application.Current.MainWindow is MainWindow)
                {
                    (System.Windows.Application.Current.MainWindow as MainWindow).SetForceShutdownOnClose(false);
                }

                System.Windows.Application.Current.MainWindow.Close();
            }
                

            // 其他步骤显示ProgressView
            KRMainViewModel viewModel = (KRMainViewModel)_componentUpdateWindow!.SwitchView(KRViewType.PROGRESS);
            // The stage is turned into a language key, which is then looked up. For example,
            // DOWNLOAD becomes "ResourceDownloading", and the localised text for that key is
            // shown.
            String stage = KRLanguageManager.Instance[UpdateStageToString(e.Stage)];

            // 这里不需要显示进度，所以只传入Stage
            KRProgressModelData data = new KRProgressModelData
            {
                Stage = stage
            };

            // 正在阶段是下载，显示进度和速度
            if (e.Stage == KRComponentUpdateStage.DOWNLOAD)
            {
                // Byte and speed converters are set only during DOWNLOAD. Every other stage clears
                // them and hides the detail view.
                viewModel.SpeedConverter = SpeedUnitConverter;
                viewModel.ProgressConverter = KRComponentUpdate.KRCommon.KRUtils.ByteConvert;
                _componentUpdateWindow.ShowProgressDetailView(true);
            }
            else
            {
                viewModel.SpeedConverter = null;
                viewModel.ProgressConverter = null;

                // 显示其他阶段
                _componentUpdateWindow.ShowProgressDetailView(false);
            }

            // 阶段开始时，进度置零
            if (e.Status == KRComponentUpdateStageStatus.PROCESSING)
            {
                // At the start of a stage, progress is set to 0 of 1 so the previous stage's
                // counts are not carried over. Other statuses leave Total and Current at their
                // defaults.
                data.Total = 1;
                data.Current = 0;
            }

            // The speed scheduler is reset on every stage change, so a speed from the previous
            // stage is not reused.
            _speedUpdateScheduler.Reset();
            viewModel.Update(data);
            // The scheduler handlers write to whichever view model is stored here, so they follow
            // the current stage's view.
            _viewModel = viewModel;
        }

        private void HandleError(KRResult result)
        {
            // The map is rebuilt on every call. An error with no entry in it makes the lookup
            // below throw KeyNotFoundException, which the catch logs, and no error text is shown.
            Dictionary<KRError, string> errorKeyMap = new Dictionary<KRError, string>
            {
                { KRError.REPLACE_FILE_ERROR, "ResReplaceFailedAndRetry"},
                { KRError.DECOMPRESS_FILE_ERROR, "ResDecompressFailedAndRetry"},
                { KRError.CHECK_FILE_MD5_FAILED, "ResVerifyFailedAndRetry"},
                { KRError.DISK_SPACE_INSUFFICIENT, "DiskSpaceInsufficient"},
                { KRError.NETWORK_ERROR, "FetchResFailed"},
                { KRError.FETCH_COMPONENT_CONFIG_ERROR, "FetchResFailed"},
                { KRError.UNAUTHORIZED_ACCESS, "UnauthorizedAccess"}
            };

            if (_componentUpdateWindow == null)
            {
                _logger.LogError("_componentUpdateWindow is null");
                return;
            }
            // The window switches to the progress view before the null check on result, so a null
            // result still leaves that view showing.
            KRMainViewModel viewModel = (KRMainViewModel)_componentUpdateWindow!.SwitchView(KRViewType.PROGRESS);
            _viewModel = viewModel;

            if (result == null)
            {
                _logger.LogError($"result is null");
                return;
            }
            try
            {
                // For example, NETWORK_ERROR with code 5 gives the "FetchResFailed" text followed
                // by the "ErrorTip" format filled with 5.
                string errorMessage = KRLanguageManager.Instance[errorKeyMap[result.Error]] + string.Format(KRLanguageManager.Instance["ErrorTip"], result.Result);
                viewModel.ShowError(errorMessage);
            }
            catch (Exception e)
            {
                _logger.LogError($"Failed to get message, key: {result.Error}, result: {e.HResult}, msg: {e.Message}");
            }
        }

        /// <summary>
        /// Maps an error to a fixed English message for the track report, independent of the UI
        /// language. Errors without a case map to "Other".
        /// </summary>
        private string GetReportMsg(KRError error)
        {
            switch (error)
            {
                case KRError.DECOMPRESS_FILE_ERROR:
                    {
                        return "Resource decompression failed";
                    }
                case KRError.CHECK_FILE_MD5_FAILED:
                    {
                        return "Resource verification failed";
                    }
                case KRError.DISK_SPACE_INSUFFICIENT:
                    {
                        return "Insufficient disk space";
                    }
                case KRError.NETWORK_ERROR:
                    {
                        return "Failed to obtain launcher resources";
                    }
                case KRError.UNAUTHORIZED_ACCESS:
                    {
                        return "Insufficient permissions";
                    }
                case KRError.FETCH_COMPONENT_CONFIG_ERROR:
                    {
                        return "Failed to obtain component config";
                    }
                default:
                    {
                        return "Other";
                    }
            }
        }


        /// <summary>
        /// FETCH and PRECHECK share one language key. Any other stage returns an empty key.
        /// </summary>
        private static string UpdateStageToString(KRComponentUpdateStage stage)
        {
            switch (stage)
            {
                case KRComponentUpdateStage.FETCH:
                    {
                        return "ResourcePrechecking";
                    }
                case KRComponentUpdateStage.PRECHECK:
                    {
                        return "ResourcePrechecking";
                    }
                case KRComponentUpdateStage.DOWNLOAD:
                    {
                        return "ResourceDownloading";
                    }
                case KRComponentUpdateStage.DECOMPRESS:
                    {
                        return "ResourceDecompressing";
                    }
                case KRComponentUpdateStage.VERIFICATION:
                    {
                        return "ResourceVerifying";
                    }
                case KRComponentUpdateStage.REPLACE:
                    {
                        return "ResourceReplaceing";
                    }
                default:
                    {
                        return "";
                    }
            }
        }

        private static string SpeedUnitConverter(long speed)
        {
            // For example, a speed value is passed to the same ByteConvert used for progress, and
            // "/s" is appended to its text.
            return KRComponentUpdate.KRCommon.KRUtils.ByteConvert(speed) + "/s";
        }

        /// <summary>
        /// Only the schedulers' fields are updated here; the view changes later, when the
        /// schedulers call their handlers.
        /// </summary>
        private void OnProgressChanged(object? sender, KRComponentUpdateProgressChangedEventArgs e)
        {
            _dispatcher.Invoke(() =>
            {
                _progressUpdateScheduler.Current = e.Current;
                _progressUpdateScheduler.Total = e.Total;
                _speedUpdateScheduler.CurrentProgress = e.Current;
            });
        }

        private void UpdateProgressView(long total, long current)
        {
            if (_viewModel == null)
            {
                return;
            }
            // The progress update carries -1 as its speed value alongside the new total and
            // current.
            KRProgressModelData data = new()
            {
                Total = total,
                Current = current,
                Speed = -1
            };
            _viewModel.Update(data);
        }

        private void UpdateSpeedView(long speed)
        {
            if (_viewModel == null)
            {
                return;
            }
            // The view model's own Total and Current are copied in, so a speed update leaves the
            // shown progress unchanged.
            KRProgressModelData data = new()
            {
                Total = _viewModel.Total,
                Current = _viewModel.Current,
                Speed = speed
            };
            _viewModel.Update(data);
        }
    }
}
