using System.IO;
using System.Text.Json.Serialization;
using System.Windows;
using ICSharpCode.SharpZipLib.Zip;
using MineVan.KRConfig;
using MineVan.KRTrack;
using MineVan.KRWebView.EventAggregator;
using MineVan.KRWebView.ViewModel;
using MineVan.UI;
using KRLogModule;
using KRSharedUtils;
using KRTrackReportModule;
using KRUtils;
using Microsoft.Web.WebView2.Core;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Web.WebView2.Wpf;

namespace MineVan.KRWebView
{
    public partial class KRWebView
    {
        /// <summary>
        /// Success callback for InitializeWebViewAsync; it receives the browser version string of
        /// the environment that was created.
        /// </summary>
        public delegate void WebView2InitCompleted(string webView2Version);

        /// <summary>
        /// Signature of _needReInitWebViewCallback, which the init failure path and the
        /// process-failure handler call to move to the next runtime.
        /// </summary>
        private delegate void NeedReInitWebViewDelegate();

        /// <summary>
        /// Raised by OnWebViewLoadFinished both when a runtime starts and when retries run out, so
        /// listeners cannot tell success from failure by this event alone.
        /// </summary>
        public event Action WebViewLoadComplete;

        /// <summary>
        /// Host object exposed to page script, created in registerKRWebViewJSHandler for each
        /// initialized control.
        /// </summary>
        private KRWebViewJSHandler? _krWebViewJSHandler;

        private Dictionary<string, byte[]> _h5Resources = new Dictionary<string, byte[]>();

        /// <summary>
        /// URL passed to Navigate. CoreWebView2_WebResourceRequested compares requests against it
        /// to detect the entry page, so it must be set before navigation.
        /// </summary>
        private string _entryLocalResource = "";

        private const string _locaFileName = "krfeapp.dat";

        /// <summary>
        /// Archive entry served for the entry URL; its extension also chooses the text/html MIME
        /// type.
        /// </summary>
        private const string _h5EntryIndex = "index.html";

        /// <summary>
        /// Password set on the zip stream in ReadEncryptedZip.
        /// </summary>
        private const string _passWord = "ZIP_PASSWORD_PLACEHOLDER";

        private KRLogger _logger = KRLog.Factory.CreateLogger<KRWebView>();

        // Config
        private record WebView2InitConfig
        {
            /// <summary>
            /// Null means the system-installed WebView2 runtime; a path means the embedded runtime
            /// folder.
            /// </summary>
            [JsonPropertyName("webViewRunTimePath")]
            public required string? WebViewRunTimePath { get; init; }

            /// <summary>
            /// When true, InitializeWebViewAsync adds the --disable-gpu browser argument. Entries
            /// in the fallback list always set false, so only a saved file can bring true back.
            /// </summary>
            [JsonPropertyName("disableGpu")]
            public required bool DisableGpu { get; init; }

            /// <summary>
            /// Writes this config as JSON to webview_config.json in the launcher game cache folder,
            /// overwriting any earlier file. Errors are logged and not thrown, so a failed save
            /// never breaks startup.
            /// </summary>
            public void Save()
            {
                try
                {
                    var configFilePath = PathUtils.Normalize(
                        PathUtils.Combine(MineVanAppInfo.Get().LauncherGameCacheDirPath, "webview_config.json")
                    );
                    File.WriteAllText(configFilePath, JsonUtils.Serialize(this));
                }
                catch (Exception ex)
                {
                    s_logger.LogError("serialize webview config throw exception", exception: ex);
                }
            }

            /// <summary>
            /// Returns null when the file is missing, cannot be read or fails to parse. The
            /// constructor then falls back to the first entry of the list.
            /// </summary>
            public static WebView2InitConfig? Get()
            {
                try
                {
                    var configFilePath = PathUtils.Normalize(
                        PathUtils.Combine(MineVanAppInfo.Get().LauncherGameCacheDirPath, "webview_config.json")
                    );
                    if (!File.Exists(configFilePath))
                        return null;

                    return JsonUtils.Deserialize<WebView2InitConfig>(File.ReadAllText(configFilePath));
                }
                catch (Exception ex)
                {
                    s_logger.LogError("deserialize webview config throw exception", exception: ex);
                    return null;
                }
            }

