/*
 * Runs application startup: it parses the command-line arguments, then initializes app info and
 * configuration from the launcher root directory, logging, registry entries, language, the
 * single-instance check, telemetry, resource dictionaries and the custom font, in an order where
 * later steps rely on earlier ones. Unhandled-exception handlers and the Exit handler route
 * shutdown through ExitClean, which reports an exit event, destroys patch executors, releases the
 * single-instance hold, uninitializes telemetry and closes the log. Shutting down with the
 * reserved exit code makes App_Exit relaunch the executable with the same arguments, which is how
 * Restart and the web view component update flow restart the process. Self-update check results
 * reach PostCheckUpdateResultHandleEvent, which schedules stale-version cleanup once per App
 * instance and, when an update is offered, shows a reminder dialog on the UI thread whose actions
 * check disk space, run the updater and close the main window.
 */
using MineVan.KRConfig;
using MineVan.KRCps;
using KRException;
using MineVan.KRLanguageSettings;
using MineVan.KRResources.Patch;
using MineVan.KRSelfUpdate;
using MineVan.KRSelfUpdate.Model;
using MineVan.KRSelfUpdate.View;
using MineVan.KRSingleInstance;
using MineVan.KRTrack;
using MineVan.KRUtils;
using MineVan.KRWebView;
using MineVan.MineVanSettings;
using MineVan.SkinRes;
using MineVan.UI.View;
using KRLogModule;
using KRSharedUtils;
using KRTrackReportModule;
using KRCrashReportModule;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Markup;
using KRUtils;

