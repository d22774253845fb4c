/*
 * Runs the updater's WPF application. On startup it parses paired command-line arguments and sets
 * up encrypted logging, crash reporting and tracking. Only if the parameters validate does it
 * apply language, skin and font resources, create the main window and start a KRUpdateWorker.
 * Worker stage events are marshalled onto the UI thread, where they switch the window to the
 * progress view, hide it while finishing, show a localized error on failure, or launch the jumper
 * executable on success. Progress events only store the latest numbers in two schedulers, which
 * the worker's start, stop, pause and resume actions switch on and off. Close and retry requests
 * from the window drive the worker and emit tracking events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media;
using MineVanUpdater.KRCommon;
using MineVanUpdater.KREventArgs;
using MineVanUpdater.KRModel;
using MineVanUpdater.KRView;
using MineVanUpdater.SkinRes;
using MineVanUpdater.KRTrack;
using KRCrashReportModule;
using KRLogModule;
using KRTrackReportModule;
using PathUtils = KRSharedUtils.PathUtils;

namespace MineVanUpdater;

/// <summary>
/// App.xaml 的交互逻辑
/// </summary>
public partial class App : Application
{
    private static readonly string MAIN_WND_CLOSEBTN_BACKGROUND = "MainWndCloseBtnBackground";
    private static readonly string MSG_BOX_OK = "MsgBoxOK";
    private static readonly string MSG_BOX_CANCEL = "MsgBoxCancel";
    private static readonly string MSG_BOX_CLOSEBTN_BACKGROUND = "MsgBoxCloseBtnBackground";

    /// <summary>
    /// Maps each worker error to the language key of the message shown to the user, and several
    /// errors share the generic fetch-failure text. HandleError indexes this map directly, so an
    /// error without an entry throws there; the exception is caught and logged, and no message is
    /// shown.
    /// </summary>
    private static readonly Dictionary<KRError, string> ERROR_NAV_MAP = new()
    {
        { KRError.REPLACE_FILE_ERROR, "ResReplaceFailedAndRetry" },
        { KRError.DECOMPRESS_FILE_ERROR, "ResDecompressFailedAndRetry" },
        { KRError.CHECK_FILE_MD5_FAILED, "ResVerifyFailedAndRetry" },
        { KRError.DISK_SPACE_INSUFFICIENT, "DiskSpaceInsufficient" },
        { KRError.NETWORK_ERROR, "FetchResFailed" },
        { KRError.UNAUTHORIZED_ACCESS, "UnauthorizedAccess" },
        { KRError.UNKNOWN, "FetchResFailed" },
        { KRError.INTERNAL_ERROR, "FetchResFailed" },
        { KRError.UNSUPPORT_RANGE_DOWNLOAD, "FetchResFailed" },
        { KRError.FILE_CHECK_LIST_ERROR, "ResVerifyFailedAndRetry" },
    };

    /// <summary>
    /// Assigned only in OnStartup after the parameters validate, so it stays null when startup
    /// aborts; HandleCloseEvent and HandleRetryEvent check for that.
    /// </summary>
    internal KRUpdateWorker Worker { get; private set; } = null!;

    /// <summary>
    /// Stays the null logger until InitLogger runs, so anything logged before that point, including
    /// in ParseCommandLine, goes to this instance.
    /// </summary>
    private KRLogger _logger = KRNullLogger.Instance;
    /// <summary>
    /// Set by HandleStageStatusChanged or HandleError and read by the scheduler callbacks; until a
    /// progress view has been shown, those callbacks do nothing.
    /// </summary>
    private KRMainViewModel? _viewModel;

    private readonly KRProgressUIUpdateScheduler _progressUpdateScheduler;
    private readonly KRSpeedUIUpdateScheduler _speedUpdateScheduler;

    private KRAppParam? _appParam;

    public App()
    {
        InitializeComponent();

        // The schedulers are created once and bound to the view-update methods here; the worker's
        // actions later start and stop them, so the handlers must exist before the worker is
        // created.
        _progressUpdateScheduler = new KRProgressUIUpdateScheduler
        {
            UIUpdateHandler = UpdateProgressView
        };

        _speedUpdateScheduler = new KRSpeedUIUpdateScheduler
        {
            UIUpdateHandler = UpdateSpeedView
        };
    }

    private void OnStartup(object sender, StartupEventArgs e)
    {
        // Exception handlers are registered first so that failures during parsing or
        // initialization are also caught.
        RegisterAppExceptionEvent();

        _appParam = ParseCommandLine(e.Args);
        // The logger directory comes from the parsed parameters, so parsing has to happen before
        // the logger is initialized.
        InitLogger();
        KRCrashReport.SetLogger(_logger);

        if (_appParam?.CrashSightParam != null)
        {
            KRCrashReport.Init(_appParam.CrashSightParam.CrashServerUrl, _appParam.CrashSightParam.AppId, _appParam.CrashSightParam.Version, _appParam.CrashSightParam.UserId, _appParam.CrashSightParam.EnableDebug == "1", _appParam.CrashSightParam.Workspace);
            KRCrashReport.PrintLog(KRCrashReport.LogSeverity.Info, "KeyInfo", "App: MineVanUpdate");
            KRCrashReport.PrintLog(KRCrashReport.LogSeverity.Info, "KeyInfo", "SessionId: " + KRTrackReportEvent.SessionId);
            KRCrashReport.PrintLog(KRCrashReport.LogSeverity.Info, "KeyInfo", "DeviceName: " + KRTrackReportEvent.DeviceName);
            KRCrashReport.PrintLog(KRCrashReport.LogSeverity.Info, "KeyInfo", "Did: " + KRTrackReportEvent.Did);
            KRCrashReport.PrintLog(KRCrashReport.LogSeverity.Info, "KeyInfo", "Uuid: " + KRTrackReportEvent.Uuid);
            KRCrashReport.PrintLog(KRCrashReport.LogSeverity.Info, "KeyInfo", "WinUuid: " + KRTrackReportEvent.WinUuid);
            KRCrashReport.PrintLog(KRCrashReport.LogSeverity.Info, "KeyInfo", "FirstDiskSerialNum: " + KRTrackReportEvent.FirstDiskSerialNum);
        }

        // Tracking is initialized even when the parameters turn out to be invalid, so the
        // parse-failure event below can still be reported.
        KRTrackReport.Logger = _logger;
        KRTrackReport.Init(KRTrackReportEvent.ShushuAppId, KRTrackReportEvent.ShushuServerUrl, KRTrackReportEvent.ShushuAccountId,
                           KRTrackReportEvent.ShushuPublicKey, KRTrackReportEvent.ShushuDataBaseDirPath, KRTrackReportEvent.IxvetoDataAppId,
                           KRTrackReportEvent.IxvetoDataServerUrl, KRTrackReportEvent.IxvetoDataAccountId, KRTrackReportEvent.IxvetoDataPublicKey,
                           KRTrackReportEvent.IxvetoDataDataBaseDirPath, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!);

        // Startup aborts when there are no parameters, when UpdateParam is missing or fails
        // IsValid, or when the skin is unsupported; the window and the worker are then never
        // created.
        if (_appParam == null || _appParam.UpdateParam == null || !_appParam.UpdateParam.IsValid() || !KRResourceFactory.IsSupportedSkin(_appParam.Skin))
        {
            KRTrackReport.Report(new KRTrackReportEvent(40210, "starter_update_exe_fail", new()
            {
                ["update_error_code"] = KRError.PARSE_PARAMS_ERROR,
                ["starter_update_error_msg"] = "Failed to parse parameters"
            }));
            _logger.LogError("App param error");
            Current.Shutdown();
            return;
        }

        // The language is set before the window is built because the window title is read from
        // KRLanguageManager in the initializer below.
        SetLanguage(_appParam.Lang);

        IKRResource skin = KRResourceFactory.Create(_appParam.Skin);
        Current.Resources.MergedDictionaries.Add(skin.CreateResDict());
        // Without a font parameter, the system message font is stored under the same resource key,
        // so the key is always set.
        if (_appParam.Font != null)
        {
            AddFontToResource(_appParam.Font.Path, _appParam.Font.Name);
        }
        else
        {
            AddFontToResource(SystemFonts.MessageFontFamily!);
        }

        MainWindow window = new()
        {
            RetryBtnClickedHandler = HandleRetryEvent,
            CloseWindowHandler = HandleCloseEvent,
            Title = KRLanguageManager.Instance["WindowTitle"]
        };

        // Starting and resuming the worker turns the UI schedulers on, and stopping or pausing
        // turns them off, so progress refresh runs only while work is active.
        Worker = new KRUpdateWorker(_appParam.UpdateParam, _appParam.ExperimentParam)
        {
            StartedAction = StartUIUpdateScheduler,
            StopedAction = StopUIUpdateScheduler,
            PausedAction = StopUIUpdateScheduler,
            ResumedAction = StartUIUpdateScheduler,
        };
        Worker.StageStatusChanged += OnStageStatusChanged;
        Worker.ProgressChanged += OnProgressChanged;
        Worker.Start();
        MainWindow = window;
        window.Show();
    }

    private void RegisterAppExceptionEvent()
    {
        DispatcherUnhandledException += App_DispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
    }

    private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        _logger.LogError("app DispatcherUnhandledException", e.Exception);
        try
        {
            // A XAML parse error is not marked handled; it is reported and then falls through to
            // ExitClean. Every other exception is marked handled so the application keeps running.
            if (e.Exception is System.Windows.Markup.XamlParseException)
            {
                _logger.LogError("Catch can not handle exception type: {ExceptionType}", e.Exception.GetType().Name);
                KRCrashReport.ReportException(e.Exception, new Dictionary<string, string>() { { "from", "App_DispatcherUnhandledException" } }, "");
            }
            else
            {
                e.Handled = true;
                KRCrashReport.ReportException(e.Exception, new Dictionary<string, string>() { { "from", "App_DispatcherUnhandledException and can be handle" } }, "");
                return;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("throw new unhandled exception:", ex);

            KRCrashReport.ReportException(ex, new Dictionary<string, string>() { { "from", "App_DispatcherUnhandledException rethrow" } }, "");
        }
        ExitClean();
    }

    private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject may be something other than an Exception, in which case only the log
        // entry is written and no crash report is sent.
        Exception? exception = null;
        if (e.ExceptionObject is Exception ex)
        {
            exception = ex;
        }

        _logger.LogError("app CurrentDomain_UnhandledException, IsTerminating: {IsTerminating}", e.IsTerminating, exception);
        if (exception != null)
        {
            KRCrashReport.ReportException(exception, new Dictionary<string, string>() { { "from", "CurrentDomain_UnhandledException" }, { "IsTerminating", e.IsTerminating.ToString() } }, "");
        }
        if (e.IsTerminating)
        {
            // Cleanup runs only when the runtime is terminating, and it is invoked on the
            // dispatcher thread.
            Dispatcher.Invoke(() =>
            {
                ExitClean();
            });
        }
    }

    private void OnExit(object sender, ExitEventArgs e)
    {
        ExitClean();
    }

    private void InitLogger()
    {
        // The timestamp has second resolution, so each run writes to a new log file, for example
        // MineVanUpdater_ followed by date and time separated by underscores and hyphens.
        string timestamp = $"{DateTime.Now:yyyy-MM-dd_HH-mm-ss}";
        // Falls back to a relative "logs" directory when parameters are missing or have no LogDir.
        string logDir = _appParam?.LogDir ?? "logs";
        string baseName = $"MineVanUpdater_{timestamp}";
        KRLogConfig config = new()
        {
            LogFileBaseName = baseName,
            LogDir = logDir,
            EncryptEnabled = true,
            CryptoTransform = new KRLogUtility.LogEncryption()
        };

        KRLog.Init(config);
        _logger = KRLog.Factory.CreateLogger<App>();
    }

    /// <summary>
    /// Called from OnExit and from both exception handlers, so it can run more than once in a
    /// single process.
    /// </summary>
    private void ExitClean()
    {
        KRTrackReport.UnInit();
        KRLog.Close();
    }

    /// <summary>
    /// Tries three languages in order: the requested one, the current system culture, and finally
    /// zh-Hans. The first that KRLanguageManager accepts wins.
    /// </summary>
    private void SetLanguage(string? lang)
    {
        if (!string.IsNullOrEmpty(lang))
        {
            try
            {
                // An unknown culture name makes this constructor throw; the catch logs a warning
                // and moves on to the system culture.
                CultureInfo language = new(lang);
                if (KRLanguageManager.Instance.ChangeLanguage(language))
                {
                    return;
                }
                _logger.LogWarning("Unsupported lang: " + language.Name);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Failed to create cultureInfo by '" + lang + "'", ex);
            }
        }

        if (KRLanguageManager.Instance.ChangeLanguage(CultureInfo.CurrentCulture))
        {
            return;
        }

        _logger.LogWarning("Unsupported sys lang: " + CultureInfo.CurrentCulture.Name);

        // Fallback to the default language.
        string defaultLanguage = "zh-Hans";
        KRLanguageManager.Instance.ChangeLanguage(new CultureInfo(defaultLanguage));
    }

    private void OnStageStatusChanged(object? sender, KRUpdateStageStatusChangedEventArgs e)
    {
        // Blocks the raising thread until the UI thread has handled the stage change, so stage
        // handling stays in order relative to the worker.
        Dispatcher.Invoke(() => HandleStageStatusChanged(e));
    }

    private void HandleStageStatusChanged(KRUpdateStageStatusChangedEventArgs e)
    {
        // Cancellation makes no change to the UI; closing after a confirmed exit is handled in
        // HandleCloseEvent.
        if (e.Status == KRUpdateStageStatus.CANCELED)
        {
            return;
        }
        // A failed precheck returns here without reporting and without showing any error in the
        // window.
        if (e.Status == KRUpdateStageStatus.FAILED)
        {
            // prepare 阶段无需上报，由 launcher 统一上报。
            if (e.Stage != KRUpdateStage.PRECHECK)
            {
                KRTrackReport.Report(new KRTrackReportEvent(40210, "starter_update_exe_fail", new()
                {
                    ["update_error_code"] = e.Result.Result,
                    ["starter_update_error_msg"] = GetReportMsg(e.Result.Error),
                    ["dev_err_msg"] = e.Result.Message ?? string.Empty
                }));

                HandleError(e.Result);
            }
            return;
        }

        MainWindow window = (MainWindow)MainWindow!;
        // In the finishing stage the window is hidden but not closed; it is closed later in
        // OnUpdateFinished.
        if (e.Stage == KRUpdateStage.FINISHING)
        {
            window.Visibility = Visibility.Hidden;
            return;
        }

        if (e.Stage == KRUpdateStage.FINISHED && e.Status == KRUpdateStageStatus.SUCCESSFUL)
        {
            OnUpdateFinished();
            return;
        }

        // Any other stage, such as a success or progress in a non-final stage, switches to the
        // progress view and refreshes its stage caption.
        KRMainViewModel viewModel = (KRMainViewModel)window.SwitchView(KRViewType.PROGRESS)!;

        string stageText = KRLanguageManager.Instance[UpdateStageToString(e.Stage)];

        KRProgressModelData data = new()
        {
            Stage = stageText,
        };

        // Only the download stage shows byte-formatted sizes, speed and the detail panel; the
        // other stages clear the converters and hide the details.
        if (e.Stage == KRUpdateStage.DOWNLOAD)
        {
            viewModel.SpeedConverter = SpeedUnitConverter;
            viewModel.ProgressConverter = KRUtils.ByteConvert;
            window.ShowProgressDetailView(true);
        }
        else
        {
            viewModel.SpeedConverter = null;
            viewModel.ProgressConverter = null;
            window.ShowProgressDetailView(false);
        }

        if (e.Status == KRUpdateStageStatus.PROCESSING)
        {
            // A stage that has just started processing shows an empty bar as 0 of 1 until real
            // progress arrives.
            data.Total = 1;
            data.Current = 0;
        }

        // Resetting the speed scheduler keeps one stage's speed from carrying over into the next.
        _speedUpdateScheduler.Reset();

        viewModel.Update(data);

        // Stored so that the scheduler callbacks and HandleError update the view that is currently
        // shown.
        _viewModel = viewModel;
    }

    private void OnUpdateFinished()
    {
        if (_appParam == null || _appParam.UpdateParam == null)
        {
            MainWindow!.Close();
            return;
        }

        // The jumper's file name comes from this executable's metadata and is resolved inside
        // UnzipPath; for example, a name of X gives UnzipPath\X.exe.
        string? jumperAssemblyName = KRUtils.GetExeMetadata("JumperAssemblyName");
        if (jumperAssemblyName == null)
        {
            _logger.LogError("Failed to get metadata: JumperAssemblyName");
            MainWindow!.Close();
            return;
        }
        string launcherJumperExePath = Path.Combine(_appParam.UpdateParam.UnzipPath, jumperAssemblyName + ".exe");

        // A failure to update the desktop shortcut icon is only logged and does not stop the
        // jumper from being launched.
        try
        {
            KRUtils.UpdateShortcutIcon(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), launcherJumperExePath);
        }
        catch (Exception ex)
        {
            _logger.LogError("Failed to update shortcut icon", ex);
        }

        try
        {
            ProcessStartInfo startInfo = new(launcherJumperExePath);
            // --updateFrom is passed on only when it was given to this process; ArgumentList takes
            // care of quoting each value.
            if (_appParam.UpdateFrom != null)
            {
                startInfo.ArgumentList.Add("--updateFrom");
                startInfo.ArgumentList.Add(_appParam.UpdateFrom);
            }

            _logger.LogInformation("Create process: " + launcherJumperExePath + ", args: " + string.Join(' ', startInfo.ArgumentList));
            Process? process = Process.Start(startInfo);
            if (process == null)
            {
                _logger.LogError("Failed to start launcher jumper");
            }
            else if (!process.WaitForExit(TimeSpan.FromSeconds(1)))
            {
                _logger.LogError("Waiting for launcher jumper to exit timeout");
            }
            else
            {
                _logger.LogInformation($"jumper exit code: {process.ExitCode}");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Failed to start process", ex);
        }

        MainWindow!.Close();
    }

    private void OnProgressChanged(object? sender, KRProgressChangedEventArgs e)
    {
        // Queued asynchronously and only stores the latest figures; the schedulers decide when the
        // view is actually refreshed.
        Dispatcher.InvokeAsync(() =>
        {
            _progressUpdateScheduler.Current = e.Current;
            _progressUpdateScheduler.Total = e.Total;
            _speedUpdateScheduler.CurrentProgress = e.Current;
        });
    }

    /// <summary>
    /// Scheduler callback for progress changes; the -1 speed is left for the view model to
    /// interpret.
    /// </summary>
    private void UpdateProgressView(long total, long current)
    {
        if (_viewModel == null)
        {
            return;
        }
        KRProgressModelData data = new()
        {
            Total = total,
            Current = current,
            // 进度变化时不更新速度。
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

        // Total and current are copied back from the view model, so a speed-only refresh keeps the
        // progress bar where it was.
        KRProgressModelData data = new()
        {
            Total = _viewModel.Total,
            Current = _viewModel.Current,
            Speed = speed
        };
        _viewModel.Update(data);
    }

    private void HandleError(KRResult result)
    {
        MainWindow? window = (MainWindow?)MainWindow;
        if (window == null)
        {
            _logger.LogError("window is null");
            return;
        }

        if (result == null)
        {
            _logger.LogError("result is null");
            return;
        }

        // If a failure comes before any progress view has been shown, the view is created here so
        // the error has somewhere to appear.
        _viewModel ??= (KRMainViewModel)window.SwitchView(KRViewType.PROGRESS)!;

        try
        {
            // Combines the localized message for the error with the ErrorTip format filled in with
            // the numeric result, for example the replace-failed text followed by ErrorTip
            // formatted with that result code.
            string tips = $"{KRLanguageManager.Instance[ERROR_NAV_MAP[result.Error]]}{string.Format(KRLanguageManager.Instance["ErrorTip"], result.Result)}";
            _viewModel.ShowError(tips);
        }
        catch (Exception e)
        {
            _logger.LogError($"Failed to get message, key: {result.Error}, result: {e.HResult}, msg: {e.Message}");
        }
    }

    /// <summary>
    /// Returns true when no update is running or the user confirms exit. The worker is paused while
    /// the dialog is open, which also stops the UI schedulers.
    /// </summary>
    private bool HandleCloseEvent()
    {
        if (Worker == null || !Worker.IsRunning())
        {
            return true;
        }

        KRTrackReport.Report(new KRTrackReportEvent(40212, "starter_update_exe_quit", new()));
        Worker.Pause();
        bool isTerminate = ((MainWindow)MainWindow!).ShowExitDlg();
        if (!isTerminate)
        {
            // 取消退出，继续更新。
            Worker.Resume();
            KRTrackReport.Report(new KRTrackReportEvent(40214, "starter_update_exe_quit_cancel", new()));
            return isTerminate;
        }

        // On confirmation the worker is stopped before the close is allowed.
        Worker.Stop();
        KRTrackReport.Report(new KRTrackReportEvent(40213, "starter_update_exe_quit_confirm", new()));

        return isTerminate;
    }

    private void HandleRetryEvent()
    {
        if (Worker == null)
        {
            _logger.LogError("Worker is null");
            return;
        }

        // The error is cleared first; the retry event then reports the previous failure's code and
        // message from Worker.Result before Retry starts over.
        _viewModel?.ResetError();

        KRTrackReport.Report(new KRTrackReportEvent(40211, "starter_update_exe_fail_retry", new()
        {
            ["update_error_code"] = Worker.Result.Result,
            ["starter_update_error_msg"] = GetReportMsg(Worker.Result.Error)
        }));

        Worker.Retry();
    }

    private KRAppParam? ParseCommandLine(string[] args)
    {
        _logger.LogDebug("app agrv: " + string.Join(" ", args));
        // Any argument count of two or fewer is treated as missing parameters.
        if (args.Length <= 2)
        {
            _logger.LogError("app paramter error");
            return null;
        }

        Dictionary<string, string> dict = new();
        // Arguments are read as key/value pairs. A trailing key without a value maps to an empty
        // string, and for a repeated key the last value wins; for example, ["a","1","b"] gives
        // {a:"1", b:""}.
        for (int i = 0; i < args.Length; i += 2)
        {
            string key = args[i];
            string value = "";
            if (i + 1 < args.Length)
            {
                value = args[i + 1];
            }
            dict[key] = value;
        }
        try
        {
            // Exceptions from the parser are turned into a null result, which OnStartup treats as
            // invalid parameters.
            return KRAppParamParser.Parse(dict);
        }
        catch (Exception e)
        {
            _logger.LogError($"Failed to parse app param, result={e.HResult}, msg: {e.Message}");
            return null;
        }
    }

    private void AddFontToResource(string path, string name)
    {
        // An empty path or name falls back to the system message font.
        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(name))
        {
            AddFontToResource(SystemFonts.MessageFontFamily!);
            _logger.LogWarning("path or name is empty");
            return;
        }

        try
        {
            Uri uri = new(path);
            FontFamily fontFamily = new(PathUtils.Combine(uri.AbsoluteUri, name));
            AddFontToResource(fontFamily);
        }
        catch (Exception ex)
        {
            AddFontToResource(SystemFonts.MessageFontFamily!);
            _logger.LogWarning("Failed to set font, path: " + path + ", name: " + name, ex);
        }
    }

    private void AddFontToResource(FontFamily fontFamily)
    {
        // Both overloads end here, so CustomFont always holds either the requested family or the
        // system message font.
        Application.Current.Resources["CustomFont"] = fontFamily;
    }

    private static string UpdateStageToString(KRUpdateStage stage)
    {
        // Stages outside the five listed map to an empty string, which is then used as the
        // language key.
        return stage switch
        {
            KRUpdateStage.PRECHECK => "ResourcePrechecking",
            KRUpdateStage.DOWNLOAD => "ResourceDownloading",
            KRUpdateStage.DECOMPRESS => "ResourceDecompressing",
            KRUpdateStage.VERIFICATION => "ResourceVerifying",
            KRUpdateStage.REPLACE => "ResourceReplaceing",
            _ => "",
        };
    }

    private static string SpeedUnitConverter(long speed)
    {
        // Adds a per-second suffix to the byte-formatted speed; it is used only as the download
        // stage's speed converter.
        return $"{KRUtils.ByteConvert(speed)}/s";
    }

    private void StartUIUpdateScheduler()
    {
        _progressUpdateScheduler.Start();
        _speedUpdateScheduler.Start();
    }

    private void StopUIUpdateScheduler()
    {
        _progressUpdateScheduler.Stop();
        _speedUpdateScheduler.Stop();
    }

    /// <summary>
    /// Produces the fixed English message sent with tracking events. Errors not listed here,
    /// including REPLACE_FILE_ERROR and FILE_CHECK_LIST_ERROR, are reported as "Other".
    /// </summary>
    private string GetReportMsg(KRError error)
    {
        switch (error)
        {
            case KRError.DECOMPRESS_FILE_ERROR:
                return "Resource decompression failed";
            case KRError.CHECK_FILE_MD5_FAILED:
                return "Resource verification failed";
            case KRError.DISK_SPACE_INSUFFICIENT:
                return "Insufficient disk space";
            case KRError.NETWORK_ERROR:
                return "Failed to obtain launcher resources";
            case KRError.UNAUTHORIZED_ACCESS:
                return "Insufficient permissions";
            default:
                return "Other";
        }
    }
}