            private static KRLogger s_logger = KRLog.Factory.CreateLogger<WebView2InitConfig>();
        }

        /// <summary>
        /// Fallback order for runtime attempts, indexed by retryTimes modulo its count. It holds
        /// the embedded runtime first when its folder exists, then the system runtime, so the count
        /// is 2 or 1.
        /// </summary>
        private List<WebView2InitConfig> _envConfigList = new List<WebView2InitConfig>();

        /// <summary>
        /// View model shared with the JS handler and set as DataContext;
        /// SwitchBackupWebViewRuntimeEnv resets its flows before each new attempt.
        /// </summary>
        private KRWebViewVM _krWebViewVM = new KRWebViewVM();

        public KRWebView()
        {
            InitializeComponent();

            DataContext = _krWebViewVM;

            this.Loaded += KRWebView_Loaded;

            // Wired before any initialization starts, because InitializeWebViewAsync invokes this
            // callback from its catch block.
            this._needReInitWebViewCallback = SwitchBackupWebViewRuntimeEnv;

            var appInfo = MineVanAppInfo.Get();
            string webViewRuntimePath = appInfo.LauncherWebViewRuntimePath;
            // Checked once here and passed to OnWebViewLoadFinished, where it decides whether the
            // app is asked to update the runtime component.
            _isEmbedWebViewRuntimeExist = Directory.Exists(webViewRuntimePath);
            if (!_isEmbedWebViewRuntimeExist)
            {
                _logger.LogWarning("webViewRuntimeFold not existed:" + webViewRuntimePath);
            }

            if (_isEmbedWebViewRuntimeExist)
            {
                _envConfigList.Add(new WebView2InitConfig
                {
                    WebViewRunTimePath = appInfo.LauncherWebViewRuntimePath,
                    DisableGpu = false
                });   
            }

            // The system runtime is always a fallback, so the list is never empty and the modulo
            // below never divides by zero.
            _envConfigList.Add(new WebView2InitConfig
            {
                WebViewRunTimePath = null,
                DisableGpu = false
            });

            var config = WebView2InitConfig.Get();
            // A saved config is reused only if it named a runtime path and the embedded folder
            // still exists. A saved system-runtime config (null path) is ignored here, and the
            // list is used instead.
            if (config?.WebViewRunTimePath != null && _isEmbedWebViewRuntimeExist)
            {
                // Rebuilt with the current embedded path, so only DisableGpu is taken from the
                // saved file.
                config = new WebView2InitConfig
                {
                    WebViewRunTimePath = appInfo.LauncherWebViewRuntimePath,
                    DisableGpu = config.DisableGpu
                };
                // Sets retryTimes to -1 so the first failure raises it to 0 and retries from list
                // entry 0. The saved config then does not use up one of the four allowed switches.
                // Example with both runtimes: saved, then 0 embedded, 1 system, 2 embedded, 3
                // system, then at 4 give up.
                retryTimes--;
                _logger.LogInformation("Find last success webview config: {webviewConfig}", config);
            }
            else
            {
                // retryTimes is 0 here, so this is always list entry 0: the embedded runtime if
                // present, otherwise the system runtime.
                config = _envConfigList[retryTimes % _envConfigList.Count];
            }

            KRTrackReport.Report(new KRTrackReport.TrackReportData((int)TrackID.启动器检测webview开始,
                "webViewCheck_begin", new Dictionary<string, object>()));
            // The callback saves the config that worked, so the next launch starts from it.
            InitializeWebViewAsync(config, (webView2Version) =>
            {
                config.Save();
                OnWebViewLoadFinished(_isEmbedWebViewRuntimeExist, true, webView2Version);
            });

            // Lets other parts of the app open a notification window through the event aggregator.
            KREventAggregator.Instance.SubscribeEvent(KREventAggregator.EVENT_SHOW_NOTIFY_WND, HandleShowNotifyWnd);

        }
        private NeedReInitWebViewDelegate? _needReInitWebViewCallback;

        private bool _isEmbedWebViewRuntimeExist = false;

        /// <summary>
        /// Count of runtime switches. It starts at 0, or -1 after the saved-config path, and only
        /// SwitchBackupWebViewRuntimeEnv increases it.
        /// </summary>
        private int retryTimes = 0;