namespace MineVan
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App
    {
        // 从参数传入的配置，注意，这里只需要用到一些启动请求的参数，不直接获取为了方便测试
        private readonly struct CommandLine
        {
            /// <summary>
            /// Stays empty when no "--LauncherRootDir" value is given, and is passed as-is to
            /// MineVanAppInfo.Init.
            /// </summary>
            public readonly string LauncherRootDir = string.Empty;
            /// <summary>
            /// Holds the version given after "--updateFrom"; when absent it stays null, and
            /// CleanSpecifyResource then schedules nothing.
            /// </summary>
            public readonly string? UpdateFrom = null;
            // "--game <gameIdentity>"  "--game seed_origin" 游戏Id 支持本地 和 deeplink 参数
            public readonly string? GameIdentity = null;
            /// <summary>
            /// The unmodified argument array, kept for the startup log and for relaunching with
            /// identical arguments after a restart exit.
            /// </summary>
            public readonly string[] Args;
            private static string? ParseUrlGame(string arg)
            {
                // Surrounding double quotes are removed so a quoted URL still parses, while the
                // emptiness check below tests the untrimmed argument.
                var arg_trim = arg.Trim('\"');
                if (string.IsNullOrEmpty(arg) || !Uri.TryCreate(arg_trim, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Query))
                {
                    return null;
                }
                foreach (string pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    // An index of -1 (no '=') or 0 (an empty key such as "=x") means the pair has
                    // no usable key, so it is skipped.
                    int idx = pair.IndexOf('=');
                    if (idx <= 0)
                    {
                        continue;
                    }
                    string key = Uri.UnescapeDataString(pair[..idx]);
                    // The comparison is ordinal and case-sensitive, so "Game=x" or "GAME=x" is
                    // ignored.
                    if (!string.Equals(key, "game", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    // Everything after the first '=' is the value, so "game=a=b" yields "a=b".
                    string value = Uri.UnescapeDataString(pair[(idx + 1)..]);
                    return string.IsNullOrEmpty(value) ? null : value;
                }
                return null;
            }

            /// <summary>
            /// Scans the arguments left to right. A flag takes the next argument as its value only
            /// if one exists, so a trailing "--game" with nothing after it falls through to the URL
            /// branch. When a flag repeats, its last value wins.
            /// </summary>
            public CommandLine(string[] args)
            {
                Args = args;
                for (int i = 0; i < Args.Length; i++)
                {
                    if (args[i] == "--LauncherRootDir" && i + 1 < args.Length)
                    {
                        ++i; LauncherRootDir = args[i];
                    }
                    else if (args[i] == "--updateFrom" && i + 1 < args.Length)
                    {
                        ++i;
                        UpdateFrom = args[i];
                    }
                    else if (args[i] == "--game" && i + 1 < args.Length)
                    {
                        ++i;
                        // An explicit "--game" overwrites any identity taken earlier from a URL
                        // argument, whatever the order of the arguments.
                        GameIdentity = args[i];
                    }
                    else
                    {
                        // 从URL协议的 game 参数读取，只有游戏参数为空的时候才启用
                        GameIdentity ??= ParseUrlGame(args[i]);
                    }
                }
            }
        }

        /// <summary>
        /// The dictionary this factory creates is merged into the application resources during
        /// startup.
        /// </summary>
        private readonly IKRResource _resourceInst = KRResourceFactory.Create();
        /// <summary>
        /// Starts as KRNullLogger.Instance, so anything logged before InitLog goes to that
        /// instance; InitLog replaces it with a file logger.
        /// </summary>
        private KRLogger _logger = KRNullLogger.Instance;

        /// <summary>
        /// Set at the start of App_Startup; every reader uses null-conditional access, so the
        /// fields read as null if startup has not run.
        /// </summary>
        private CommandLine? _commandLineConfig;
        /// <summary>
        /// Restart shuts down with this code, and App_Exit relaunches the executable when it sees
        /// it.
        /// </summary>
        private const int EXIT_CODE_FOR_WEBVIEW_UPDATE = 10020;
        /// <summary>
        /// Keeps a reference to the running update manager after UpdateWebViewComponent returns.
        /// </summary>
        private KRWebViewComponentUpdateManager? _webViewComponentUpdateManager;
        /// <summary>
        /// Serializes InitCrashSight calls from different threads.
        /// </summary>
        private object _lockInitCsObject = new();

        /// <summary>
        /// Created on the first PopupUpdateDlg call and reused by later ones.
        /// </summary>
        private KRUpdateReminderDlg? _updateReminderDlg;
        /// <summary>
        /// Created in App_Startup; CheckUpdate dereferences it with the null-forgiving operator, so
        /// CheckUpdate must not run before startup.
        /// </summary>
        public KRSelfUpdater? SelfUpdater;
        /// <summary>
        /// Makes stale-version cleanup run at most once per App instance, even when several
        /// update-check results arrive; every branch of PostCheckUpdateResultHandleEvent sets it
        /// before scheduling cleanup.
        /// </summary>
        private bool _removeStaleVersionDirectoryAlreadyCalled;

        public App()
        {
            // Both handlers are attached in the constructor, so they are in place before WPF
            // raises Startup.
            Startup += App_Startup;
            Exit += App_Exit;
        }

        private void App_Startup(object sender, StartupEventArgs e)
        {
            // Registered first so that exceptions thrown by the rest of startup reach the handlers
            // below.
            RegisterAppExceptionEvent();

            // The command line is parsed first because its LauncherRootDir decides where
            // MineVanAppInfo and MineVanConfig read from.
            _commandLineConfig = new CommandLine(e.Args);

            // 初始化启动器配置
            MineVanAppInfo.Init(_commandLineConfig?.LauncherRootDir);
            MineVanConfig.Init();

            KRPlatformMigration.Execute(MineVanAppInfo.Get(), MineVanConfig.Get(), null);

            try
            {
                // _logger is still KRNullLogger.Instance here, because InitLog runs after this
                // block.
                KRShortcutIconStore.SyncAllIcons(MineVanConfig.Get(), MineVanAppInfo.Get().ExeAssetsDirPath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("SyncAllIcons throw exception", null, null, ex);
            }

            try
            {
                InitLog();
            }
            catch (Exception ex)
            {
                // Uses Trace because _logger may not have been replaced when InitLog fails.
                Trace.WriteLine($"InitLog throw exception: {ex.Message}");
            }

            // Each of these three helpers catches and logs its own exceptions, so a registry or
            // CPS failure does not stop startup.
            UpdateUninstallDisplayVersionIfNeeded();
            UpdateLauncherDeeplinkProtocolIfNeeded();
            FillCpsFieldsIfNeeded();

            // Created before the single-instance check, so a duplicate launch also constructs it
            // before exiting.
            SelfUpdater = new();

            try
            {
                // Runs before InitFont, which reads the selected language code again to pick a
                // language-specific font.
                SetLanguage();
            }
            catch (Exception ex)
            {
                _logger.LogError("SetLanguage throw exception", null, null, ex);
            }

            // If another instance is already running, this process exits here with code 0.
            // Resources, telemetry and the font are never set up, and because InitTrackReport has
            // not run, ExitClean's IsInit check skips the exit event.
            if (KRSingleInstance.KRSingleInstance.Instance.IsAlreadyRunning(_commandLineConfig?.GameIdentity))
            {
                _logger.LogInformation("IsAlreadyRunning, ready to exit");
                ExitClean(0);
                // Environment.Exit does not return, so the following return is never reached.
                Environment.Exit(0);
                return;
            }

            // When a later launch is handed to this running instance, the game identity it carries
            // is forwarded to the web view.
            KRSingleInstance.KRSingleInstance.Instance.OnNavigateToGame += (string gameIdentity) =>
            {
                // force navigate dashboard to game by player double click
                KRWebViewController.Instance.NotifyNavigateToGameByIdentity(gameIdentity);
            };
            if (!string.IsNullOrEmpty(_commandLineConfig?.GameIdentity))
            {
                // The game from the command line or URL is recorded as pending on the web view
                // controller rather than opened here.
                KRWebViewController.Instance.SetPendingNavigateGame(_commandLineConfig?.GameIdentity);
            }

            // Runs after the single-instance check, so a duplicate launch reports no open event.
            InitTrackReport();
            Current.Resources.MergedDictionaries.Add(_resourceInst.CreateResDict());

            // 加载更新器皮肤资源
            var updaterSkin = MineVanUpdater.SkinRes.KRResourceFactory.Create(KRUpdaterSkinResolver.Resolve());
            // In merged dictionaries a later entry wins on duplicate keys, so keys in the
            // _resourceInst dictionary added after this one override the same keys in the updater
            // skin.
            Current.Resources.MergedDictionaries.Add(updaterSkin.CreateResDict());
            Current.Resources.MergedDictionaries.Add(_resourceInst.CreateResDict());
            
            // 自定义字体
            InitFont();

            // 启动参数展示启动项选项时，会将启动项选项设为回默认值0，做一层兜底
            RemoveAutoStartIfOptionInvisible();
        }

        /// <summary>
        /// 在应用程序启动时调用此方法，确保崩溃监控工具在应用生命周期内可用。
        /// </summary>
        public void InitCrashSight()
        {
            // The lock serializes callers, but each call initializes crash reporting again,
            // because nothing checks for an earlier initialization.
            lock (_lockInitCsObject)
            {
                // Connection settings come from the "app" entry; the identifiers printed below are
                // attached to crash reports as key-info log lines.
                var crashSightConfig = KRCrashSightConfig.Get("app");
                KRCrashReport.Init(crashSightConfig.CrashServerUrl, crashSightConfig.AppId, crashSightConfig.Version, crashSightConfig.UserId, crashSightConfig.EnableDebug, crashSightConfig.Workspace);
                KRCrashReport.PrintLog(KRCrashReport.LogSeverity.Info, "KeyInfo", "App: MineVan");
                KRCrashReport.PrintLog(KRCrashReport.LogSeverity.Info, "KeyInfo", $"SessionId: {KRTrackReportEvent.SessionId}");
                KRCrashReport.PrintLog(KRCrashReport.LogSeverity.Info, "KeyInfo", $"DeviceName: {KRTrackReportEvent.DeviceName}");
                KRCrashReport.PrintLog(KRCrashReport.LogSeverity.Info, "KeyInfo", $"Did: {KRTrackReportEvent.Did}");
                KRCrashReport.PrintLog(KRCrashReport.LogSeverity.Info, "KeyInfo", $"Uuid: {KRTrackReportEvent.Uuid}");
                KRCrashReport.PrintLog(KRCrashReport.LogSeverity.Info, "KeyInfo", $"WinUuid: {KRTrackReportEvent.WinUuid}");
                KRCrashReport.PrintLog(KRCrashReport.LogSeverity.Info, "KeyInfo", $"FirstDiskSerialNum: {KRTrackReportEvent.FirstDiskSerialNum}");
                KRCrashReport.PrintLog(KRCrashReport.LogSeverity.Info, "KeyInfo", $"MainNetworkInterfaceAddress: {KRTrackReportEvent.MainNetworkInterfaceAddress}");
            }
        }

        /// <summary>
        /// The dispatcher handler covers exceptions on the UI thread, and the AppDomain handler
        /// covers exceptions from any thread that would otherwise go unhandled.
        /// </summary>
        private void RegisterAppExceptionEvent()
        {
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        /// <summary>
        /// Treats KRUnknownException and XamlParseException as fatal: it shows a reinstall message,
        /// reports the exception and runs ExitClean with its HResult, leaving e.Handled false. Any
        /// other exception is marked handled, reported, and the app keeps running. If reporting
        /// itself throws, the catch block shows the same message and runs ExitClean with that new
        /// exception's HResult.
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            _logger.LogError("app DispatcherUnhandledException", null, null, e.Exception);

            // Stays 0 only if no branch overwrites it; the fatal branch and the catch block both
            // replace it with an HResult.
            int exitCode = 0;
            try
            {
                if (e.Exception is KRUnknownException || e.Exception is XamlParseException)
                {
                    _logger.LogError("Catch can not handle exception type: {ExceptionType}", new object[] { e.Exception.GetType().Name });
                    exitCode = e.Exception.HResult;

                    MessageBox.Show("Failed to parse files. Please reinstall the app and try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);

                    KRCrashReport.PrintLog(KRCrashReport.LogSeverity.Info, "exception from", "App_DispatcherUnhandledException");
                    KRCrashReport.ReportException(e.Exception, new Dictionary<string, string> { { "from", "App_DispatcherUnhandledException" }}, "");
                }
                else
                {
                    // Handled is set before reporting, so if reporting throws, the original
                    // exception is already handled and the catch block decides the exit code.
                    e.Handled = true;
                    KRCrashReport.PrintLog(KRCrashReport.LogSeverity.Info, "exception from", "App_DispatcherUnhandledException and can be handle");
                    KRCrashReport.ReportException(e.Exception, new Dictionary<string, string> { { "from", "App_DispatcherUnhandledException and can be handle" } }, "");
                    return;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("throw new unhandled exception:", null, null, ex);
                exitCode = ex.HResult;

                MessageBox.Show("Failed to parse files. Please reinstall the app and try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);

                KRCrashReport.PrintLog(KRCrashReport.LogSeverity.Info, "exception from", "App_DispatcherUnhandledException rethrow");
                KRCrashReport.ReportException(ex, new Dictionary<string, string> { { "from", "App_DispatcherUnhandledException rethrow" } }, "");
            }

            // Reached only on the fatal path or after a reporting failure. ExitClean only cleans
            // up; it does not call Shutdown itself.
            ExitClean(exitCode);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception? ex = null;
            // ExceptionObject can be a non-Exception object; it is then logged with a null
            // exception and not sent to crash reporting.
            if (e.ExceptionObject is Exception exp)
            {
                ex = exp;
            }
            _logger.LogError("app CurrentDomain_UnhandledException, IsTerminating: {IsTerminating}", new object[] { e.IsTerminating }, null, ex);

            if (ex != null)
            {
                KRCrashReport.PrintLog(KRCrashReport.LogSeverity.Info, "exception from", $"CurrentDomain_UnhandledException, IsTerminating: {e.IsTerminating}");
                KRCrashReport.ReportException(ex, new Dictionary<string, string> { { "from", "CurrentDomain_UnhandledException" }, { "IsTerminating", e.IsTerminating.ToString() } }, "");
            }

            // Cleanup runs only when the runtime is terminating, with the exception's HResult, or
            // -1 when the object was not an Exception.
            if (e.IsTerminating)
            {
                // 不一定在wpf UI线程，需要切换到UI线程来执行
                Dispatcher.Invoke(() =>
                {
                    ExitClean(ex?.HResult ?? -1);
                });
            }
        }

        private void App_Exit(object sender, ExitEventArgs e)
        {
            _logger.LogInformation("Handle app exit with exit code: {exitCode}", new object[] { e.ApplicationExitCode });
            // Cleanup, including KRSingleInstance.Release, finishes before the relaunch below
            // starts a new process.
            ExitClean(e.ApplicationExitCode);

            if (e.ApplicationExitCode == EXIT_CODE_FOR_WEBVIEW_UPDATE)
            {
                string[]? args = _commandLineConfig?.Args;
                // Relaunches with the original arguments, or with none if the command line was
                // never parsed.
                Process.Start(new ProcessStartInfo(MineVanAppInfo.Get().ExePath, args ?? Array.Empty<string>()));
            }
        }

        /// <summary>
        /// Log file names come from the process start time in the pattern App_yyyy-MM-dd_HH-mm-ss,
        /// and entries are encrypted with KRLogUtility.LogEncryption.
        /// </summary>
        private void InitLog()
        {
            MineVanAppInfo launcherAppInfo = MineVanAppInfo.Get();
            MineVanConfig launcherConfig = MineVanConfig.Get();
            KRLog.Init(new KRLogConfig
            {
                LogFileBaseName = $"App_{launcherAppInfo.StartTime:yyyy-MM-dd_HH-mm-ss}",
                LogDir = launcherConfig.LogDirPath,
                EncryptEnabled = true,
                CryptoTransform = new KRLogUtility.LogEncryption()
            });
            // From here on, _logger writes to the file log; earlier calls went to the null logger.
            _logger = KRLog.Factory.CreateLogger<App>();
            _logger.LogInformation("App start at {StartTime:O}, version: {Version}", new object[] { launcherAppInfo.StartTime, launcherAppInfo.Version });
            _logger.LogInformation("App pid: {ProcessId}, Command Line: {CommandLineArgs}", new object?[] { launcherAppInfo.ProcessId, _commandLineConfig?.Args });
            _logger.LogInformation("Working directory: {WorkingDirectory}", new object[] { launcherAppInfo.WorkingDirectoryPath });
            _logger.LogInformation("Exe Path: {ExePath}, Exe file version: {ExeFileVersion}", new object?[] { launcherAppInfo.ExePath, FileUtils.SafeGetFileVersionInfo(launcherAppInfo.ExePath)?.ProductVersion });
            _logger.LogInformation("Root Dir Path: {LauncherRootDirPath}", new object[] { launcherAppInfo.LauncherRootDirPath });
            _logger.LogInformation("Test env: {IsTestEnv}", new object[] { launcherConfig.IsTestEnv });
            _logger.LogInformation("Channel info: AppId: {AppId}", new object[] { launcherConfig.AppId });
            _logger.LogInformation("Launcher config: ExitAfterGameStarted: {ExitAfterGameStarted}", new object[] { launcherConfig.ExitAfterGameStarted });

            // init KRLogUtility and KRCrashReport first.
            KRLog.GlobalLogger = KRLog.Factory.CreateLogger("Global");
            // Helper modules get their own named loggers right after the factory exists, before
            // anything else calls them.
            KRLogUtility.Logger = KRLog.Factory.CreateLogger("KRLogUtility");
            KRCrashReport.SetLogger(KRLog.Factory.CreateLogger("KRCrashReport"));
            KRGameProcess.KRProcessScan.SetLogger(KRLog.Factory.CreateLogger("KRProcessScan"));

            // Log cleanup runs in the background with a 7-day age, a size limit of 100 * 1024 *
            // 1024 (100 MiB) and the "*.log" pattern; a failure is logged and sent as a telemetry
            // event.
            Task.Run(() =>
            {
                try
                {
                    KRLogUtility.ClearOutdatedLog(MineVanConfig.Get().LogDirPath, TimeSpan.FromDays(7), 100 * 1024 * 1024, "*.log");
                }
                catch (Exception ex)
                {
                    _logger.LogError("ClearOutdatedLog throw exception", null, null, ex);
                    KRTrackReport.Report(new KRTrackReportEvent(50001,
                        "dev_clear_log_exception",
                        new Dictionary<string, object>
                        {
                            { "code", ex.HResult },
                            { "message", ex.Message }
                        }));
                }
            });
        }

        /// <summary>
        /// Sets the telemetry logger before Init, initializes telemetry with the identifiers and
        /// server settings from KRTrackReportEvent plus the executable directory, reports an open
        /// event synchronously, then collects device information in the background.
        /// </summary>
        private void InitTrackReport()
        {
            // 初始化date report
            KRTrackReport.Logger = KRLog.Factory.CreateLogger("KRTrackReport");

            var launcherAppInfo = MineVanAppInfo.Get();
            MineVanConfig.Get();
            KRTrackReport.Init(
                KRTrackReportEvent.ShushuAppId,
                KRTrackReportEvent.ShushuServerUrl,
                KRTrackReportEvent.ShushuAccountId,
                KRTrackReportEvent.ShushuPublicKey,
                KRTrackReportEvent.ShushuDataBaseDirPath,
                KRTrackReportEvent.IxvetoDataAppId,
                KRTrackReportEvent.IxvetoDataServerUrl,
                KRTrackReportEvent.IxvetoDataAccountId,
                KRTrackReportEvent.IxvetoDataPublicKey,
                KRTrackReportEvent.IxvetoDataDataBaseDirPath,
                launcherAppInfo.ExeDirPath);
            KRTrackReport.Report(new KRTrackReportEvent(40100,
                "starter_open",
                new Dictionary<string, object>()));
            // Device queries run off the UI thread. Null results become "" or 0, and any exception
            // drops the device_info event with a warning.
            Task.Run(() =>
            {
                try
                {
                    KRTrackReport.Report(new KRTrackReportEvent(40108,
                        "device_info",
                        new Dictionary<string, object>
                        {
                            {"last_device_open_ts", (DeviceUtils.GetDeviceOpenTs()?.ToString() ?? "")},
                            {"last_os_update_ts", (DeviceUtils.GetLastOsUpdateTs()?.ToString() ?? "")},
                            {"cpu_hardware", (DeviceUtils.GetCpuName() ?? "")},
                            {"cpu_core", (DeviceUtils.GetCpuCore() ?? 0)},
                            {"ram", (DeviceUtils.GetTotalRam().ToString() ?? "0")},
                            {"rom", (DeviceUtils.GetSystemDriveTotalSpace().ToString() ?? "0")},
                            {"gpus", DeviceUtils.GetGpuNames()},
                        }));
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("report device info throw exception", null, null, ex);
                }
            });
        }

        /// <summary>
        /// 批量清理多个旧版本资源 - 清理当前启动器版本以外的所有版本
        /// </summary>
        /// <remarks>
        /// 这个方法会异步等待10秒后开始执行清理操作，目的是确保当前启动器进程已经
        /// 稳定运行，不会与旧版本的更新过程产生竞争条件。
        /// 只清理目录名符合版本号规范的目录。
        /// </remarks>
        private void CleanOldVersionResource()
        {
            // Only top-level directories under the launcher root are checked. A directory is
            // removed when its name passes VersionUtils.Verify and differs from the running
            // version, so newer versions are removed as well as older ones. For example, with
            // version 1.2.0 running and folders 1.1.9 and 1.2.0 present, only 1.1.9 goes to the
            // cleaner, provided Verify accepts it.
            Task.Run(() =>
            {
                Thread.Sleep(10000);

                var launcherAppInfo = MineVanAppInfo.Get();

                List<string> versionDirList = new();
                try
                {
                    // If enumeration fails, the list stays empty and nothing is removed.
                    string[] directories = Directory.GetDirectories(launcherAppInfo.LauncherRootDirPath, "*", SearchOption.TopDirectoryOnly);
                    versionDirList.AddRange(directories);
                }
                catch (Exception ex)
                {
                    _logger.LogError("Failed to enum path:" + launcherAppInfo.LauncherRootDirPath, null, null, ex);
                }

                foreach (string versionDirPath in versionDirList)
                {
                    string? versionDir = null;
                    try
                    {
                        // If the name cannot be read, versionDir stays null, the directory is
                        // skipped and the loop continues.
                        versionDir = Path.GetFileName(versionDirPath);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("Failed to get file name for path:" + versionDirPath, null, null, ex);
                    }

                    if (!string.IsNullOrEmpty(versionDir)
                        && VersionUtils.Verify(versionDir)
                        && VersionUtils.Compare(launcherAppInfo.Version, versionDir) != 0)
                    {
                        MineVanResourceCleaner.RemoveSpecifyVersionResource(versionDir);
                    }
                }
            });
        }

        /// <summary>
        /// 清理指定的旧版本资源
        /// </summary>
        /// <param name="version">需要清理的版本号</param>
        /// <remarks>
        /// 这个方法会异步等待10秒后开始执行删除操作，删除指定版本的资源。
        /// </remarks>
        private void CleanSpecifyResource(string? version)
        {
            // A null version, which means no "--updateFrom" argument, schedules nothing.
            if (version != null)
            {
                Task.Run(() =>
                {
                    Thread.Sleep(10000);
                    MineVanResourceCleaner.RemoveSpecifyVersionResource(version);
                });
            }
        }

        private void SetLanguage()
        {
            // Builds the culture from the saved language code; an unknown code makes the
            // CultureInfo constructor throw, and App_Startup catches that and logs it.
            CultureInfo cultureInfo = new CultureInfo(KRLanguage.Instance.getSelLanguageCode());
            KRLanguageManager.Instance.ChangeLanguage(cultureInfo);
        }

        /// <summary>
        /// Each cleanup step has its own try block, so one failure does not skip the others.
        /// Telemetry is uninitialized before the log is closed, so its last errors can still be
        /// logged; after KRLog.Close, only Trace is used.
        /// </summary>
        private void ExitClean(int exitCode)
        {
            try
            {
                // The exit event is sent only after InitTrackReport has run, which is never the
                // case on the duplicate-instance exit path.
                if (KRTrackReport.IsInit)
                {
                    KRTrackReport.Report(new KRTrackReportEvent(40107,
                        "starter_exit",
                        new Dictionary<string, object>
                        {
                            { "exit_code", exitCode }
                        }));
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("KRTrackReport throw exception", null, null, ex);
            }

            try
            {
                KRPatchExecutorFactory.DestroyAll(); // 清理更新器资源
            }
            catch (System.Exception ex)
            {
                _logger.LogError("clean KRPatchExecutorFactory throw exception", null, null, ex);
            }

            try
            {
                KRSingleInstance.KRSingleInstance.Release();
            }
            catch (System.Exception ex)
            {
                _logger.LogError("clean KRSingleInstance throw exception", null, null, ex);
            }

            // 退出Launcher，立即report上报
            try
            {
                // This sleep blocks the calling thread, which is the UI thread when called from
                // App_Exit or through Dispatcher.Invoke.
                Thread.Sleep(500);
                KRTrackReport.UnInit();
            }
            catch (System.Exception ex)
            {
                _logger.LogError("clean KRTrackReport throw exception", null, null, ex);
            }

            _logger.LogInformation("exit clean finished, exit code: {exitCode}", new object[] { exitCode });
            try
            {
                KRLog.Close();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("exit clean KRLog throw ex: " + ex.Message);
            }
        }

        /// <summary>
        /// Restarts the current application instance.
        /// </summary>
        public void Restart()
        {
            _logger.LogWarning("restart app");
            // The reserved exit code makes App_Exit start a new process with the same arguments.
            Shutdown(EXIT_CODE_FOR_WEBVIEW_UPDATE);
        }

        public void OnWebViewComponentUpdated(bool skipUpdate)
        {
            _logger.LogInformation("component update completed, ready to restart");
            // With skipUpdate true, the call only logs, and the app keeps running without a
            // restart.
            if (!skipUpdate)
            {
                Restart();
            }
        }

        public void UpdateWebViewComponent(bool loaded, string webView2Version)
        {
            _logger.LogInformation($"Enter component update flow, loaded:{loaded} webView2Version:{webView2Version}");
            // The manager receives the UI dispatcher and calls back into OnWebViewComponentUpdated
            // when its flow completes.
            _webViewComponentUpdateManager = new KRWebViewComponentUpdateManager(Dispatcher, loaded, webView2Version) { OnWebViewComponentUpdated = OnWebViewComponentUpdated };
            _webViewComponentUpdateManager.Start();
        }

        /// <summary>
        /// Always sets the "CustomFont" resource: to the system message font when metadata or the
        /// font file is missing or anything throws, otherwise to a comma-separated family list
        /// built from the font directory URI. The main family comes last and an optional
        /// language-specific family comes first, so WPF tries the language font before falling
        /// back.
        /// </summary>
        private void InitFont()
        {
            try
            {
                var fontPath = MineVanAppInfo.Get().FontFilePath;
                // 这是原始字体文件名称，可能带后缀
                var fontFileName = MineVanAppInfo.GetExeMetadata("FontFileName") ?? "";
                // 这是字体文件文件夹名称，要求不带后缀
                var fontFamilyName = MineVanAppInfo.GetExeMetadata("FontName") ?? "";
                // File existence is checked with the FontFileName metadata, while the family
                // reference uses the FontName metadata as a folder name under the font directory.
                if (string.IsNullOrEmpty(fontPath) || string.IsNullOrEmpty(fontFamilyName) || string.IsNullOrEmpty(fontFileName) || !Path.Exists(PathUtils.Combine(fontPath, fontFileName)))
                {
                    Current.Resources["CustomFont"] = SystemFonts.MessageFontFamily;
                    return;
                }

                var fontDirUri = new Uri(fontPath);
                var fontList = PathUtils.Combine(fontDirUri.AbsoluteUri, fontFamilyName);

                // 按语言拼接指定的字体
                var selectLanguage = KRLanguage.Instance.getSelLanguageCode();
                if (!string.IsNullOrEmpty(selectLanguage))
                {
                    // Language codes map to metadata keys by replacing '-' with '_', so "zh-CN"
                    // looks up "FontFileName_zh_CN" and "FontName_zh_CN".
                    var selectFontFileName = MineVanAppInfo.GetExeMetadata("FontFileName_" + selectLanguage.Replace('-', '_')) ?? "";
                    var selectFamilyName = MineVanAppInfo.GetExeMetadata("FontName_" + selectLanguage.Replace('-', '_')) ?? "";
                    if (!string.IsNullOrEmpty(selectFamilyName) && !string.IsNullOrEmpty(selectFontFileName) && Path.Exists(PathUtils.Combine(fontPath, selectFontFileName)))
                    {
                        // 将对应语言的字体放到最前面
                        fontList = PathUtils.Combine(fontDirUri.AbsoluteUri, selectFamilyName) + ", " + fontList;
                    }
                }

                _logger.LogInformation("fontList: " + fontList);
                // Add more font to list, first font family is the main font family
                // Reference
                // 1. https://learn.microsoft.com/en-us/dotnet/desktop/wpf/whats-new/samples#variable-font-support-in-wpf
                // 2. https://learn.microsoft.com/en-us/dotnet/desktop/wpf/text/wpf-font-selection-model?view=netframeworkdesktop-4.8#how-fonts-are-chosen-or-prioritized
                Current.Resources["CustomFont"] = new FontFamily(fontList);
            }
            catch (Exception ex)
            {
                Current.Resources["CustomFont"] = SystemFonts.MessageFontFamily;
                _logger.LogWarning("Failed to set font", null, null, ex);
            }
        }

        /// <summary>
        /// 删除启动项
        /// </summary>
        /// <remarks>
        /// 启动项选项不展示时，在启动时再次清理启动项
        /// </remarks>
        private void RemoveAutoStartIfOptionInvisible()
        {
            MineVanConfig launcherConfig = MineVanConfig.Get();
            // Acts only when ShowStartupOption is exactly the string "0"; any other value,
            // including an empty one, returns without changes.
            if (launcherConfig.ShowStartupOption != "0")
            {
                return;
            }

            string regName = launcherConfig.LauncherAutoStartRegName;

            // 默认游戏ID删除启动项（向前兼容）
            MineVanSettings.MineVanSettings launcherSettingsInstance = MineVanSettings.MineVanSettings.Instance;
            // The configured entry is disabled first; only its failure is logged.
            if (!launcherSettingsInstance.EnableLauncherAutoStart(false, regName, "", ""))
            {
                _logger.LogWarning("Failed to remove platform auto start register");
            }

            // 游戏ID_Res删除启动项
            foreach (KRGameConfig gameConfig in launcherConfig.GameConfigArray)
            {
                // Per-game entry names follow "MineVan_<GameId>_<ResId>", e.g. GameId 3 and
                // ResId 12 give "MineVan_3_12". A name equal to regName was already handled
                // above and is skipped. Per-game failures are not logged.
                string gameAutoStartRegName = "MineVan_" + gameConfig.GameId + "_" + gameConfig.ResId;
                if (gameAutoStartRegName != regName)
                {
                    launcherSettingsInstance.EnableLauncherAutoStart(false, gameAutoStartRegName, "", "");
                }
            }
        }

        private void UpdateUninstallDisplayVersionIfNeeded()
        {
            try
            {
                var launcherConfig = MineVanConfig.Get();
                var launcherAppInfo = MineVanAppInfo.Get();
                // Runs after InitLog, so errors passed to _logger here and in the next two helpers
                // reach the log file.
                KRUninstallRegistryHelper.TryUpdateDisplayVersionIfNewer(
                    launcherConfig.UninstallRegName,
                    launcherAppInfo.Version,
                    _logger);
            }
            catch (Exception ex)
            {
                _logger.LogError("Update uninstall DisplayVersion throw exception", null, null, ex);
            }
        }

        private void UpdateLauncherDeeplinkProtocolIfNeeded()
        {
            try
            {
                var launcherConfig = MineVanConfig.Get();
                var launcherAppInfo = MineVanAppInfo.Get();
                MineVanRegistryHelper.TryUpdateLauncherDeeplinkProtocol(
                    launcherConfig,
                    launcherAppInfo,
                    _logger);
            }
            catch (Exception ex)
            {
                _logger.LogError("Update launcher deeplink protocol throw exception", null, null, ex);
            }
        }

        // 填充CPS归因相关字段
        private void FillCpsFieldsIfNeeded()
        {
            try
            {
                KRCpsHelper.FillCpsFieldsIfNeeded();
            }
            catch (Exception ex)
            {
                _logger.LogError("FillCpsFieldsIfNeeded throw exception", null, null, ex);
            }
        }

        /// <summary>
        /// Handles a check result in three cases: no server config or dialog switch off, no update
        /// or no resource, and an update to offer. Each case schedules stale-version cleanup once
        /// per App instance. Only the third case shows the dialog.
        /// </summary>
        public void PostCheckUpdateResultHandleEvent(KRCheckUpdateResult result)
        {
            // Without server config, or with the switch at 0, only the version given by
            // "--updateFrom" is cleaned, and no dialog appears.
            if (result.ServerConfig == null || result.ServerConfig.NativeUpdateDialogSwitch == 0)
            {
                // 拿不到配置按照不更新走，执行清理逻辑
                if (!_removeStaleVersionDirectoryAlreadyCalled)
                {
                    _removeStaleVersionDirectoryAlreadyCalled = true;
                    CleanSpecifyResource(_commandLineConfig?.UpdateFrom);
                }
                _logger.LogInformation("ServerConfig is null or nativeUpdateDialogSwitch is disabled");
                return;
            }

            if (!result.NeedUpdate || result.Resource == null)
            {
                if (!_removeStaleVersionDirectoryAlreadyCalled)
                {
                    _removeStaleVersionDirectoryAlreadyCalled = true;
                    // 从更新过来的情况下会清理旧版本目录这一步已经被做了，就不需要再删除一次了
                    // 这里兼容异常或者跳过情况下没有清理旧版本目录的情况
                    if (result.ServerConfig.Experiment.UpdaterExperiment.EnableForceRemoveOldVersionDirectory)
                    {
                        CleanOldVersionResource();
                    }
                    else
                    {
                        CleanSpecifyResource(_commandLineConfig?.UpdateFrom);
                    }
                }

                _logger.LogInformation("Not need to update or resource is null");
                return;
            }

            if (!_removeStaleVersionDirectoryAlreadyCalled)
            {
                _removeStaleVersionDirectoryAlreadyCalled = true;
                CleanSpecifyResource(_commandLineConfig?.UpdateFrom);
            }

            // Posted to the dispatcher so the dialog is created on the UI thread, whatever thread
            // this callback runs on.
            Current.Dispatcher.InvokeAsync(() =>
            {
                PopupUpdateDlg(result.Resource);
            });
        }

        // 连续检查有时效性的最新资源
        public void CheckUpdate(int maxRequestTimes, TimeSpan singleRequestTimeout)
        {
            // Passes PostCheckUpdateResultHandleEvent as the callback that receives each check
            // result.
            SelfUpdater!.CheckUpdate(maxRequestTimes, singleRequestTimeout, PostCheckUpdateResultHandleEvent);
        }

        /// <summary>
        /// The dialog is reused across calls, and a second result returns early while the dialog is
        /// visible. Otherwise both actions are reassigned, so they capture this call's resource
        /// before Show.
        /// </summary>
        private void PopupUpdateDlg(MineVanResource resource)
        {
            MainWindow wnd = (MainWindow)Current.MainWindow;

            // 和Message dlg唯一区别是调用形式不一样
            _updateReminderDlg ??= new KRUpdateReminderDlg
            {
                Owner = wnd,
                ShowInTaskbar = false
            };

            if (_updateReminderDlg.Visibility == Visibility.Visible)
            {
                _logger.LogInformation("Update dlg already visible");
                return;
            }

            _updateReminderDlg.ExitLauncherAction = () =>
            {
                KRTrackReport.Report(new KRTrackReportEvent(40202,
                    "starter_update_quit",
                    new Dictionary<string, object>()
                    {
                        { "starter_targetVersion", resource.ResourceInfo.Version }
                    }));
                var tipDlg = new KRTipDlg(false)
                {
                    Owner = _updateReminderDlg,
                    ShowInTaskbar = false
                };
                tipDlg.SetConfirmButton(KRLanguageManager.Instance["Exit"]);
                tipDlg.SetCancelButton(KRLanguageManager.Instance["Cancel"]);
                // ShowDialog returns a nullable bool, and a null result counts as confirmation
                // here, so it also exits.
                if (tipDlg.ShowDialog().GetValueOrDefault(true))
                {
                    ExitApp();
                }
            };

            _updateReminderDlg.UpdateLauncherAction = () =>
            {
                KRTrackReport.Report(new KRTrackReportEvent(40201,
                    "starter_update_click",
                    new Dictionary<string, object>()
                    {
                        { "starter_targetVersion", resource.ResourceInfo.Version }
                    }));
                // Measures free space again on each retry, and stops without updating when the
                // user declines to retry.
                while (!IsDiskSpaceSufficientToUpdate(resource.ResourceInfo.Size, out var diskSize))
                {
                    if (AskUserToCleanDiskAndWhetherRetryUpdate(_updateReminderDlg, resource.ResourceInfo.Size, diskSize))
                    {
                        continue;
                    }
                    return;
                }

                // On NO_ERROR the main window closes; any other code is shown in a tip dialog
                // through the CommonErrorTip format.
                var errorCode = SelfUpdater!.ExecUpdate();

                if (errorCode == KRSelfUpdateError.NO_ERROR)
                {
                    ExitApp();
                    return;
                }

                _logger.LogInformation($"Failed to start launcher updater: {errorCode}");
                var tipDlg = new KRTipDlg(false)
                {
                    Owner = _updateReminderDlg,
                    ShowInTaskbar = false
                };
                tipDlg.SetConfirmButton(KRLanguageManager.Instance["Confirm"]);
                tipDlg.ContentLabel.Text = string.Format(KRLanguageManager.Instance["CommonErrorTip"], errorCode);
                tipDlg.ShowDialog();
            };

            var viewModel = new KRUpdateReminderViewModel();
            _updateReminderDlg.DataContext = viewModel;
            // Change logs are keyed by the selected language code; a missing or null entry shows
            // empty content.
            if (resource.ChangeLog.TryGetValue(KRLanguage.Instance.getSelLanguageCode(), out string? value))
            {
                viewModel.UpdateContent = value ?? "";
            }
            else
            {
                viewModel.UpdateContent = "";
            }
            KRTrackReport.Report(new KRTrackReportEvent(40200,
                "starter_update",
                new Dictionary<string, object>()
                {
                    { "starter_targetVersion", resource.ResourceInfo.Version }
                }));
            _updateReminderDlg.Show();
        }

        /// <summary>
        /// Returns true when the drive root cannot be found, when the free size is unknown (-1), or
        /// when free space is at least the resource size. For example, 500 free against 800
        /// required gives false, and 800 against 800 gives true. The first character of the root,
        /// such as 'C' from "C:\", is the drive passed to KRDiskUtils.
        /// </summary>
        private bool IsDiskSpaceSufficientToUpdate(long resourceSize, out long diskSize)
        {
            diskSize = -1;
            var path_root = Path.GetPathRoot(MineVanAppInfo.Get().ExeDirPath);
            if (string.IsNullOrEmpty(path_root))
            {
                _logger.LogError("Failed to get root path");
                return true; // 获取失败直接走更新，失败也没关系，底层更新会做磁盘检测
            }
            // A null result from KRDiskUtils becomes -1, which counts as sufficient space.
            diskSize = KRDiskUtils.DiskAvailableSize(path_root[0], out var err_msg) ?? -1;
            if (!string.IsNullOrEmpty(err_msg))
            {
                _logger.LogError($"Failed to get the available size of {path_root[0]}, msg = {err_msg}");
            }
            _logger.LogInformation($"disk size: {diskSize}, resource size: {resourceSize}");
            return diskSize == -1 || !(diskSize < resourceSize);
        }

        private bool AskUserToCleanDiskAndWhetherRetryUpdate(Window dlgOwner, long requiredSpace, long availableSpace)
        {
            var diskSpaceInsufficientTipDlg = new KRDiskSpaceInsufficientTipDlg
            {
                Owner = dlgOwner,
                ShowInTaskbar = false
            };
            var viewModel = new KRDiskSpaceInsufficientViewModel();
            diskSpaceInsufficientTipDlg.DataContext = viewModel;
            viewModel.SetRequiredDiskSpace(requiredSpace);
            viewModel.SetDiskAvailableSpace(availableSpace);

            var ret = diskSpaceInsufficientTipDlg.ShowDialog();
            // Retries only when the dialog returns true; false or null ends the update attempt.
            return ret.GetValueOrDefault();
        }

        private void ExitApp()
        {
            // The web view control is disposed only when its CoreWebView2 was created, then the
            // main window is closed.
            if (KRWebViewController.Instance._krWebView != null && KRWebViewController.Instance._krWebView.webView.CoreWebView2 is not null)
            {
                KRWebViewController.Instance._krWebView.webView.Dispose();
            }
            MainWindow.Close();
        }
    }
}