        /// <summary>
        /// Once retryTimes reaches this, no further attempt is made. Without a saved config that
        /// allows four attempts in total (0 to 3); with one, five.
        /// </summary>
        private const int MAX_SWITCH_RUNTIME_TIMES = 4;

        /// <summary>
        /// Re-initialization path on failure. The old control has been disposed, so a new WebView2
        /// is created, added to MainGrid and initialized with the next list entry.
        /// </summary>
        private void SwitchBackupWebViewRuntimeEnv()
        {
            retryTimes++;
            if ((retryTimes >= MAX_SWITCH_RUNTIME_TIMES))
            {
                _logger.LogError("SwitchBackupWebViewRuntime over maximum retry times");
                // On giving up, listeners are still notified, with loaded false and an empty
                // version.
                OnWebViewLoadFinished(_isEmbedWebViewRuntimeExist, false, String.Empty);
                return;
            }

            _krWebViewVM?.ResetModelAllFlow();
            if (webView != null)
            {
                // Unhooks handlers and disposes the old control before removing it from the grid.
                UnInitWebView();
                MainGrid.Children.Remove(webView);
            }

            webView = new Microsoft.Web.WebView2.Wpf.WebView2
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment = System.Windows.VerticalAlignment.Stretch
            };

            MainGrid.Children.Add(webView);
            // Example with two entries: retryTimes 1 selects index 1 (system), 2 selects index 0
            // (embedded).
            var config = _envConfigList[retryTimes % _envConfigList.Count];
            InitializeWebViewAsync(config, (webView2Version) =>
            {
                config.Save();
                OnWebViewLoadFinished(_isEmbedWebViewRuntimeExist, true, webView2Version);
            });
        }

        /// <summary>
        /// Creates the environment, attaches it to the control, checks the resource archive, then
        /// hooks events and navigates. Any exception, including the timeouts below, triggers a
        /// runtime switch through _needReInitWebViewCallback. As async void, it returns to the
        /// caller at the first await.
        /// </summary>
        private async void InitializeWebViewAsync(WebView2InitConfig config, WebView2InitCompleted successCallback)
        {
            var webView2Version = "";
            try
            {
                // Without GPU disabling, null options leave the environment on its defaults.
                var options = config.DisableGpu
                    ? new CoreWebView2EnvironmentOptions(null, null, null, false, null)
                    {
                        AdditionalBrowserArguments = "--disable-gpu"
                    }
                    : null;

                KRTrackReport.Report(
                    new MineVan.KRTrack.KRTrackReportEvent(
                        (int)TrackID.webview2初始化,
                        "dev_webview2_init",
                        new Dictionary<string, object>
                        {
                            ["runtimePath"] = config.WebViewRunTimePath ?? "",
                            ["disableGpu"] = config.DisableGpu.ToString()
                        }
                    )
                );

                var mineVanConfig = MineVanConfig.Get();
                _logger.LogInformation(
                    $"Initialize WebView: " +
                    $"WebViewRunTimePath: {config.WebViewRunTimePath}, " +
                    $"DisableGpu: {config.DisableGpu}, " +
                    $"webViewUserDataDirPath: {mineVanConfig.LauncherWebViewUserDataDirPath}"
                );

                // WaitAsync throws a TimeoutException after 5 seconds. That sends the flow to the
                // catch block and on to the next runtime, though it does not stop the pending
                // creation itself.
                CoreWebView2Environment webViewEnv = await CoreWebView2Environment
                    .CreateAsync(config.WebViewRunTimePath,
                        mineVanConfig.LauncherWebViewUserDataDirPath, options)
                    .WaitAsync(TimeSpan.FromSeconds(5));
                // Recorded before EnsureCoreWebView2Async, so failure reports past this point
                // carry the version.
                webView2Version = webViewEnv.BrowserVersionString;
                _logger.LogInformation("WebView version: {WebViewVer}", webView2Version);

                KRTrackReport.Report(
                    new MineVan.KRTrack.KRTrackReportEvent(
                        (int)TrackID.webview2初始化环境创建完成,
                        "dev_webview2_envCreated",
                        new Dictionary<string, object>
                        {
                            ["runtimePath"] = config.WebViewRunTimePath ?? "",
                            ["disableGpu"] = config.DisableGpu.ToString(),
                            ["WebView2Version"] = webView2Version
                        }
                    )
                );

                // Binds the created environment to the control, with a 10-second limit.
                await webView.EnsureCoreWebView2Async(webViewEnv)
                    .WaitAsync(TimeSpan.FromSeconds(10));

                KRTrackReport.Report(
                    new MineVan.KRTrack.KRTrackReportEvent(
                        (int)TrackID.webview2初始化EnsureCoreWebView2完成,
                        "dev_webview2_ensureCoreWebView2Done",
                        new Dictionary<string, object>
                        {
                            ["runtimePath"] = config.WebViewRunTimePath ?? "",
                            ["disableGpu"] = config.DisableGpu.ToString(),
                            ["WebView2Version"] = webView2Version
                        }
                    )
                );


                webView.DefaultBackgroundColor = System.Drawing.Color.Transparent;

                // Runs before Navigate so the host object and the injected script are registered
                // ahead of the first page.
                registerKRWebViewJSHandler();

                string resFilePath = PathUtils.Normalize(
                    PathUtils.Combine(MineVanAppInfo.Get().ExeDirPath, _locaFileName));

                // Digest check on the archive. A failed check shows an error and closes the main
                // window, returning without calling the success callback or switching runtime.
                bool checkValid = checkfeappResValid(resFilePath, mineVanConfig.IsTestEnv);
                _logger.LogInformation($"filePath:{resFilePath},checkValid:{checkValid}, isTestEnv:{mineVanConfig.IsTestEnv}");
                if (!checkValid)
                {
                    MessageBox.Show("Failed to parse files. Please reinstall the app and try again.", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    Application.Current.MainWindow.Close();
                    return;
                }

                KRTrackReport.Report(new MineVan.KRTrack.KRTrackReportEvent((int)TrackID.启动器打开成功, "starter_open_succ", new Dictionary<string, object>
                {
                    ["WebView2Version"] = webView2Version,
                    ["runtimePath"] = config.WebViewRunTimePath ?? "",
                    ["disableGpu"] = config.DisableGpu.ToString()
                }));
                // Invoked once the control is ready and the archive has passed the check, before
                // resources are read and navigation starts. A later exception still reaches the
                // catch block and switches runtime.
                successCallback(webView2Version);

                // Must be filled before Navigate, since the entry page request is answered from
                // this dictionary.
                _h5Resources = ReadEncryptedZip(resFilePath, _passWord);
                webView.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                webView.CoreWebView2.WebResourceRequested += CoreWebView2_WebResourceRequested;

                webView.CoreWebView2.NavigationStarting += CoreWebView2_NavigationStarting;
                webView.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;
                webView.CoreWebView2.ProcessFailed += CoreWebView2_ProcessFailed;
                webView.CoreWebView2.NewWindowRequested += CoreWebView2_NewWindowRequested;

                webView.CoreWebView2InitializationCompleted += CoreWebView2_InitializationCompleted;

                webView.CoreWebView2.ContextMenuRequested += CoreWebView2_ContextMenuRequested;
                webView.PreviewKeyDown += WebView_PreviewKeyDown;

                // A stored zoom is applied only when getCacheZoomFactor returns a value; otherwise
                // the control keeps its own zoom.
                double? zoomFactor = getCacheZoomFactor();
                if (zoomFactor != null)
                {
                    webView.ZoomFactor = zoomFactor.Value;
                }

                var externalFrontendUrl = System.Environment.GetEnvironmentVariable("KR_FRONTEND_URL");
                if (!string.IsNullOrEmpty(externalFrontendUrl))
                {
                    _entryLocalResource = externalFrontendUrl;
                    _logger.LogInformation("Loading frontend from external URL: " + externalFrontendUrl);
                }
                else
                {
                    _entryLocalResource = $"file:///{_locaFileName}";
                }

                webView.CoreWebView2.Navigate(_entryLocalResource);

                KRTrackReport.Report(
                    new MineVan.KRTrack.KRTrackReportEvent(
                        (int)TrackID.webview2初始化完成,
                        "dev_webview2_initFinished",
                        new Dictionary<string, object>
                        {
                            ["runtimePath"] = config.WebViewRunTimePath ?? "",
                            ["disableGpu"] = config.DisableGpu.ToString(),
                            ["WebView2Version"] = webView2Version
                        }
                    )
                );
            }
            catch (Exception e)
            {
                _logger.LogError("Initialize WebView throw exception", exception: e);

                KRTrackReport.Report(
                    new MineVan.KRTrack.KRTrackReportEvent(
                        (int)TrackID.webview2初始化异常,
                        "dev_webview2_initException",
                        new Dictionary<string, object>
                        {
                            ["code"] = e.HResult,
                            ["msg"] = e.Message,
                            ["WebView2Version"] = webView2Version,
                            ["runtimePath"] = config.WebViewRunTimePath ?? "",
                            ["disableGpu"] = config.DisableGpu.ToString()
                        }
                    )
                );
                // Null-conditional invoke; the callback is set in the constructor, so it normally
                // runs SwitchBackupWebViewRuntimeEnv.
                _needReInitWebViewCallback?.Invoke();
            }
        }

        /// <summary>
        /// Mirror of the subscriptions made in InitializeWebViewAsync. Unhooking is skipped when
        /// the core was never created, but disposal happens regardless of errors there.
        /// </summary>
        private void UnInitWebView()
        {
            try
            {
                if (webView?.CoreWebView2 != null)
                {
                    webView.CoreWebView2.RemoveWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                    webView.CoreWebView2.WebResourceRequested -= CoreWebView2_WebResourceRequested;

                    webView.CoreWebView2.NavigationStarting -= CoreWebView2_NavigationStarting;
                    webView.CoreWebView2.NavigationCompleted -= CoreWebView2_NavigationCompleted;
                    webView.CoreWebView2.ProcessFailed -= CoreWebView2_ProcessFailed;
                    webView.CoreWebView2.NewWindowRequested -= CoreWebView2_NewWindowRequested;

                    webView.CoreWebView2InitializationCompleted -= CoreWebView2_InitializationCompleted;

                    webView.CoreWebView2.ContextMenuRequested -= CoreWebView2_ContextMenuRequested;
                    webView.PreviewKeyDown -= WebView_PreviewKeyDown;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("UnInitWebView throw exception", exception: ex);
            }
            
            webView?.Dispose();
        }

        /// <summary>
        /// 获取缓存的网页缩放因子.
        /// </summary>
        /// <returns>缩放因子, 可能为 null.</returns>
        private double? getCacheZoomFactor()
        {
            // Stays null on a missing file and on every failure path, so callers keep the default
            // zoom.
            double? zoomFactor = null;
            try
            {
                var filePath = PathUtils.Normalize(
                    PathUtils.Combine(MineVanAppInfo.Get().LauncherGameCacheDirPath, "webview_compat.bin"));
                if (File.Exists(filePath))
                {
                    byte[]? encryptedData = File.ReadAllBytes(filePath);
                    if (encryptedData == null || encryptedData.Length == 0)
                    {
                        _logger.LogError("The file " + filePath + " is empty.");
                        return null;
                    }

                    // The file is stored XOR-transformed with a fixed key; the decoded bytes are
                    // read as UTF-8 JSON.
                    var decryptedData = KRByteUtils.Xor(encryptedData, 99);
                    if (decryptedData == null)
                    {
                        throw new Exception("KRByteUtils.Xor return null");
                    }

                    var zoomFactorObj = JsonUtils.Deserialize<KRZoomFactor>(System.Text.Encoding.UTF8.GetString(decryptedData));
                    if (zoomFactorObj == null)
                    {
                        _logger.LogError("Failed to parse zoom_factor.json file.");
                        return null;
                    }

                    // The magic code must match KRZoomFactor.MAGIC_CODE, so files of another
                    // layout are rejected.
                    if (zoomFactorObj.MagicCode != KRZoomFactor.MAGIC_CODE)
                    {
                        _logger.LogError("The zoom_factor.json file content is incorrect.");
                        return null;
                    }

                    // Zero is treated as invalid and not applied.
                    if (zoomFactorObj.ZoomFactor == 0)
                    {
                        _logger.LogError("The zoom_factor.json file zoomFactor is incorrect.");
                        return null;
                    }

                    zoomFactor = zoomFactorObj.ZoomFactor;
                }
            }
            catch (Exception e)
            {
                _logger.LogError("get zoom factor throw exception", exception: e);
            }

            return zoomFactor;
        }

        /// <summary>
        /// Returns false when the path is empty or the file is missing (reported as error_code -1),
        /// or when its MD5 digest differs from FeappMD5 in the config (error_code -2). In test
        /// environments only existence is checked.
        /// </summary>
        private bool checkfeappResValid(string strResFilePath, bool bTestEnv)
        {
            _logger.LogInformation("filePath:" + strResFilePath);
            if (string.IsNullOrEmpty(strResFilePath) || !File.Exists(strResFilePath))
            {
                KRTrackReport.Report(new MineVan.KRTrack.KRTrackReportEvent((int)TrackID.启动器打开失败, "starter_open_fail", new Dictionary<string, object>
                {
                    ["error_code"] = -1,
                    ["error_msg"] = "File not existed"
                }));
                return false;
            }

            if (bTestEnv)
            {
                return true;
            }

            MineVanConfig mineVanConfig = MineVanConfig.Get();

            var resFileMd5 = MD5Util.SafeGetFileMd5(strResFilePath);
            _logger.LogInformation("fileMD5:" + resFileMd5 + ", feappMD5:" + mineVanConfig.FeappMD5);
            // Case-insensitive, so uppercase and lowercase hex digests compare equal.
            if (resFileMd5.Equals(mineVanConfig.FeappMD5, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogInformation("checkfeappResValid success");
                return true;
            }

            KRTrackReport.Report(new MineVan.KRTrack.KRTrackReportEvent((int)TrackID.启动器打开失败, "starter_open_fail", new Dictionary<string, object>
            {
                ["error_code"] = -2,
                ["error_msg"] = "File is invalid"
            }));

            return false;
        }

        // webview 始终拦截 F5 / Ctrl+R 刷新.
        private void WebView_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            try
            {
                // Every key starts out swallowed, and only the exceptions below reach the page.
                // This blocks refresh keys and all other shortcuts.
                e.Handled = true;
                // Bitmask test, so Ctrl combined with other modifiers (e.g. Ctrl+Shift+C) also
                // counts.
                if ((e.KeyboardDevice.Modifiers & System.Windows.Input.ModifierKeys.Control) ==
                    System.Windows.Input.ModifierKeys.Control)
                {
                    // Copy, paste and select-all are kept working.
                    if (e.Key == System.Windows.Input.Key.C || e.Key == System.Windows.Input.Key.V ||
                        e.Key == System.Windows.Input.Key.A)
                    {
                        e.Handled = false;
                    }
                }

                // F12 is allowed only in test environments.
                if (MineVanConfig.Get().IsTestEnv)
                {
                    if (e.Key == System.Windows.Input.Key.F12)
                    {
                        e.Handled = false;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("WebView_PreviewKeyDown exception", exception: ex);
            }
        }

        private void CoreWebView2_ContextMenuRequested(object? sender, CoreWebView2ContextMenuRequestedEventArgs e)
        {
            // Marked handled without showing a menu of its own, so right-click shows no context
            // menu.
            e.Handled = true;
        }

        /// <summary>
        /// Exposes _krWebViewJSHandler to page script as a host object. It also injects
        /// window.kr_webview_client.kr_h5_call_client_async, which forwards a message to the host
        /// object's method of the same name. Failures are logged and reported but do not stop
        /// initialization.
        /// </summary>
        private void registerKRWebViewJSHandler()
        {
            try
            {
                _krWebViewJSHandler = new KRWebViewJSHandler { _webViewVM = _krWebViewVM };
                webView.CoreWebView2.AddHostObjectToScript("KRWebViewJSHandler", _krWebViewJSHandler);

                var result = webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(@"
                       window.kr_webview_client = {
                       kr_h5_call_client_async: function(message){
                           window.chrome.webview.hostObjects.KRWebViewJSHandler.kr_h5_call_client_async(message);
                      } };");
                _logger.LogInformation("result:" + result.ToString());
            }
            catch (Exception ex)
            {
                _logger.LogError("registerKRWebViewJSHandler:" + ex.ToString());
                KRTrackReport.Report(
                    new MineVan.KRTrack.KRTrackReportEvent(
                        (int)TrackID.注册事件到前端异常,
                        "dev_webview2_registerJSHandlerException",
                        new Dictionary<string, object>()
                    )
                );
            }
        }

        private void CoreWebView2_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
        }

        /// <summary>
        /// Every failure kind is logged and reported. Only an exit of the browser process triggers
        /// a runtime switch, because the control cannot recover without a new environment.
        /// </summary>
        private void CoreWebView2_ProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
        {
            _logger.LogError(
                $"CoreWebView2_ProcessFailed, reason:{e.Reason}, {e.ProcessFailedKind},ProcessDescription:{e.ProcessDescription}");

            KRTrackReport.Report(
                new MineVan.KRTrack.KRTrackReportEvent(
                    (int)TrackID.WebView生命周期事件,
                    "dev_webview2_ProcessFailed",
                    new Dictionary<string, object>
                    {
                        ["error_reason"] = e.Reason.ToString(),
                        ["error_processFailedKind"] = e.ProcessFailedKind.ToString(),
                        ["error_processDescription"] = e.ProcessDescription
                    }
                )
            );

            // Renderer or other process failures do not reach this branch.
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
            {
                _needReInitWebViewCallback?.Invoke();
            }
        }

        private void CoreWebView2_NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            try
            {
                _logger.LogInformation("CoreWebView2_NewWindowRequested");
            }
            catch (Exception ex)
            {
                _logger.LogError("CoreWebView2_NewWindowRequested:" + ex.ToString());
            }
        }

        private void CoreWebView2_InitializationCompleted(object? sender,
            CoreWebView2InitializationCompletedEventArgs e)
        {
            try
            {
                _logger.LogInformation("CoreWebView2_InitializationCompleted");
            }
            catch (Exception ex)
            {
                _logger.LogError("CoreWebView2_InitializationCompleted:" + ex.ToString());
            }
        }

        private void CoreWebView2_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
        {
            try
            {
                _logger.LogInformation("CoreWebView2_NavigationStarting");
            }
            catch (Exception ex)
            {
                _logger.LogError("CoreWebView2_NavigationStarting:" + ex.ToString());
            }
        }

        private void CoreWebView2_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            try
            {
                // Only logs the outcome; a failed navigation does not trigger a retry.
                if (e.IsSuccess)
                {
                    _logger.LogInformation("loaded successfully!");
                }
                else
                {
                    _logger.LogError(
                        $"fail to load, WebErrorStatus:{e.WebErrorStatus}, HttpStatusCode:{e.HttpStatusCode}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("CoreWebView2_NavigationCompleted:" + ex.ToString());
            }
        }

        // 解析 feapp.dat
        private System.Collections.Generic.Dictionary<string, byte[]> ReadEncryptedZip(string zipFilePath,
            string password)
        {
            // Entry names map to full file contents; a repeated name keeps the last copy. A
            // missing file yields an empty dictionary.
            var mapFilesInZip = new System.Collections.Generic.Dictionary<string, byte[]>();
            if (!File.Exists(zipFilePath))
            {
                return mapFilesInZip;
            }

            using FileStream fsInput = System.IO.File.OpenRead(zipFilePath);
            using ZipInputStream s = new ZipInputStream(fsInput);
            // Must be set before GetNextEntry so encrypted entries can be read.
            s.Password = password;
            try
            {
                ZipEntry theEntry;
                // Directory entries are skipped. An exception is logged and the entries read so
                // far are still returned.
                while ((theEntry = s.GetNextEntry()) != null)
                {
                    if (!theEntry.IsDirectory)
                    {
                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            s.CopyTo(memoryStream);
                            mapFilesInZip[theEntry.Name] = memoryStream.ToArray();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError($"{e}");
            }

            return mapFilesInZip;
        }

        /// <summary>
        /// Maps a lowercased extension to a MIME type, e.g. "logo.PNG" gives ".png" and
        /// "image/png". No extension or an unknown one falls to application/octet-stream.
        /// </summary>
        private string GetMimeType(string fileName)
        {
            string extension = System.IO.Path.GetExtension(fileName)?.ToLower();
            switch (extension)
            {
                case ".html": return "text/html";
                case ".htm": return "text/html";
                case ".css": return "text/css";
                case ".js": return "application/javascript";
                case ".json": return "application/json";
                case ".xml": return "application/xml";
                case ".txt": return "text/plain";
                case ".png": return "image/png";
                case ".jpg": return "image/jpeg";
                case ".jpeg": return "image/jpeg";
                case ".gif": return "image/gif";
                case ".svg": return "image/svg+xml";
                case ".ico": return "image/x-icon";
                case ".bmp": return "image/bmp";
                case ".webp": return "image/webp";
                case ".mp4": return "video/mp4";
                case ".mp3": return "audio/mpeg";
                case ".wav": return "audio/wav";
                case ".ogg": return "audio/ogg";
                case ".pdf": return "application/pdf";
                case ".zip": return "application/zip";
                default: return "application/octet-stream"; // 通用二进制类型
            }
        }

        private void CoreWebView2_WebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            try
            {
                string requestUrl = e.Request.Uri;
                if (!requestUrl.StartsWith($"file:///"))
                {
                    return;
                }

                string requestFileName = string.Empty;
                string requestMimeType = string.Empty;
                // The entry URL names the .dat archive itself, so it is mapped to index.html and
                // typed by that name rather than by ".dat".
                if (requestUrl == _entryLocalResource)
                {
                    requestFileName = _h5EntryIndex;
                    requestMimeType = GetMimeType(_h5EntryIndex);
                }
                else
                {
                    requestMimeType = GetMimeType(requestUrl);
                    if (requestUrl.IndexOf($"file:///") != -1)
                    {
                        requestFileName = requestUrl.Substring($"file:///".Length);
                    }
                }

                if (!string.IsNullOrEmpty(requestFileName) && _h5Resources.ContainsKey(requestFileName))
                {
                    MemoryStream stream = new MemoryStream(_h5Resources[requestFileName]);
                    // Serves the archive bytes with status 200 and a single Content-Type header.
                    e.Response = webView.CoreWebView2.Environment.CreateWebResourceResponse(
                        stream, 200, "OK", $"Content-Type: {requestMimeType}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("CoreWebView2_WebResourceRequested:" + ex.ToString());
            }
        }

        private void KRWebView_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Publishes this instance to the controller singleton once the control is loaded.
                KRWebViewController.Instance._krWebView = this;
            }
            catch (Exception ex)
            {
                _logger.LogError("KRWebView_Loaded exception", exception: ex);
            }
        }

        private void HandleShowNotifyWnd(Dictionary<string, object>? mapData)
        {
            try
            {
                // Skipped entirely when the device check reports that environment.
                if (DeviceUtils.IsSteamDeckEnv())
                {
                    _logger.LogInformation(
                        $"Skip notify wnd in SteamDeck env, content:{mapData?.GetValueOrDefault("content")}");
                    return;
                }

                var notifyWindow = new KRNotifyWnd();
                if (mapData != null)
                {
                    // The indexer needs both keys. A missing key throws, and the catch block logs
                    // it without showing the window.
                    var content = mapData["content"].ToString() ?? "";
                    var gameName = mapData["gameName"].ToString() ?? "";
                    notifyWindow.SetNotifyWndText(content, gameName);
                }

                // Setting Topmost before Show and clearing it after brings the window to the front
                // without keeping it above other windows.
                notifyWindow.Topmost = true;
                notifyWindow.Show();
                notifyWindow.Topmost = false;
            }
            catch (Exception ex)
            {
                _logger.LogError("HandleShowNotifyWnd exception", exception: ex);
            }
        }

        private void OnWebViewLoadFinished(bool isEmbedWebViewRuntimeExist, bool loaded, string webView2Version)
        {
            WebViewLoadComplete?.Invoke();

            // With the embedded runtime present, nothing more is done. Otherwise the app is asked
            // to update the WebView2 component, passing whether loading worked and the version
            // (empty on failure).
            if (isEmbedWebViewRuntimeExist)
            {
                return;
            }

            KRTrackReport.Report(new KRTrackReport.TrackReportData((int)TrackID.启动器检测webview打开安装程序,
                "starter_webViewCheck_exe_open", new Dictionary<string, object>()));

            if (System.Windows.Application.Current is App app)
            {
                app.UpdateWebViewComponent(loaded, webView2Version);
            }
        }
    }
}
