/*
 * Connects the H5 page hosted in the web view to native launcher services. Each public On… handler
 * takes a KRH5CallClientModel whose Params holds JSON, acts on settings, resource update modules,
 * disks, processes or the shell, and answers through HandleCallBackDataToH5. That method posts a
 * JSON envelope carrying the request's cb_id and event_id back on the UI thread. Update, repair
 * and predownload requests are queued in KRTaskStack, and their execute and resume actions pass
 * version gates that may recheck first. Modules are kept per game and bundle in a shared
 * KRResUpdateModuleManager, and the last check state per module is cached here for later
 * fallbacks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using MineVan;
using MineVan.KRConfig;
using MineVan.KRLanguageSettings;
using MineVan.KRTrack;
using MineVan.KRUserPreferenceSettings;
using MineVan.KRWebView.Model;
using KRLogModule;
using KRResources;
using KRResources.Queue;
using KRSharedUtils;
using KRTrackReportModule;
using KRUtils;
using Windows.Win32.Foundation;
using Windows.Win32.System.Com;
using Windows.Win32.UI.Shell;
using static MineVan.KRConfig.KRGameInstallLocator;
using static KRUtils.DeviceUtils;

namespace MineVan.KRWebView
{
    /// <summary>
    /// One shared instance, reached through Instance, serves every H5 call. Its state is reused
    /// across requests: the module manager, the hosted web view, one pending navigation target and
    /// the per-module last check states. Replies are always pushed asynchronously, so no handler
    /// returns data directly.
    /// </summary>
    public class KRWebViewController{
        
        
        /// <summary>
        /// The factory runs only once. Instance reads Value in its own static initializer, so the
        /// controller is built when the type is first initialized, not on first use of Instance.
        /// </summary>
        private static Lazy<KRWebViewController> _lazyInstance = new Lazy<KRWebViewController>(() => new KRWebViewController());
        
        private KRLogger _logger = KRLog.Factory.CreateLogger<KRWebViewController>();

        /// <summary>
        /// Holds the KRResUpdateModule for each game and bundle. Handlers look modules up here so
        /// that a flow started by one request can be paused, resumed, stopped or reset by a later,
        /// separate request for the same game and bundle.
        /// </summary>
        private global::KRResources.KRResUpdateModuleManager _resUpdateModuleManager;
        
        /// <summary>
        /// A public field rather than a property. The timeout toast and the check callbacks post
        /// through it, so they reach the object built by the lazy factory.
        /// </summary>
        public static KRWebViewController Instance = _lazyInstance.Value;
        
        /// <summary>
        /// Never assigned in this class, so it stays null until the hosting code sets it. Every
        /// push to the page checks it before use.
        /// </summary>
        public KRWebView _krWebView;
        // Notify the sidebar to navigate to a specific game upon the next getLauncherSettings request.
        private string? _pendingNavigateGameIdentity;
        // Last successful checkupdate state per resource module, used by CheckLocalState fallback.
        private readonly ConcurrentDictionary<string, int> _checkupdateLastStates =
            new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Win32 SendMessage, used only by OnDragStart to send a title-bar press to the main
        /// window.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);
        
        /// <summary>
        /// Frees the mouse capture held by the web view control, so the title-bar press sent next
        /// can start a window move.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool ReleaseCapture();

        /// <summary>
        /// Non-client left button down. Paired with the HTCAPTION hit-test code, the system treats
        /// the press as one on the title bar and starts moving the window.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HTCAPTION = 0x2;
        /// <summary>
        /// HRESULT sent to the page by OnOpenDir when the screenshot folder is missing. unchecked
        /// lets this high-bit value be stored as a negative int.
        /// </summary>
        private const int HResultPathNotFound = unchecked((int)0x80070003);

        /// <summary>
        /// Preference keys shared by the settings read, write and report paths. The speed limit and
        /// its enabled switch are stored separately and are only combined by
        /// BuildEffectiveSpeedLimit.
        /// </summary>
        private const string PREF_KEY_SPEED_LIMIT = "speedLimit";
        private const string PREF_KEY_SPEED_LIMIT_ENABLED = "speedLimitEnabled";
        private const string PREF_KEY_CONTINUE_DOWNLOAD_DURING_GAME = "continueDownloadDuringGame";
        /// <summary>
        /// Preference holding the cached resources list as JSON. It is read to backfill the sidebar
        /// and to resolve install directories for device info.
        /// </summary>
        private const string PREF_KEY_RESOURCES = "resources";

        /// <summary>
        /// Codes sent to the page by OnGetSDKUserLauncherCache when the cache file is absent,
        /// unreadable or unparsable. Zero means none of these happened.
        /// </summary>
        private static readonly int CACHE_FILE_INEXISTENCE = 4097;
        private static readonly int CACHE_FILE_READ_ERROR = 4098;
        private static readonly int CACHE_FILE_PARSE_ERROR = 4099;
        
        /// <summary>
        /// Each constructed controller creates its own manager. Modules cached by one controller
        /// are not visible to another, including Instance.
        /// </summary>
        public KRWebViewController()
        {
            _resUpdateModuleManager = new global::KRResources.KRResUpdateModuleManager();
        }

        /// <summary>
        /// Normalizes the speed limit switch to "1" or "0". An explicit switch wins and only "1"
        /// counts as on, so "true" gives "0". When no switch was stored, a limit that parses as a
        /// number above zero counts as on. Examples: (null, "512") gives "1"; (null, "0") and
        /// (null, "abc") give "0"; ("1", null) gives "1".
        /// </summary>
        internal static string ResolveSpeedLimitEnabled(string? speedLimitEnabled, string? speedLimit)
        {
            if (speedLimitEnabled != null)
                return speedLimitEnabled == "1" ? "1" : "0";

            return double.TryParse(speedLimit, out var parsedLimit) && parsedLimit > 0 ? "1" : "0";
        }

        /// <summary>
        /// Returns the limit to apply: the stored limit when the switch resolves on, else "0". A
        /// null limit with the switch on also yields "0". Examples: ("2048", null) gives "2048";
        /// ("2048", "0") gives "0"; (null, "1") gives "0".
        /// </summary>
        internal static string BuildEffectiveSpeedLimit(string? speedLimit, string? speedLimitEnabled)
        {
            return ResolveSpeedLimitEnabled(speedLimitEnabled, speedLimit) == "1"
                ? speedLimit ?? "0"
                : "0";
        }

        /// <summary>
        /// Maps any switch text to "1" or "0". Only the exact text "1" is on, so null, "true" and
        /// "01" all become "0".
        /// </summary>
        internal static string NormalizeSwitchSettingValue(string? value)
        {
            return value == "1" ? "1" : "0";
        }

        /// <summary>
        /// Turns a before or after value for setting_status into JSON text. null becomes an empty
        /// string, not the text null.
        /// </summary>
        internal static string SerializeSettingStatusValue(object? value)
        {
            return value == null ? "" : JsonUtils.SafeSerialize(value);
        }

        /// <summary>
        /// Builds identities in the same [{gameIdentity: …}] form the page sends for sidebarGames,
        /// dropping null or empty ones. Before and after values in setting_status then compare in
        /// one shape.
        /// </summary>
        private static List<Dictionary<string, object>> BuildSidebarGamesSettingStatusValue(
            IEnumerable<string> gameIdentities)
        {
            return gameIdentities
                .Where(gi => !string.IsNullOrEmpty(gi))
                .Select(gi => new Dictionary<string, object> { ["gameIdentity"] = gi })
                .ToList();
        }

        /// <summary>
        /// Reads the saved sidebar order without touching disk or adding games. Each identity keeps
        /// its first position, and later duplicates are skipped using an ordinal, case-sensitive
        /// comparison. A null state or list gives an empty list.
        /// </summary>
        private static List<string> ReadSidebarGameIdentities(MineVan.KRConfig.KRPlatformUiState? uiState)
        {
            if (uiState?.SidebarGames == null)
                return new List<string>();

            var result = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in uiState.SidebarGames)
            {
                if (item == null || string.IsNullOrEmpty(item.GameIdentity))
                    continue;
                if (seen.Add(item.GameIdentity))
                    result.Add(item.GameIdentity);
            }
            return result;
        }

        /// <summary>
        /// Gives the limit currently in effect from stored preferences, as text. "0" is returned
        /// whenever the switch resolves off.
        /// </summary>
        internal static string ReadEffectiveSpeedLimitPreference()
        {
            var speedLimit = KRUserPreference.Instance.ReadUserPreference(PREF_KEY_SPEED_LIMIT);
            var speedLimitEnabled = KRUserPreference.Instance.ReadUserPreference(PREF_KEY_SPEED_LIMIT_ENABLED);
            return BuildEffectiveSpeedLimit(speedLimit, speedLimitEnabled);
        }

        /// <summary>
        /// 重置所有模块的所有流程状态
        /// </summary>
        public void ResetModelAllFlow()
        {
            // The task stack is cancelled before the modules are reset, so queued task actions and
            // module flows are cleared in the same call.
            KRTaskStack.Instance.CancelAll();
            var allResUpdateModule =  _resUpdateModuleManager.GetAllResUpdateModule();

            // Resets every cached module across all games and bundles, not only the module of the
            // current task.
            foreach (var resUpdateModule in allResUpdateModule.Values)
            {
                resUpdateModule.ResetAllFlow();
            }
        }


        /// <summary>
        /// 回调结果数据到H5
        /// </summary>
        public void HandleCallBackDataToH5(int code, KRH5CallClientModel modelData, string msg, Dictionary<string, object> data)
        {
            // Marshals onto the UI dispatcher. WebView2 calls must run on the thread that owns the
            // control, and callers include module callbacks and a timer. InvokeAsync returns at
            // once, so replies are queued in call order rather than sent synchronously.
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    // The page matches this envelope to its pending call. cb_id and event_id are
                    // echoed from the request, code and msg give the overall result, and data
                    // holds the handler payload. data may be null and is then serialized as JSON
                    // null.
                    Dictionary<string, object> resultDict = new Dictionary<string, object>
                    {
                        { "code", code },
                        { "cb_id", modelData.CbId },
                        { "event_id", modelData.EventId },
                        { "msg", msg },
                        { "data", data }
                    };

                    string resultStr = System.Text.Json.JsonSerializer.Serialize(resultDict);

                    // When the web view or its CoreWebView2 is not ready, the reply is dropped but
                    // still logged below.
                    if (_krWebView != null && _krWebView.webView.CoreWebView2 != null)
                    {
                        // Posted as a string message, so the page receives JSON text and must
                        // parse it itself.
                        _krWebView.webView.CoreWebView2.PostWebMessageAsString(resultStr);
                    }

                    _logger.LogInformation("CallbackDataToH5: " + resultStr);
                }
                catch (Exception ex)
                {
                    // Serialization failures, for example an object in data the serializer cannot
                    // write, end here. The page then gets no reply for that call.
                    _logger.LogError("CallBackDataToH5 exception, " + ex.ToString());
                }
            });

        }

        /// <summary>
        /// 客户端主动调用h5页面方法
        /// </summary>
        public void HandleClientCallH5JSFunction(Dictionary<string, object> mapData)
        {
            // Pushes an event the page did not request, such as a toast, a preemption prompt or a
            // navigation. It calls a page function instead of posting a web message.
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    if (mapData != null)
                    {
                        string mapStr = System.Text.Json.JsonSerializer.Serialize(mapData);
                        // The serialized map is placed inside a single-quoted JavaScript string
                        // and passed to kr_webview_web.kr_client_call_h5_async, which therefore
                        // receives text.
                        string jsStr = $"kr_webview_web.kr_client_call_h5_async('{mapStr}');";

                        if (_krWebView != null)
                        {
                            // The script result task is not awaited, so script errors are not
                            // observed here.
                            _krWebView.webView.CoreWebView2.ExecuteScriptAsync(jsStr);
                        }
                    }
                    else
                    {
                        _logger.LogError("mapData is null");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex.ToString() ?? "");
                }
            });

        }

        /// <summary>
        /// 获取gameId和bundleName
        /// </summary>
        private (string gameId, string bundleName) GetGameAndBundleInfo(KRH5CallClientModel modelData)
        {
            // Most handlers identify a module by these two values. A missing bundleName keeps
            // "default". A missing gameId yields an empty id, which GetOrCreateResUpdateModule
            // rejects. Values arrive as JsonElement, whose ToString gives the raw text, so
            // {"gameId": 12} gives "12" and {"gameId": "12"} gives "12" too.
            string gameId = "";
            string bundleName = "default";

            if (modelData != null && !string.IsNullOrEmpty(modelData.Params))
            {
                // Malformed Params throw JsonException here. The exception reaches the calling
                // handler, which may or may not catch it.
                var mapParams = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(modelData.Params);
                if (mapParams != null)
                {
                    if (mapParams.ContainsKey("gameId"))
                    {
                        gameId = mapParams["gameId"].ToString() ?? "";
                    }
                    if (mapParams.ContainsKey("bundleName"))
                    {
                        bundleName = mapParams["bundleName"].ToString() ?? "default";
                    }
                }
            }

            return (gameId, bundleName);
        }

        /// <summary>
        /// 获取用于setting_status磁盘信息检测的启动器安装路径
        /// </summary>
        private string GetLauncherInstallPathForSettingStatus()
        {
            // Prefers the configured launcher root. A blank value falls back to the running
            // executable's base directory, so the disk query always receives a path.
            string launcherInstallDirPath = MineVan.KRConfig.MineVanAppInfo.Get().LauncherRootDirPath;

            if (!string.IsNullOrWhiteSpace(launcherInstallDirPath))
            {
                return launcherInstallDirPath;
            }

            return AppContext.BaseDirectory;
        }

        /// <summary>
        /// 异步检测监听的设置项并上报setting_status
        /// </summary>
        private void ReportSettingStatus(Dictionary<string, object> mapPayLoad)
        {
            // mapPayLoad holds the before and after pairs collected by the caller. The disk type
            // of the launcher install drive is added, and the combined map is sent as one tracking
            // event.
            try
            {
                string launcherInstallDirPath = GetLauncherInstallPathForSettingStatus();

                // The query completes later through the callback. OnSetLauncherSettings has
                // already replied to the page by the time the report is sent.
                KRDiskUtils.GetPathDiskInfoAsync(launcherInstallDirPath, (diskInfo) =>
                {
                    try
                    {
                        string strDiskType = string.Empty;
                        // IsSSD is nullable. null means detection failed and is reported as
                        // "fail"; true is reported as "ssd" and false as "hdd".
                        if(diskInfo.IsSSD == null)
                        {
                            strDiskType = "fail";
                        }else if(diskInfo.IsSSD == true)
                        {
                            strDiskType = "ssd";
                        }else
                        {
                            strDiskType = "hdd";
                        }
                        // Copies the payload, so adding disk_properties leaves the caller's
                        // dictionary unchanged.
                        var mapParams = new Dictionary<string, object>(mapPayLoad)
                        {
                            ["disk_properties"] = strDiskType,
                        };
                        KRTrackReport.Report(new MineVan.KRTrack.KRTrackReportEvent(40804, "setting_status", mapParams));
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("HandleSetLauncherSettings report setting_status exception", null, null, ex);
                    }
                });
            }
            catch (Exception ex)
            {
                // Catches failures while starting the disk query. Failures inside the callback are
                // caught by the callback's own handler.
                _logger.LogError("HandleSetLauncherSettings report setting_status exception", null, null, ex);
            }
        }

        /// <summary>
        /// 格式化更新进度百分比
        /// </summary>
        private string FormatProgressPercent(KRUpdateProgressInfo? progressInfo)
        {
            // Renders percent text for the page with two decimals in the invariant culture. A
            // missing info or a total of zero or less gives "0". Equal sizes give exactly "100"
            // instead of "100.00". Examples: 1 of 3 gives "33.33"; 250 of 1000 gives "25.00".
            if (progressInfo == null || progressInfo.TotalSize <= 0)
            {
                return "0";
            }

            if (progressInfo.CompletedSize == progressInfo.TotalSize)
            {
                return "100";
            }

            // Multiplying by 100.0 forces floating-point division, so integer sizes such as 1 of 3
            // do not truncate to 0.
            return (progressInfo.CompletedSize * 100.0 / progressInfo.TotalSize).ToString("F2", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 窗口最小化
        /// </summary>
        public void OnMinimizedWindow(KRH5CallClientModel modelData)
        {
            // Only minimizes; the window keeps its taskbar button, unlike the hide branch of
            // OnCloseWindow. The page then gets a null success reply.
            Application.Current.MainWindow.WindowState = WindowState.Minimized;
            HandleCallBackDataToH5(0, modelData,"success", null);
        }

        /// <summary>
        /// 退出客户端
        /// </summary>
        public void ExitWebViewApp(){
            // Disposes the web view before closing the main window. The inner catch keeps a
            // dispose failure from preventing the close.
            try
            {
                try
                {
                    if (_krWebView != null && _krWebView.webView.CoreWebView2 != null)
                    {
                        _krWebView.webView.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError("KRWebViewVM", null, null, ex);
                }
                Application.Current.MainWindow.Close();

            }catch (Exception ex)
            {
                _logger.LogError(ex.ToString() ?? "");
            }
        }

        /// <summary>
        /// 解析最终生效的关闭行为：Steam Deck 环境一律按退出客户端处理，其余环境保持原行为。
        /// </summary>
        private static string ResolveEffectiveExitPreference()
        {
            // When IsSteamDeckEnv reports true, the close behavior is forced to "true" whatever
            // the stored preference says. Otherwise the stored "exit" value is returned unchanged,
            // and it may be null.
            return IsSteamDeckEnv() ? "true" : KRUserPreference.Instance.ReadUserPreference("exit");
        }

        /// <summary>
        /// 窗口关闭
        /// </summary>
        public void OnCloseWindow(KRH5CallClientModel modelData)
        {
            try
            {
                var exitPreference = ResolveEffectiveExitPreference();
                // Only the exact text "true" quits. A missing preference, "false" or "True" all
                // fall to the hide branch.
                if (exitPreference == "true") // 退出客户端
                {
                    ExitWebViewApp();
                }
                else // 点击X关闭客户端
                {
                    // Minimizing, removing the taskbar button and hiding together leave the
                    // launcher running with no visible window and no taskbar entry.
                    Application.Current.MainWindow.WindowState = WindowState.Minimized;
                    Application.Current.MainWindow.ShowInTaskbar = false;
                    Application.Current.MainWindow.Hide();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.ToString() ?? "");
            }
        }

        /// <summary>
        /// Builds the module cache key using the shared game + bundle identity format.
        /// </summary>
        private static string BuildCheckUpdateLastStateKey(string gameId, string bundleName)
        {
            // Blank bundle names map to "default", so a request without bundleName and one naming
            // "default" share the same cached state. With the case-insensitive dictionary, "HD"
            // and "hd" also share one slot.
            string normalizedBundleName = string.IsNullOrWhiteSpace(bundleName) ? "default" : bundleName;
            return global::KRResources.KRResUpdateModuleManager.BuildModuleKey(gameId, normalizedBundleName);
        }

        /// <summary>
        /// Reads the last successful checkUpdate exec state for one module.
        /// </summary>
        private int GetCheckUpdateLastState(string gameId, string bundleName)
        {
            // An empty gameId has no key and reads as 0, the same value returned for a module that
            // was never checked.
            if (string.IsNullOrEmpty(gameId))
            {
                return 0;
            }

            string cacheKey = BuildCheckUpdateLastStateKey(gameId, bundleName);
            return _checkupdateLastStates.TryGetValue(cacheKey, out int lastState) ? lastState : 0;
        }

        /// <summary>
        /// Updates the last successful checkUpdate exec state for one module.
        /// </summary>
        private void SetCheckUpdateLastState(string gameId, string bundleName, int state)
        {
            // Empty ids are ignored, so no state is ever stored under a key without a game.
            if (string.IsNullOrEmpty(gameId))
            {
                return;
            }

            string cacheKey = BuildCheckUpdateLastStateKey(gameId, bundleName);
            // Overwrites any earlier state. The ConcurrentDictionary indexer lets callbacks on
            // different threads write without locking, and the last writer wins.
            _checkupdateLastStates[cacheKey] = state;
        }

        /// <summary>
        /// Returns the cached module for the requested game and bundle, or creates a new one when the cache entry is missing.
        /// </summary>
        private KRResUpdateModule? GetOrCreateResUpdateModule(string gameId, string bundleName)
        {
            // An empty gameId is the only case here that yields null. Callers treat null as their
            // "params invalid" signal.
            if (string.IsNullOrEmpty(gameId))
            {
                return null;
            }

            // On a miss, a module is created and registered in the manager, so later lookups for
            // the same game and bundle return this same instance.
            KRResUpdateModule? resModule = _resUpdateModuleManager.GetResUpdateModule(gameId, bundleName);
            if (resModule == null)
            {
                resModule = _resUpdateModuleManager.CreateResUpdateModule(gameId, bundleName);
                _resUpdateModuleManager.SetResUpdateModule(gameId, bundleName, resModule);
            }
            return resModule;
        }

        /// <summary>
        /// 解析检查更新结果
        /// </summary>
        private Dictionary<string, object> ParseCheckUpdateResult(KRCheckUpdateResult kRResInfo, string gameId, string bundleName)
        {
            // Flattens a check result into the map the page expects. Whenever StateInfo is
            // present, its State is also cached as the module's last check state, even when Succ
            // is false. Sizes default to 0 and versions to empty text when their source is null.
            Dictionary<string, object> mapData = new Dictionary<string, object>();
            mapData["success"] = kRResInfo.Succ;

            if (kRResInfo.StateInfo != null)
            {
                int currentState = kRResInfo.StateInfo!.State;
                SetCheckUpdateLastState(gameId, bundleName, currentState);

                mapData["state"] = currentState;
                mapData["bundleName"] = kRResInfo.StateInfo!.BundleName;
                mapData["enablePreDownload"] = kRResInfo.StateInfo!.EnablePreDownload;
                mapData["preDownloadComplete"] = kRResInfo.StateInfo!.PreDownloadComplete;
                // Both keys carry IsFirstPreDownload, so the page receives the same flag under two
                // names.
                mapData["showPreDownloadRedDot"] = kRResInfo.StateInfo!.IsFirstPreDownload;
                mapData["isFirstPreDownload"] = kRResInfo.StateInfo!.IsFirstPreDownload;
                mapData["downloadSize"] = kRResInfo.StateInfo?.Size ?? 0L;
                mapData["unCompressSize"] = kRResInfo.StateInfo?.NeededSize ?? 0L;
                mapData["originSize"] = kRResInfo.StateInfo?.OriginSize ?? 0L;
                mapData["preDownloadSize"] = kRResInfo.StateInfo?.PreDownloadSize ?? 0L;
                mapData["preDownloadUnCompressSize"] = kRResInfo.StateInfo?.PreDownloadNeededSize ?? 0L;
                mapData["preDownloadOriginSize"] = kRResInfo.StateInfo?.PreDownloadOriginSize ?? 0L;
                mapData["newVersion"] = kRResInfo.StateInfo?.NewVersion ?? "";
                mapData["usingVersion"] = kRResInfo.StateInfo?.UsingVersion ?? "";
                mapData["preDownloadVersion"] = kRResInfo.StateInfo?.PreDownloadVersion ?? "";
                mapData["packageTypeInfo"] = kRResInfo.StateInfo!.PackageTypeInfo;
                mapData["packageSizes"] = kRResInfo.StateInfo!.PackageSizes;
                mapData["predownloadPackageSizes"] = kRResInfo.StateInfo!.PredownloadPackageSizes;
            }

            mapData["functionCode"] = kRResInfo.FunctionCode;
            mapData["errorCode"] = kRResInfo.ErrorCode;
            mapData["errorMessage"] = kRResInfo.ErrorMessage;

            // RHI config infos are sent as JSON text, not as a nested object. A null list is sent
            // as JSON null.
            if (kRResInfo.RHIConfigInfos != null)
            {
                mapData["rhiConfigInfos"] = System.Text.Json.JsonSerializer.Serialize(kRResInfo.RHIConfigInfos);
            }
            else
            {
                mapData["rhiConfigInfos"] = null!;
            }

            return mapData;
        }


        /// <summary>
        /// 检查游戏更新状态
        /// </summary>
        public void OnCheckUpdateStatus(KRH5CallClientModel modelData)
        {
            // Answers a check-update request in one of two modes. With useLocalState it only reads
            // local state, from the cached module or a new unregistered one. Otherwise it runs a
            // remote CheckUpdate on a fresh module, decides whether that module replaces the
            // cached one, and then reads local state from the selected module. With isFirst and an
            // installed version, a failed check is turned into ONLY_ENTER_GAME so the game can
            // still be started.
            bool bUseLocalState = false;
            bool tryEnterGame = false;
            bool bExistLocalVer = false;
            int timeoutInSeconds = 0;

            string gameId = "";
            string bundleName = "default";
            if (modelData != null && !string.IsNullOrEmpty(modelData.Params))
            {
                var mapParams = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(modelData.Params);
                if (mapParams != null && mapParams.ContainsKey("useLocalState"))
                {
                    // Convert.ToBoolean accepts only true or false text, in any case. A JSON
                    // boolean's JsonElement text is "True" or "False", so both booleans and
                    // "true"/"false" strings work, while other text such as "1" throws.
                    bUseLocalState = Convert.ToBoolean(mapParams["useLocalState"].ToString() ?? false.ToString());
                }
                if (mapParams != null && mapParams.ContainsKey("isFirst"))
                {
                    tryEnterGame = Convert.ToBoolean(mapParams["isFirst"].ToString() ?? false.ToString());
                }
                if (mapParams != null && mapParams.ContainsKey("timeout"))
                {
                    // Convert.ToInt32 on the raw text, so a fractional timeout such as 7.5 throws
                    // FormatException.
                    timeoutInSeconds = Convert.ToInt32(mapParams["timeout"].ToString() ?? "0");
                }
                if (mapParams != null && mapParams.ContainsKey("gameId"))
                {
                    gameId = mapParams["gameId"].ToString() ?? "";
                }
                if (mapParams != null && mapParams.ContainsKey("bundleName"))
                {
                    bundleName = mapParams["bundleName"].ToString() ?? "default";
                }
            }
            // No module can be addressed without a gameId, so the request is dropped without any
            // reply to the page.
            if (string.IsNullOrEmpty(gameId))
            {
                _logger.LogInformation("Error: GameId is Empty");
                return;
            }
            _logger.LogInformation($"OnCheckUpdateStatus useLocalState:{bUseLocalState}, bIsFirst:{tryEnterGame}, timeoutInSeconds:{timeoutInSeconds}");

            TimeSpan? effectiveTimeout = null;
            // isFirst is kept only when a version is installed, and then the remote check gets a
            // fixed 15 second timeout. Without an installed version tryEnterGame is cleared, so in
            // the remote path a first install never gets the ONLY_ENTER_GAME fallback.
            if (tryEnterGame)
            {
                // A throwaway module is created only to read the installed version. It is not
                // registered in the manager.
                var usingVersion = _resUpdateModuleManager.CreateResUpdateModule(gameId, bundleName).GetUsingVersion();
                if (!string.IsNullOrEmpty(usingVersion))
                {
                    bExistLocalVer = true;
                    effectiveTimeout = TimeSpan.FromSeconds(15);
                }
                else
                {
                    tryEnterGame = false;
                }
            }
            else
            {
                // Outside the isFirst case, a timeout parameter above zero is passed on. Zero or
                // less leaves effectiveTimeout null for CheckUpdate.
                if (timeoutInSeconds > 0)
                {
                    effectiveTimeout = TimeSpan.FromSeconds(timeoutInSeconds);
                }
            }
            // One-shot 15 second timer. If the remote check has not answered by then, HandleError
            // shows a networkRequestTimeout toast. System.Timers.Timer raises Elapsed on a pool
            // thread; the toast still reaches the page because it goes through the dispatcher.
            var showToastTimer = new System.Timers.Timer(TimeSpan.FromSeconds(15));
            showToastTimer.AutoReset = false;

            // Shows a timeout toast on the page through the kr_use_message event. It is used by
            // the timer and also when an isFirst check fails.
            void HandleError()
            {
                var mapPayLoad = new Dictionary<string, object>
                {
                    { "type", 1 },
                    { "content", "networkRequestTimeout" },
                    { "gameId", gameId },
                    { "bundleName", bundleName },
                };
                var mapShowToast = new Dictionary<string, object>
                {
                    { "event_id", "kr_use_message" },
                    { "params", mapPayLoad }
                };

                Instance.HandleClientCallH5JSFunction(mapShowToast);
            }

            showToastTimer.Elapsed += (sender, e) => { HandleError(); };

            if (!bUseLocalState)
            {
                // After the block above, bExistLocalVer is true exactly when tryEnterGame is. The
                // timer therefore runs only for requests without the isFirst fallback.
                if (!bExistLocalVer && !tryEnterGame)
                {
                    showToastTimer.Start();
                }
                // The check always runs on a new module, so the cached module and its running
                // flows stay untouched until the result shows a replacement is needed.
                var tmpNewModule = _resUpdateModuleManager.CreateResUpdateModule(gameId, bundleName);
                tmpNewModule?.CheckUpdate((kRResInfo) =>
                {
                    try
                    {
                        // Stops the toast when the check answered in time. If the timer already
                        // fired, the toast is showing and Enabled is already false.
                        if (showToastTimer.Enabled)
                        {
                            showToastTimer.Stop();
                        }
                        // Read before any replacement, so the log can tell whether a module
                        // existed before this check.
                        var previousResUpdateModule = _resUpdateModuleManager.GetResUpdateModule(gameId, bundleName);
                        // Install new module as shared cache when needed:
                        // - No existing module, or one that never checked; or
                        // - Error state 3 (need update direct download); or
                        // - First pre-download with pre-download enabled
                        if (kRResInfo.Succ)
                        {
                            var stateInfo = kRResInfo.StateInfo;
                            // The fresh module replaces the cache when there was none (or only one
                            // registered by GetOrCreateResUpdateModule before any check), when the
                            // state is 3, or on the first predownload with predownload enabled. In
                            // every other case the cached module and its flow state are kept.
                            if (stateInfo != null && (previousResUpdateModule?.GetGameServerConfig() == null || stateInfo.State == KRResState.UPDATE || (stateInfo.IsFirstPreDownload && stateInfo.EnablePreDownload)))
                            {
                                // Flows of the displaced module are reset, so nothing keeps
                                // running on a module the manager no longer hands out.
                                previousResUpdateModule?.ResetAllFlow();
                                _resUpdateModuleManager.SetResUpdateModule(gameId, bundleName, tmpNewModule!);
                            }
                        }

                        // With isFirst, a failed remote check still shows the timeout toast, while
                        // the reply built below reports ONLY_ENTER_GAME.
                        if (!kRResInfo.Succ && tryEnterGame)
                        {
                            HandleError();
                        }

                        // Normally the cache holds either the new module or the retained one. The
                        // temporary module is used only when the cache is empty, for example when
                        // the check failed and no module was ever registered. selectedSource
                        // records which of the three cases happened, for the log.
                        var cachedModuleAfterCheck = _resUpdateModuleManager.GetResUpdateModule(gameId, bundleName);
                        var selectedResUpdateModule = cachedModuleAfterCheck ?? tmpNewModule!;
                        var selectedSource = cachedModuleAfterCheck == null
                            ? "temporary_fallback"
                            : ReferenceEquals(cachedModuleAfterCheck, tmpNewModule)
                                ? "installed_requested"
                                : "retained_cached";

                        _logger.LogInformation($"Res module selection: GameId={gameId}, BundleName={bundleName}, "
                            + $"CheckSucceeded={kRResInfo.Succ}, CheckState={kRResInfo.StateInfo?.State ?? -1}, "
                            + $"HadCachedModule={previousResUpdateModule != null}, SelectedSource={selectedSource}, "
                            + $"IsFirstPreDownload={(kRResInfo.StateInfo?.IsFirstPreDownload.ToString() ?? "null")}, "
                            + $"EnablePreDownload={(kRResInfo.StateInfo?.EnablePreDownload.ToString() ?? "null")}, "
                            + $"ModuleId={selectedResUpdateModule.GetHashCode()}");

                        // Local state is read from the selected module, so the reply matches the
                        // module that later update, repair and predownload requests will find in
                        // the manager.
                        selectedResUpdateModule.CheckLocalState((kRResInfo) =>
                        {
                            Dictionary<string, object> mapData = ParseCheckUpdateResult(kRResInfo, gameId, bundleName);

                            // Turns a failed check into ONLY_ENTER_GAME, records that state for
                            // the local-mode fallback, and sends the temporary module's RHI
                            // configs, so the page can still offer to launch the installed
                            // version.
                            if (!kRResInfo.Succ && tryEnterGame)
                            {
                                mapData["success"] = true;
                                mapData["state"] = KRResState.ONLY_ENTER_GAME;
                                SetCheckUpdateLastState(gameId, bundleName, KRResState.ONLY_ENTER_GAME);
                                var rhiInfos = tmpNewModule?.GetRHIConfigInfos();
                                mapData["rhiConfigInfos"] = System.Text.Json.JsonSerializer.Serialize(rhiInfos);
                            }

                            // Replies with code 0 and msg success even when the check failed. The
                            // page reads success and errorCode from the data map.
                            Instance.HandleCallBackDataToH5(0, modelData, "success", mapData);
                            _logger.LogInformation($"Succ:{kRResInfo.Succ}, _checkupdateLastState:{GetCheckUpdateLastState(gameId, bundleName)}");
                        });
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("CheckUpdate exception " + ex.ToString());
                    }
                }, effectiveTimeout);
            }
            else
            {
                // Local mode prefers the cached module. When none exists, a new one is created but
                // not registered, so its state is used only for this reply.
                KRResUpdateModule tempResUpdateModule = _resUpdateModuleManager.GetResUpdateModule(gameId, bundleName) ?? _resUpdateModuleManager.CreateResUpdateModule(gameId, bundleName);
                tempResUpdateModule.CheckLocalState((kRResInfo) =>
                {
                    try
                    {
                        Dictionary<string, object> mapData = ParseCheckUpdateResult(kRResInfo, gameId, bundleName);

                        // If reading local state fails but the last check ended in
                        // ONLY_ENTER_GAME, the same fallback is repeated, but only while an
                        // installed version is still found.
                        if (!kRResInfo.Succ && GetCheckUpdateLastState(gameId, bundleName) == KRResState.ONLY_ENTER_GAME)
                        {
                            var usingVersion = tempResUpdateModule?.GetUsingVersion();

                            if (!string.IsNullOrEmpty(usingVersion))
                            {
                                mapData["success"] = true;
                                mapData["state"] = KRResState.ONLY_ENTER_GAME;
                                var rhiInfos = tempResUpdateModule?.GetRHIConfigInfos();
                                mapData["rhiConfigInfos"] = System.Text.Json.JsonSerializer.Serialize(rhiInfos);
                            }
                        }

                        Instance.HandleCallBackDataToH5(0, modelData, "success", mapData);
                        _logger.LogInformation($"Succ:{kRResInfo.Succ}");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("CheckLocalState exception " + ex.ToString());
                    }
                });
            }
        }

        /// <summary>
        /// Queues an update as a task rather than starting it. The execute action runs the version
        /// gate; the stop action resets the update flow and tells the page the task is PENDING; the
        /// resume action forces a recheck, since state may have changed while the task was not
        /// running. If submitting must preempt the current task, the callback asks the page to
        /// confirm, and OnPreemptConfirmResult relays the answer.
        /// </summary>
        public void OnUpdate(KRH5CallClientModel modelData)
        {
            var (gameId, bundleName) = GetGameAndBundleInfo(modelData);
            var taskItem = new KRTaskItem(gameId, bundleName, KRTaskType.UPDATE, modelData,
                executeAction: () =>
                {
                    StartUpdateWithRecheckGate(gameId, bundleName, modelData, false);
                },
                stopAction: () =>
                {
                    _resUpdateModuleManager.GetResUpdateModule(gameId, bundleName)?.ResetUpdateFlow();
                    var cancelData = new Dictionary<string, object>
                    {
                        { "updateState", KRUpdateState.PENDING },
                        { "bundleName", bundleName }
                    };
                    HandleCallBackDataToH5(0, modelData, "success", cancelData);
                },
                resumeAction: () =>
                {
                    StartUpdateWithRecheckGate(gameId, bundleName, modelData, true);
                });
            // The callback receives the task currently held by the stack. The page is shown both
            // tasks, and its choice comes back through OnPreemptConfirmResult.
            KRTaskStack.Instance.SubmitTask(taskItem, currentTask =>
            {
                var confirmData = new Dictionary<string, object>
                {
                    { "event_id", "kr_task_preempt_confirm" },
                    { "params", new Dictionary<string, object>
                    {
                        { "currentTask", new Dictionary<string, object>
                            {
                                { "gameId", currentTask.GameId },
                                { "bundleName", currentTask.BundleName },
                                { "taskType", currentTask.TaskType.ToString() }
                            }
                        },
                        { "newTask", new Dictionary<string, object>
                            {
                                { "gameId", taskItem.GameId },
                                { "bundleName", taskItem.BundleName },
                                { "taskType", taskItem.TaskType.ToString() }
                            }
                        }
                    }}
                };
                HandleClientCallH5JSFunction(confirmData);
            });
        }

        /// <summary>
        /// Runs the update flow on the cached module and streams progress and the final result to
        /// the page. The current task is captured on entry, so the completion callback finishes
        /// exactly that task even if the stack has moved on. OnCurrentTaskFinished runs in finally,
        /// so a failing callback still releases the stack.
        /// </summary>
        private void ExecuteUpdate(string gameId, string bundleName, KRH5CallClientModel modelData)
        {
            var currentTask = KRTaskStack.Instance.GetCurrentTask();
            KRResUpdateModule? currentResUpdateModule = _resUpdateModuleManager.GetResUpdateModule(gameId, bundleName);
            string gameName = "";
            currentResUpdateModule?.ResetUpdateFlow();
            if (modelData != null && !string.IsNullOrEmpty(modelData.Params))
            {
                var mapParams = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(modelData.Params);
                if (mapParams != null && mapParams.ContainsKey("gameId"))
                {
                    // gameName is resolved only when the request Params carry a gameId key, using
                    // the gameId argument. It is used only in the completion notice.
                    KRGameConfig? gameConfig = MineVanConfig.Get().GetGameConfig(gameId);

                    if (gameConfig != null)
                    {
                        string curSelLanguage = KRLanguage.Instance.getSelLanguageCode();
                        gameName = gameConfig.GetGameName(curSelLanguage);

                    }
                }
            }
            // Captured before the update starts. An installed version selects the update-completed
            // notice over the install-completed one, and it also blocks environment detection,
            // which runs only after a first install.
            bool bLocalExistVer = false;
            if (!string.IsNullOrEmpty(currentResUpdateModule?.GetUsingVersion()))
            {
                bLocalExistVer = true;
            }
            // With no cached module, Update is not called and neither callback runs.
            currentResUpdateModule?.Update((state, progressInfo) => {
                try
                {
                    if (modelData != null)
                    {
                        var mapData = new Dictionary<string, object>();
                        // Progress fields mirror KRUpdateProgressInfo. processPercentage is the
                        // precomputed text from FormatProgressPercent, while the sizes stay
                        // numeric.
                        var mapProgressInfo = new Dictionary<string, object>
                        {
                            { "processPercentage", FormatProgressPercent(progressInfo) },
                            { "completedSize", progressInfo.CompletedSize },
                            { "totalSize", progressInfo.TotalSize },
                            { "speed", progressInfo.Speed },
                            { "remainingTime", progressInfo.RemainingTime }
                        };
                        mapData["updateState"] = state;
                        mapData["updateProgressInfo"] = mapProgressInfo;
                        HandleCallBackDataToH5(0, modelData, "success", mapData);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError("Update progress exception " + ex.ToString());
                }
            }, (updateResult) =>
            {
                try
                {
                    if (modelData != null)
                    {
                        _logger.LogInformation($"Success:{updateResult.Success},State:{updateResult.State},ErrorMessage:{updateResult.ErrorMessage},ErrorCode:{updateResult.ErrorCode}");
                        var mapData = new Dictionary<string, object>();
                        var mapUpdateResult = new Dictionary<string, object>
                        {
                            { "success", updateResult.Success },
                            { "errorMessage", updateResult.ErrorMessage },
                            { "errorCode", updateResult.ErrorCode },
                            { "errorType", updateResult.ErrorType },
                            { "state", updateResult.State },
                            { "extInfos", updateResult.ExtInfos }
                        };
                        mapData["updateResult"] = mapUpdateResult;
                        HandleCallBackDataToH5(0, modelData, "success", mapData);
                        
                        // Only a successful COMPLETE raises the desktop notice. Failures reach the
                        // page only through the updateResult map.
                        if (updateResult.Success && updateResult.State == KRUpdateState.COMPLETE)
                        {
                            Dictionary<string, object> mapParams = new Dictionary<string, object>();
                            if (bLocalExistVer)
                            {
                                mapParams["content"] = KRLanguageManager.Instance["GameUpdateCompleted"];
                            }
                            else
                            {
                                mapParams["content"] = KRLanguageManager.Instance["GameInstallCompleted"];
                            }

                            mapParams["gameName"] = gameName;
                            var updateData = new MineVan.KRWebView.EventAggregator.KREventData();
                            updateData.EventName = MineVan.KRWebView.EventAggregator.KREventAggregator.EVENT_SHOW_NOTIFY_WND;
                            updateData.Params = mapParams;
                            MineVan.KRWebView.EventAggregator.KREventAggregator.Instance.RaiseEvent(updateData);

                            bool detect = currentResUpdateModule?.GetDetectEnvironmentSwitch() ?? false;
                            int checkState = GetCheckUpdateLastState(gameId, bundleName);
                            // Environment detection runs only after a first install: the last
                            // check said DOWNLOAD or CONTINUE_DOWNLOAD, no version existed before,
                            // and the module's detection switch is on.
                            if ((checkState == KRResState.DOWNLOAD || checkState == KRResState.CONTINUE_DOWNLOAD) && !bLocalExistVer && detect)
                            {
                                currentResUpdateModule?.DetectEnvironment();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError("Update result exception " + ex.ToString());
                }
                finally
                {
                    // Always releases the task, so the stack can start or resume the next one even
                    // when building the reply throws.
                    KRTaskStack.Instance.OnCurrentTaskFinished(currentTask);
                }
            });
        }

        /// <summary>
        /// 暂停更新
        /// </summary>
        public void OnPause(KRH5CallClientModel modelData)
        {
            // Acts on the module only. The task stack is not notified, and the version gate is not
            // involved.
            var (gameId, bundleName) = GetGameAndBundleInfo(modelData);
            KRResUpdateModule? currentResUpdateModule = _resUpdateModuleManager.GetResUpdateModule(gameId, bundleName);
            currentResUpdateModule?.Pause();

            if (modelData != null)
            {
                HandleCallBackDataToH5(0, modelData, "success", null);
            }
        }

        /// <summary>
        /// 继续更新
        /// </summary>
        public void OnResume(KRH5CallClientModel modelData)
        {
            // Resumes directly on the module, without the version recheck that task resume actions
            // go through.
            var (gameId, bundleName) = GetGameAndBundleInfo(modelData);
            KRResUpdateModule? currentResUpdateModule = _resUpdateModuleManager.GetResUpdateModule(gameId, bundleName);
            currentResUpdateModule?.Resume();

            if (modelData != null)
            {
                HandleCallBackDataToH5(0, modelData, "success", null);
            }
        }

        /// <summary>
        /// 停止更新
        /// </summary>
        public void OnStop(KRH5CallClientModel modelData)
        {
            var (gameId, bundleName) = GetGameAndBundleInfo(modelData);
            KRResUpdateModule? currentResUpdateModule = _resUpdateModuleManager.GetResUpdateModule(gameId, bundleName);
            // Unlike OnPause and OnResume, stopping resets the update flow and then tells the task
            // stack the current task stopped.
            currentResUpdateModule?.ResetUpdateFlow();

            KRTaskStack.Instance.NotifyCurrentTaskStopped();

            if (modelData != null)
            {
                HandleCallBackDataToH5(0, modelData, "success", null);
            }
        }

        /// <summary>
        /// 修复
        /// </summary>
        public void OnRepair(KRH5CallClientModel modelData)
        {
            // Same task pattern as OnUpdate with type REPAIR. Stopping resets the repair flow and
            // reports KRRepairState.PENDING under the updateState key, the same key the page reads
            // for updates.
            var (gameId, bundleName) = GetGameAndBundleInfo(modelData);
            var taskItem = new KRTaskItem(gameId, bundleName, KRTaskType.REPAIR, modelData,
                executeAction: () =>
                {
                    StartRepairWithRecheckGate(gameId, bundleName, modelData, false);
                },
                stopAction: () =>
                {
                    _resUpdateModuleManager.GetResUpdateModule(gameId, bundleName)?.ResetRepairFlow();
                    var cancelData = new Dictionary<string, object>
                    {
                        { "updateState", KRRepairState.PENDING },
                        { "bundleName", bundleName }
                    };
                    HandleCallBackDataToH5(0, modelData, "success", cancelData);
                },
                resumeAction: () =>
                {
                    StartRepairWithRecheckGate(gameId, bundleName, modelData, true);
                });
            KRTaskStack.Instance.SubmitTask(taskItem, currentTask =>
            {
                var confirmData = new Dictionary<string, object>
                {
                    { "event_id", "kr_task_preempt_confirm" },
                    { "params", new Dictionary<string, object>
                    {
                        { "currentTask", new Dictionary<string, object>
                            {
                                { "gameId", currentTask.GameId },
                                { "bundleName", currentTask.BundleName },
                                { "taskType", currentTask.TaskType.ToString() }
                            }
                        },
                        { "newTask", new Dictionary<string, object>
                            {
                                { "gameId", taskItem.GameId },
                                { "bundleName", taskItem.BundleName },
                                { "taskType", taskItem.TaskType.ToString() }
                            }
                        }
                    }}
                };
                HandleClientCallH5JSFunction(confirmData);
            });
        }

        /// <summary>
        /// Mirrors ExecuteUpdate for repair, without the installed-version bookkeeping. The repair
        /// flow is reset before the game name lookup, and the completion callback finishes the
        /// captured task in finally.
        /// </summary>
        private void ExecuteRepair(string gameId, string bundleName, KRH5CallClientModel modelData)
        {
            var currentTask = KRTaskStack.Instance.GetCurrentTask();
            KRResUpdateModule? currentResUpdateModule = _resUpdateModuleManager.GetResUpdateModule(gameId, bundleName);
            string gameName = "";
            currentResUpdateModule?.ResetRepairFlow();
            if (modelData != null && !string.IsNullOrEmpty(modelData.Params))
            {
                var mapParams = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(modelData.Params);
                if (mapParams != null && mapParams.ContainsKey("gameId"))
                {
                    KRGameConfig? gameConfig = MineVanConfig.Get().GetGameConfig(gameId);

                    if (gameConfig != null)
                    {
                        string curSelLanguage = KRLanguage.Instance.getSelLanguageCode();
                        gameName = gameConfig.GetGameName(curSelLanguage);

                    }
                }
            }
            // No cached module means nothing to repair, and no callbacks run.
            if (currentResUpdateModule == null)
            {
                return;
            }
            currentResUpdateModule?.Repair((state, progressInfo) => {
                try
                {
                    if (modelData != null)
                    {
                        var data = new Dictionary<string, object>();
                        var progressData = new Dictionary<string, object>
                        {
                            { "processPercentage", FormatProgressPercent(progressInfo) },
                            { "completedSize", progressInfo.CompletedSize },
                            { "totalSize", progressInfo.TotalSize },
                            { "speed", progressInfo.Speed },
                            { "remainingTime", progressInfo.RemainingTime }
                        };
                        data["updateState"] = state;
                        data["updateProgressInfo"] = progressData;
                        HandleCallBackDataToH5(0, modelData, "success", data);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError("Repair RepairProgressCallback exception " + ex.ToString());
                }
            }, (updateResult) =>
            {
                try
                {
                    if (modelData != null)
                    {
                        _logger.LogInformation($"Success:{updateResult.Success},State:{updateResult.State},ErrorMessage:{updateResult.ErrorMessage},ErrorCode:{updateResult.ErrorCode}");

                        var data = new Dictionary<string, object>();
                        var updateData = new Dictionary<string, object>
                        {
                            { "success", updateResult.Success },
                            { "errorMessage", updateResult.ErrorMessage },
                            { "errorCode", updateResult.ErrorCode },
                            { "errorType", updateResult.ErrorType },
                            { "state", updateResult.State },
                            { "extInfos", updateResult.ExtInfos }
                        };

                        data["updateResult"] = updateData;
                        HandleCallBackDataToH5(0, modelData, "success", data);

                        // Compares against KRRepairState.COMPLETE, the repair counterpart of the
                        // update state checked in ExecuteUpdate.
                        if (updateResult.Success && updateResult.State == KRRepairState.COMPLETE)
                        {
                            Dictionary<string, object> mapParams = new Dictionary<string, object>();
                            mapParams["content"] = KRLanguageManager.Instance["GameRepairCompleted"];

                            mapParams["gameName"] = gameName;
                            var repairData = new MineVan.KRWebView.EventAggregator.KREventData();
                            repairData.EventName = MineVan.KRWebView.EventAggregator.KREventAggregator.EVENT_SHOW_NOTIFY_WND;
                            repairData.Params = mapParams;
                            MineVan.KRWebView.EventAggregator.KREventAggregator.Instance.RaiseEvent(repairData);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError("Repair RepairCompleteCallback exception " + ex.ToString());
                }
                finally
                {
                    KRTaskStack.Instance.OnCurrentTaskFinished(currentTask);
                }
            });
        }

        /// <summary>
        /// Pause the current resource verification/repair stream without touching DownloadState.
        /// </summary>
        public void OnPauseRepair(KRH5CallClientModel modelData)
        {
            var (gameId, bundleName) = GetGameAndBundleInfo(modelData);
            KRResUpdateModule? currentResUpdateModule = _resUpdateModuleManager.GetResUpdateModule(gameId, bundleName);
            currentResUpdateModule?.PauseRepair();

            if (modelData != null)
            {
                HandleCallBackDataToH5(0, modelData, "success", null);
            }
        }

        /// <summary>
        /// Resume the current resource verification/repair stream.
        /// </summary>
        public void OnResumeRepair(KRH5CallClientModel modelData)
        {
            var (gameId, bundleName) = GetGameAndBundleInfo(modelData);
            KRResUpdateModule? currentResUpdateModule = _resUpdateModuleManager.GetResUpdateModule(gameId, bundleName);
            currentResUpdateModule?.ResumeRepair();

            if (modelData != null)
            {
                HandleCallBackDataToH5(0, modelData, "success", null);
            }
        }

        /// <summary>
        /// Stop the current resource verification/repair stream.
        /// </summary>
        public void OnStopRepair(KRH5CallClientModel modelData)
        {
            var (gameId, bundleName) = GetGameAndBundleInfo(modelData);
            KRResUpdateModule? currentResUpdateModule = _resUpdateModuleManager.GetResUpdateModule(gameId, bundleName);
            currentResUpdateModule?.ResetRepairFlow();

            // Like OnStop, the stack is told that the current task stopped.
            KRTaskStack.Instance.NotifyCurrentTaskStopped();

            if (modelData != null)
            {
                HandleCallBackDataToH5(0, modelData, "success", null);
            }
        }

        /// <summary>
        /// H5弹窗确认结果回调
        /// </summary>
        public void OnPreemptConfirmResult(KRH5CallClientModel modelData)
        {
            // A missing confirmed key counts as false. Other text than true or false makes
            // Convert.ToBoolean throw, and this handler has no catch.
            bool bConfirmed = false;

            if (modelData != null && !string.IsNullOrEmpty(modelData.Params))
            {
                var mapParams = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(modelData.Params);
                if (mapParams != null && mapParams.ContainsKey("confirmed"))
                {
                    bConfirmed = Convert.ToBoolean(mapParams["confirmed"].ToString() ?? false.ToString());
                }
            }

            _logger.LogInformation($"OnPreemptConfirmResult confirmed:{bConfirmed}");
            // The stack acts on the answer. This handler only acknowledges the request with a null
            // payload.
            KRTaskStack.Instance.OnConfirmResult(bConfirmed);

            if (modelData != null)
            {
                HandleCallBackDataToH5(0, modelData, "success", null);
            }
        }

        /// <summary>
        /// H5主动校验本地资源
        /// </summary>
        public void OnCheckResValid(KRH5CallClientModel modelData)
        {
            // Validates local files on a cached or newly registered module and streams check
            // progress and the final result. It does not go through the task stack, so it is not
            // gated or preempted.
            var (gameId, bundleName) = GetGameAndBundleInfo(modelData);
            KRResUpdateModule? currentResUpdateModule = GetOrCreateResUpdateModule(gameId, bundleName);

            if (modelData != null && !string.IsNullOrEmpty(modelData.Params))
            {
                var mapParams = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(modelData.Params);
                if (mapParams != null && mapParams.ContainsKey("reset"))
                {
                    // With reset true, the previous check flow is cleared so validation starts
                    // over. With false, the module keeps its check flow as it is.
                    bool bReset = Convert.ToBoolean(mapParams["reset"].ToString());
                    if (bReset)
                    {
                        currentResUpdateModule?.ResetCheckFlow();
                    }
                    _logger.LogInformation($"HandleCheckResValid reset:{bReset}");
                }
            }

            currentResUpdateModule?.CheckResValid((progressPercent) => {
                try
                {
                    if (modelData != null)
                    {
                        var data = new Dictionary<string, object>();
                        var checkProgressData = new Dictionary<string, object>
                        {
                            { "progressPercent", progressPercent }
                        };
                        data["checkProgress"] = checkProgressData;
                        HandleCallBackDataToH5(0, modelData, "success", data);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError("CheckResValid ResCheckProgressCallback exception " + ex.ToString());
                }
            }, (success, errCode, errMessage, path) =>
            {
                try
                {
                    if (modelData != null)
                    {
                        var data = new Dictionary<string, object>();
                        // path may be null for results not tied to a file, and empty text is sent
                        // then.
                        var checkResultData = new Dictionary<string, object>
                        {
                            { "success", success },
                            { "errorMessage", errMessage },
                            { "errorCode", errCode },
                            { "path", path ?? "" }
                        };

                        data["checkResult"] = checkResultData;
                        HandleCallBackDataToH5(0, modelData, "success", data);

                        _logger.LogInformation($"success:{success},errCode:{errCode},errMessage:{errMessage},path:{path}");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError("CheckResValid ResCheckResultCallback " + ex.ToString());
                }
            });

        }

        /// <summary>
        /// 开始预下载
        /// </summary>
        public void OnPreDownload(KRH5CallClientModel modelData)
        {
            // Same task pattern as OnUpdate with type PREDOWNLOAD. Stopping resets the predownload
            // flow and reports KRPreDownloadState.PENDING.
            var (gameId, bundleName) = GetGameAndBundleInfo(modelData);
            var taskItem = new KRTaskItem(gameId, bundleName, KRTaskType.PREDOWNLOAD, modelData,
                executeAction: () =>
                {
                    StartPreDownloadWithRecheckGate(gameId, bundleName, modelData, false);
                },
                stopAction: () =>
                {
                    _resUpdateModuleManager.GetResUpdateModule(gameId, bundleName)?.ResetPredownloadFlow();
                    var cancelData = new Dictionary<string, object>
                    {
                        { "updateState", KRPreDownloadState.PENDING },
                        { "bundleName", bundleName }
                    };
                    HandleCallBackDataToH5(0, modelData, "success", cancelData);
                },
                resumeAction: () =>
                {
                    StartPreDownloadWithRecheckGate(gameId, bundleName, modelData, true);
                });
            KRTaskStack.Instance.SubmitTask(taskItem, currentTask =>
            {
                var confirmData = new Dictionary<string, object>
                {
                    { "event_id", "kr_task_preempt_confirm" },
                    { "params", new Dictionary<string, object>
                    {
                        { "currentTask", new Dictionary<string, object>
                            {
                                { "gameId", currentTask.GameId },
                                { "bundleName", currentTask.BundleName },
                                { "taskType", currentTask.TaskType.ToString() }
                            }
                        },
                        { "newTask", new Dictionary<string, object>
                            {
                                { "gameId", taskItem.GameId },
                                { "bundleName", taskItem.BundleName },
                                { "taskType", taskItem.TaskType.ToString() }
                            }
                        }
                    }}
                };
                HandleClientCallH5JSFunction(confirmData);
            });
        }

        /// <summary>
        /// Runs predownload on the cached module. Unlike update and repair, the flow is reset only
        /// when the request carries reset true, so a request without it keeps the module's
        /// predownload flow state. modelData may belong to the request that first submitted the
        /// task, when reached through a resume.
        /// </summary>
        private void ExecutePreDownload(string gameId, string bundleName, KRH5CallClientModel modelData)
        {
            var currentTask = KRTaskStack.Instance.GetCurrentTask();
            KRResUpdateModule? currentResUpdateModule = _resUpdateModuleManager.GetResUpdateModule(gameId, bundleName);

            if (modelData != null && !string.IsNullOrEmpty(modelData.Params))
            {
                var mapParams = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(modelData.Params);
                if (mapParams != null && mapParams.ContainsKey("reset"))
                {
                    bool bReset = Convert.ToBoolean(mapParams["reset"].ToString());
                    if (bReset)
                    {
                        currentResUpdateModule?.ResetPredownloadFlow();
                    }
                    _logger.LogInformation($"HandlePreDownload reset:{bReset}");
                }
            }

            currentResUpdateModule?.PreDownload((state, progressInfo) => {
                try
                {
                    if (modelData != null)
                    {
                        var data = new Dictionary<string, object>();
                        var progressData = new Dictionary<string, object>
                        {
                            { "processPercentage", FormatProgressPercent(progressInfo) },
                            { "completedSize", progressInfo.CompletedSize },
                            { "totalSize", progressInfo.TotalSize },
                            { "speed", progressInfo.Speed },
                            { "remainingTime", progressInfo.RemainingTime }
                        };
                        data["updateState"] = state;
                        data["updateProgressInfo"] = progressData;
                        HandleCallBackDataToH5(0, modelData, "success", data);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError("PreDownload PredownloadProgressCallback exception " + ex.ToString());
                }
            }, (updateResult) =>
            {
                try
                {
                    // Logs whether modelData is missing, because the page reply is skipped then
                    // while the task is still finished.
                    _logger.LogInformation($"Success:{updateResult.Success},ErrorMessage:{updateResult.ErrorMessage},ErrorCode:{updateResult.ErrorCode},modelData:{modelData == null}");

                    if (modelData != null)
                    {
                        var data = new Dictionary<string, object>();
                        var predownloadData = new Dictionary<string, object>
                        {
                            { "success", updateResult.Success },
                            { "errorMessage", updateResult.ErrorMessage },
                            { "errorCode", updateResult.ErrorCode },
                            { "state", updateResult.State },
                            { "errorType", updateResult.ErrorType },
                            { "extInfos", updateResult.ExtInfos }
                        };
                        data["updateResult"] = predownloadData;
                        HandleCallBackDataToH5(0, modelData, "success", data);

                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError("PreDownload PredownloadCompleteCallback exception " + ex.ToString());
                }
                finally
                {
                    KRTaskStack.Instance.OnCurrentTaskFinished(currentTask);
                }
            });
        }

        /// <summary>
        /// 校验当前包版本状态，必要时先重新检查再进入更新流程
        /// </summary>
        private void StartUpdateWithRecheckGate(string gameId, string bundleName, KRH5CallClientModel modelData, bool forceRecheck)
        {
            // Decides whether the update can start straight away. It rechecks first when resuming,
            // when no module is cached, when the manager reports the module's pack versions behind
            // the archive, or when the installed pack version changed locally. Otherwise
            // ExecuteUpdate runs directly.
            KRResUpdateModule? currentResUpdateModule = _resUpdateModuleManager.GetResUpdateModule(gameId, bundleName);
            bool bMissingModule = currentResUpdateModule == null;
            // bMissingModule short-circuits both checks, so the null-forgiving dereference is only
            // reached when a module exists.
            bool bPackVersionBehindArchive = bMissingModule || _resUpdateModuleManager.NeedsCurrentPackRecheck(gameId, currentResUpdateModule!.GetCurrentPackVersions());
            bool bLocalPackVersionChanged = bMissingModule || currentResUpdateModule!.HasCurrentPackLocalVersionChanged();

            if (forceRecheck || bPackVersionBehindArchive || bLocalPackVersionChanged)
            {
                _logger.LogInformation($"StartUpdate recheck required, GameId={gameId}, BundleName={bundleName}, Force={forceRecheck}, PackVersionBehind={bPackVersionBehindArchive}, LocalPackVersionChanged={bLocalPackVersionChanged}");
                // The recheck path goes through ResumeUpdate, which finishes the task with an
                // error when the module is missing.
                ResumeUpdate(gameId, bundleName, modelData);
                return;
            }

            ExecuteUpdate(gameId, bundleName, modelData);
        }

        /// <summary>
        /// 校验当前包版本状态，必要时先重新检查再进入修复流程
        /// </summary>
        private void StartRepairWithRecheckGate(string gameId, string bundleName, KRH5CallClientModel modelData, bool forceRecheck)
        {
            // Same gate for repair, without the local-version check. The recheck path can abort
            // the repair when an update is found.
            KRResUpdateModule? currentResUpdateModule = _resUpdateModuleManager.GetResUpdateModule(gameId, bundleName);
            bool bMissingModule = currentResUpdateModule == null;
            bool bPackVersionBehindArchive = bMissingModule || _resUpdateModuleManager.NeedsCurrentPackRecheck(gameId, currentResUpdateModule!.GetCurrentPackVersions());

            if (forceRecheck || bPackVersionBehindArchive)
            {
                _logger.LogInformation($"StartRepair recheck required, GameId={gameId}, BundleName={bundleName}, Force={forceRecheck}, PackVersionBehind={bPackVersionBehindArchive}");
                ResumeRepair(gameId, bundleName, modelData);
                return;
            }

            ExecuteRepair(gameId, bundleName, modelData);
        }

        /// <summary>
        /// 校验预下载开关与包版本状态，必要时先重新检查再进入预下载流程
        /// </summary>
        private void StartPreDownloadWithRecheckGate(string gameId, string bundleName, KRH5CallClientModel modelData, bool forceRecheck)
        {
            // Predownload adds a switch check. When predownload is off both on the server side and
            // in the module's snapshot, the task ends at once, unless resuming, where the recheck
            // decides instead.
            var (currentResUpdateModule, bPredownloadDisabled, bPredownloadSwitchChanged, bPackVersionBehindArchive) = GetPreDownloadGateState(gameId, bundleName);

            if (!forceRecheck && bPredownloadDisabled)
            {
                _logger.LogInformation($"StartPreDownload skipped because predownload is disabled, GameId={gameId}, BundleName={bundleName}");
                // Reported as FAIL with PREDOWNLOAD_FLOW_NEED_UPDATE, and the current task is
                // finished, so the stack does not wait on a flow that never started.
                FinishResumeWithError(
                    KRTaskStack.Instance.GetCurrentTask(),
                    modelData,
                    KRResourceError.PREDOWNLOAD_FLOW_NEED_UPDATE,
                    KRUpdateState.FAIL,
                    "predownload aborted: predownload disabled");
                return;
            }

            if (forceRecheck || bPredownloadSwitchChanged || bPackVersionBehindArchive)
            {
                _logger.LogInformation($"StartPreDownload recheck required, GameId={gameId}, BundleName={bundleName}, Force={forceRecheck}, SwitchChanged={bPredownloadSwitchChanged}, PackVersionBehind={bPackVersionBehindArchive}");
                ResumePreDownload(gameId, bundleName, modelData);
                return;
            }

            ExecutePreDownload(gameId, bundleName, modelData);
        }

        /// <summary>
        /// 读取预下载开关与归档期差异状态，供预下载恢复流程复用
        /// </summary>
        private (KRResUpdateModule? resUpdateModule, bool predownloadDisabled, bool switchChanged, bool packVersionBehind) GetPreDownloadGateState(string gameId, string bundleName)
        {
            // Compares the manager's current predownload switch with the snapshot held by the
            // module. Examples: true and true means no change, and the pack version check decides;
            // true and false gives switchChanged; false and false gives disabled; any null value
            // or a missing module gives switchChanged.
            KRResUpdateModule? resUpdateModule = _resUpdateModuleManager.GetResUpdateModule(gameId, bundleName);
            bool? currentPredownloadEnabled = _resUpdateModuleManager.GetPredownloadEnabled(gameId);
            bool? cachedPredownloadEnabled = resUpdateModule?.GetPredownloadEnabledSnapshot();
            bool bPredownloadSwitchChanged =
                resUpdateModule == null ||
                !currentPredownloadEnabled.HasValue ||
                !cachedPredownloadEnabled.HasValue ||
                currentPredownloadEnabled.Value != cachedPredownloadEnabled.Value;
            // Evaluated only when both switches are true. cachedPredownloadEnabled can be true
            // only when the module exists, so the dereference is reached with a module.
            bool bPackVersionBehindArchive =
                currentPredownloadEnabled == true &&
                cachedPredownloadEnabled == true &&
                _resUpdateModuleManager.NeedsPredownloadPackRecheck(gameId, resUpdateModule!.GetPredownloadPackVersions());
            // Disabled requires both sides to say false. A switch that just flipped off counts as
            // changed instead, which leads to a recheck.
            bool bPredownloadDisabled =
                currentPredownloadEnabled == false &&
                cachedPredownloadEnabled == false;

            return (resUpdateModule, bPredownloadDisabled, bPredownloadSwitchChanged, bPackVersionBehindArchive);
        }

        /// <summary>
        /// 抢占恢复场景：先校验最新包状态，再决定是否继续更新
        /// </summary>
        private void ResumeUpdate(string gameId, string bundleName, KRH5CallClientModel modelData)
        {
            // Recheck path for updates. The update flow is reset and a fresh CheckUpdate runs on
            // the cached module. UPDATE, DOWNLOAD or CONTINUE_DOWNLOAD continue with
            // ExecuteUpdate; REPAIR fails with ERROR_CODE_FILE_MISSING; ENTER_GAME or
            // ONLY_ENTER_GAME finish as COMPLETE; any other state fails as UNKNOWN_ERROR. Every
            // outcome except ExecuteUpdate finishes the task here.
            var taskItem = KRTaskStack.Instance.GetCurrentTask();
            KRResUpdateModule? resUpdateModule = _resUpdateModuleManager.GetResUpdateModule(gameId, bundleName);

            _logger.LogInformation("ResumeUpdate recheck: " + gameId + "_" + bundleName);
            resUpdateModule?.ResetUpdateFlow();

            if (resUpdateModule == null)
            {
                FinishResumeWithError(taskItem, modelData, KRResourceError.UNKNOWN_ERROR, KRUpdateState.FAIL, "ResumeUpdate: module null");
                return;
            }

            resUpdateModule.CheckUpdate((result) =>
            {
                try
                {
                    // -1 marks a failed check or a successful one without StateInfo. The second
                    // case falls through to the unexpected-state branch.
                    int state = result.Succ && result.StateInfo != null ? result.StateInfo.State : -1;
                    _logger.LogInformation($"ResumeUpdate CheckUpdate Succ:{result.Succ}, state:{state}");
                    if (!result.Succ)
                    {
                        FinishResumeWithError(taskItem, modelData, result.ErrorCode, KRUpdateState.FAIL, result.ErrorMessage ?? "ResumeUpdate check fail");
                        return;
                    }

                    if (state == KRResState.UPDATE
                        || state == KRResState.DOWNLOAD
                        || state == KRResState.CONTINUE_DOWNLOAD)
                    {
                        ExecuteUpdate(gameId, bundleName, modelData);
                    }
                    else if (state == KRResState.REPAIR)
                    {
                        FinishResumeWithError(taskItem, modelData, KRUpdateResult.ERROR_CODE_FILE_MISSING, KRUpdateState.FAIL, "resume update recheck requires repair");
                    }
                    else if (state == KRResState.ENTER_GAME || state == KRResState.ONLY_ENTER_GAME)
                    {
                        FinishResumeWithSuccess(taskItem, modelData, KRUpdateState.COMPLETE);
                    }
                    else
                    {
                        FinishResumeWithError(taskItem, modelData, KRResourceError.UNKNOWN_ERROR, KRUpdateState.FAIL, $"ResumeUpdate unexpected check state: {state}");
                    }
                }
                catch (Exception ex)
                {
                    // Any exception thrown in this callback fails the task with the exception
                    // message.
                    _logger.LogError($"ResumeUpdate exception {ex}");
                    FinishResumeWithError(taskItem, modelData, KRResourceError.UNKNOWN_ERROR, KRUpdateState.FAIL, ex.Message);
                }
            });
        }

        /// <summary>
        /// 抢占恢复场景：先校验最新包状态，再决定是否继续修复
        /// </summary>
        private void ResumeRepair(string gameId, string bundleName, KRH5CallClientModel modelData)
        {
            // Recheck path for repair. A failed check fails the task. A pending update state
            // (UPDATE, DOWNLOAD or CONTINUE_DOWNLOAD) aborts with REPAIR_FLOW_HAS_NEW_UPDATE.
            // Every other state, including -1 from a success without StateInfo, proceeds to
            // ExecuteRepair.
            var taskItem = KRTaskStack.Instance.GetCurrentTask();
            KRResUpdateModule? resUpdateModule = _resUpdateModuleManager.GetResUpdateModule(gameId, bundleName);

            _logger.LogInformation("ResumeRepair recheck: " + gameId + "_" + bundleName);
            resUpdateModule?.ResetRepairFlow();

            if (resUpdateModule == null)
            {
                FinishResumeWithError(taskItem, modelData, KRResourceError.UNKNOWN_ERROR, KRUpdateState.FAIL, "ResumeRepair: module null");
                return;
            }

            resUpdateModule.CheckUpdate((result) =>
            {
                try
                {
                    int state = result.Succ && result.StateInfo != null ? result.StateInfo.State : -1;
                    _logger.LogInformation($"ResumeRepair CheckUpdate Succ:{result.Succ}, state:{state}");
                    if (!result.Succ)
                    {
                        FinishResumeWithError(taskItem, modelData, result.ErrorCode, KRUpdateState.FAIL, result.ErrorMessage ?? "ResumeRepair check fail");
                        return;
                    }

                    if (state == KRResState.UPDATE
                        || state == KRResState.DOWNLOAD
                        || state == KRResState.CONTINUE_DOWNLOAD)
                    {
                        _logger.LogInformation("ResumeRepair found new update, abort repair, return REPAIR_FLOW_HAS_NEW_UPDATE");
                        FinishResumeWithError(taskItem, modelData, KRResourceError.REPAIR_FLOW_HAS_NEW_UPDATE, KRUpdateState.FAIL, "repair aborted: new update available");
                    }
                    else
                    {
                        ExecuteRepair(gameId, bundleName, modelData);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError($"ResumeRepair exception {ex}");
                    FinishResumeWithError(taskItem, modelData, KRResourceError.UNKNOWN_ERROR, KRUpdateState.FAIL, ex.Message);
                }
            });
        }

        /// <summary>
        /// 抢占恢复场景：先校验最新包状态，再决定是否继续预下载
        /// </summary>
        private void ResumePreDownload(string gameId, string bundleName, KRH5CallClientModel modelData)
        {
            // Predownload continues only when the fresh check reports ENTER_GAME or
            // ONLY_ENTER_GAME with predownload enabled. Otherwise the task fails with
            // PREDOWNLOAD_FLOW_NEED_UPDATE.
            var taskItem = KRTaskStack.Instance.GetCurrentTask();
            KRResUpdateModule? resUpdateModule = _resUpdateModuleManager.GetResUpdateModule(gameId, bundleName);

            _logger.LogInformation("ResumePreDownload recheck: " + gameId + "_" + bundleName);
            resUpdateModule?.ResetPredownloadFlow();

            if (resUpdateModule == null)
            {
                FinishResumeWithError(taskItem, modelData, KRResourceError.UNKNOWN_ERROR, KRUpdateState.FAIL, "ResumePreDownload: module null");
                return;
            }

            resUpdateModule.CheckUpdate((result) =>
            {
                try
                {
                    // okInfo guards both reads, so without StateInfo the state is -1 and
                    // enablePreDownload is false.
                    bool okInfo = result.Succ && result.StateInfo != null;
                    int state = okInfo ? result.StateInfo!.State : -1;
                    bool enablePreDownload = okInfo && result.StateInfo!.EnablePreDownload;
                    _logger.LogInformation($"ResumePreDownload CheckUpdate Succ:{result.Succ}, state:{state}, enablePreDownload:{enablePreDownload}");
                    if (!result.Succ)
                    {
                        FinishResumeWithError(taskItem, modelData, result.ErrorCode, KRUpdateState.FAIL, result.ErrorMessage ?? "ResumePreDownload check fail");
                        return;
                    }

                    if ((state == KRResState.ONLY_ENTER_GAME || state == KRResState.ENTER_GAME) && enablePreDownload)
                    {
                        ExecutePreDownload(gameId, bundleName, modelData);
                    }
                    else
                    {
                        _logger.LogInformation("ResumePreDownload no longer eligible, return PREDOWNLOAD_FLOW_NEED_UPDATE");
                        FinishResumeWithError(taskItem, modelData, KRResourceError.PREDOWNLOAD_FLOW_NEED_UPDATE, KRUpdateState.FAIL, "predownload aborted: need manual update");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError($"ResumePreDownload exception {ex}");
                    FinishResumeWithError(taskItem, modelData, KRResourceError.UNKNOWN_ERROR, KRUpdateState.FAIL, ex.Message);
                }
            });
        }

        /// <summary>
        /// Ends a task that will not run its flow. It replies with the same updateResult shape the
        /// flows use and finishes the task in finally. A null modelData skips only the reply, not
        /// the finish.
        /// </summary>
        private void FinishResumeWithError(KRTaskItem? taskItem, KRH5CallClientModel modelData, int errorCode, int state, string errorMessage)
        {
            try
            {
                if (modelData != null)
                {
                    HandleCallBackDataToH5(0, modelData, "success", BuildResumeResultData(false, errorCode, state, errorMessage));
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"FinishResumeWithError exception {ex}");
            }
            finally
            {
                KRTaskStack.Instance.OnCurrentTaskFinished(taskItem);
            }
        }

        /// <summary>
        /// Success counterpart, used when the recheck finds nothing left to do. It sends errorCode
        /// 0 and an empty message.
        /// </summary>
        private void FinishResumeWithSuccess(KRTaskItem? taskItem, KRH5CallClientModel modelData, int state)
        {
            try
            {
                if (modelData != null)
                {
                    HandleCallBackDataToH5(0, modelData, "success", BuildResumeResultData(true, 0, state, string.Empty));
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"FinishResumeWithSuccess exception {ex}");
            }
            finally
            {
                KRTaskStack.Instance.OnCurrentTaskFinished(taskItem);
            }
        }

        /// <summary>
        /// Builds the same updateResult shape as the flow completion callbacks, so the page handles
        /// both alike. errorType comes from setting ErrorCode on a new KRUpdateResult and reading
        /// its ErrorType back, which reuses that class's mapping. extInfos is an empty map.
        /// </summary>
        private static Dictionary<string, object> BuildResumeResultData(bool success, int errorCode, int state, string errorMessage)
        {
            var data = new Dictionary<string, object>();
            var updateData = new Dictionary<string, object>
            {
                { "success", success },
                { "errorMessage", errorMessage },
                { "errorCode", errorCode },
                { "errorType", new KRUpdateResult { ErrorCode = errorCode }.ErrorType },
                { "state", state },
                { "extInfos", new Dictionary<string, object>() }
            };
            data["updateResult"] = updateData;
            return data;
        }

        /// <summary>
        /// 暂停预下载
        /// </summary>
        public void OnPausePreDownload(KRH5CallClientModel modelData)
        {
            // Pauses on the module only, with no gate and no task stack call.
            var (gameId, bundleName) = GetGameAndBundleInfo(modelData);
            KRResUpdateModule? currentResUpdateModule = _resUpdateModuleManager.GetResUpdateModule(gameId, bundleName);
            currentResUpdateModule?.PausePreDownload();

            if (modelData != null)
            {
                HandleCallBackDataToH5(0, modelData, "success", null);
            }
        }

        /// <summary>
        /// 继续预下载
        /// </summary>
        public void OnResumePreDownload(KRH5CallClientModel modelData)
        {
            // Resuming is gated only when the current task is this game and bundle's predownload;
            // ids are compared ignoring case. Then a switch off on both sides resets the flow and
            // fails the task, and a changed switch or pack version triggers a full recheck. In
            // every other case the module just resumes. The resume request itself always gets a
            // null success reply.
            var (gameId, bundleName) = GetGameAndBundleInfo(modelData);

            try
            {
                var (currentResUpdateModule, bPredownloadDisabled, bPredownloadSwitchChanged, bPackVersionBehindArchive) = GetPreDownloadGateState(gameId, bundleName);
                var currentTask = KRTaskStack.Instance.GetCurrentTask();
                bool bResumeCurrentPredownload =
                    currentTask != null &&
                    currentTask.TaskType == KRTaskType.PREDOWNLOAD &&
                    string.Equals(currentTask.GameId, gameId, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(currentTask.BundleName, bundleName, StringComparison.OrdinalIgnoreCase);

                if (bResumeCurrentPredownload && bPredownloadDisabled)
                {
                    currentResUpdateModule?.ResetPredownloadFlow();
                    // Uses the task's own ModelData, so the failure is delivered under the cb_id
                    // of the request that started the predownload.
                    FinishResumeWithError(
                        currentTask,
                        currentTask!.ModelData,
                        KRResourceError.PREDOWNLOAD_FLOW_NEED_UPDATE,
                        KRUpdateState.FAIL,
                        "predownload aborted: predownload disabled");
                }
                else if (bResumeCurrentPredownload && (bPredownloadSwitchChanged || bPackVersionBehindArchive))
                {
                    _logger.LogInformation($"ResumePreDownload recheck required, GameId={gameId}, BundleName={bundleName}, SwitchChanged={bPredownloadSwitchChanged}, PackVersionBehind={bPackVersionBehindArchive}");
                    // The recheck likewise reports to the request that started the predownload.
                    ResumePreDownload(gameId, bundleName, currentTask!.ModelData);
                }
                else
                {
                    currentResUpdateModule?.ResumePreDownload();
                }

                if (modelData != null)
                {
                    HandleCallBackDataToH5(0, modelData, "success", null);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("HandleResumePreDownload exception " + ex.ToString());
            }
        }

        /// <summary>
        /// 停止预下载
        /// </summary>
        public void OnStopPreDownload(KRH5CallClientModel modelData)
        {
            // Calls StopPreDownload rather than resetting the predownload flow, then tells the
            // stack that the current task stopped.
            var (gameId, bundleName) = GetGameAndBundleInfo(modelData);
            KRResUpdateModule? currentResUpdateModule = _resUpdateModuleManager.GetResUpdateModule(gameId, bundleName);

            try
            {
                currentResUpdateModule?.StopPreDownload();
                KRTaskStack.Instance.NotifyCurrentTaskStopped();

                if (modelData != null)
                {
                    HandleCallBackDataToH5(0, modelData, "success", null);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("HandleStopPreDownload exception " + ex.ToString());
            }
        }

        /// <summary>
        /// 重置流程
        /// </summary>
        public void OnResetAllFlow(KRH5CallClientModel modelData)
        {
            // Resets every flow on one module and leaves the task stack untouched.
            var (gameId, bundleName) = GetGameAndBundleInfo(modelData);
            KRResUpdateModule? currentResUpdateModule = _resUpdateModuleManager.GetResUpdateModule(gameId, bundleName);
            currentResUpdateModule?.ResetAllFlow();

            if (modelData != null)
            {
                HandleCallBackDataToH5(0, modelData, "success", null);
            }
        }

        /// <summary>
        /// 中止游戏进程
        /// </summary>
        public void OnAbortGameProcess(KRH5CallClientModel modelData)
        {
            // Kills the module's key processes and reports one tracking event per kill result,
            // tagged with the button_entrance sent by the page.
            var (gameId, bundleName) = GetGameAndBundleInfo(modelData);
            string? entranceButton = null;
            if (modelData != null && !string.IsNullOrEmpty(modelData.Params))
            {
                var mapParams = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(modelData.Params);
                if (mapParams != null && mapParams.ContainsKey("button_entrance"))
                {
                    entranceButton = mapParams["button_entrance"].ToString();
                }
            }
            KRResUpdateModule? currentResUpdateModule = GetOrCreateResUpdateModule(gameId, bundleName);

            currentResUpdateModule?.ForceKillKeyProcesses((killResults) =>
            {
                foreach (var result in killResults)
                {
                    KRTrackReport.Report(new MineVan.KRTrack.KRTrackReportEvent(40831, "quitGame_click_confirm_result",
                        new Dictionary<string, object>
                        {
                            { "quitGame_result", result.ErrorCode == 0 },
                            { "quitGame_runningApp", result.ProcessPath },
                            { "error_code", result.ErrorCode },
                            { "error_msg", result.ErrorMessage },
                            { "button_entrance", entranceButton ?? string.Empty }
                        }));
                }

                // result is true whenever any kill result came back, even if some kills failed.
                // Per-process outcomes go only to tracking.
                var resultData = new Dictionary<string, object>
                {
                    { "result", killResults.Count > 0 }
                };
                HandleCallBackDataToH5(0, modelData, "success", resultData);
            });
        }

        /// <summary>
        /// 重定向游戏目录
        /// </summary>
        public void OnRedirectGameDir(KRH5CallClientModel modelData)
        {
            // Asks the module to adopt an existing install at dirPath. A missing gameId or dirPath
            // replies -1 params invalid. Otherwise the callback's fields are sent with a readable
            // message for error codes 0 to 6; any other code gets an empty message.
            if (modelData != null)
            {
                var (gameId, bundleName) = GetGameAndBundleInfo(modelData);
                KRResUpdateModule? currentResUpdateModule = GetOrCreateResUpdateModule(gameId, bundleName);
                if (currentResUpdateModule == null)
                {
                    HandleCallBackDataToH5(-1, modelData, "params invalid", null);
                    return;
                }
                var mapParams = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(modelData.Params);
                if (mapParams != null && mapParams.ContainsKey("dirPath"))
                {
                    var strInstalledGameDir = mapParams["dirPath"].ToString();
                    var mapData = new Dictionary<string, object>();

                    currentResUpdateModule.GetRedirectGameDirPath(strInstalledGameDir, (isAbort, redirectGameDir, succeed, errorCode) =>
                    {
                        mapData["redirectGameDir"] = redirectGameDir;
                        mapData["isAbort"] = isAbort;
                        mapData["success"] = succeed;
                        mapData["errorCode"] = errorCode;

                        string errorMessage = "";

                        switch (errorCode)
                        {
                            case 0:
                                errorMessage = "redirect game dir no error";
                                break;
                            case 1:
                                errorMessage = "redirect to root dir";
                                break;
                            case 2:
                                errorMessage = "redirect exe verify thumbs print invalid";
                                break;
                            case 3:
                                errorMessage = "redirect without resource";
                                break;
                            case 4:
                                errorMessage = "redirect with exception";
                                break;
                            case 5:
                                errorMessage = "redirect bundle incompatible";
                                break;
                            case 6:
                                errorMessage = "redirect migration failed";
                                break;
                        }
                        mapData["errorMessage"] = errorMessage;

                        HandleCallBackDataToH5(0, modelData, "success", mapData);
                    });
                }
                else
                {
                    HandleCallBackDataToH5(-1, modelData, "params invalid", null);
                }

            }
        }

        /// <summary>
        /// H5端打印日志回调到客户端侧输出
        /// </summary>
        public void OnPrintLog(KRH5CallClientModel modelData)
        {
            try
            {
                if (modelData != null)
                {
                    // Writes a page log line into the native log. log_level is cast straight to
                    // KRLogLevel, so the page must send the enum's numeric values.
                    var mapParams = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(modelData.Params);
                    if (mapParams != null && mapParams.ContainsKey("log_level") && mapParams.ContainsKey("log_msg"))
                    {
                        int logLevel = Convert.ToInt32(mapParams["log_level"].ToString());
                        string? logMsg = mapParams["log_msg"].ToString();
                        _logger.Log((KRLogLevel)logLevel, logMsg ?? "");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("HandlePrintLog exception " + ex.ToString());
            }
        }

        /// <summary>
        /// H5 端上报 SDK 数据埋点
        /// </summary>
        public void OnReportData(KRH5CallClientModel modelData)
        {
            // Relays a tracking event from the page. A well-formed body is reported and
            // acknowledged with code 0. A body that parses but lacks the required fields gets -1
            // params invalid. Parse errors, including null Params, get -1 with the exception
            // message.
            if (modelData == null)
            {
                return;
            }

            try
            {
                var trackEvent = CreateTrackReportEventFromReportData(modelData.Params);
                if (trackEvent != null)
                {
                    ReportTrackEvent(trackEvent);
                    ReplyReportDataToH5(modelData, 0, "success");
                }
                else
                {
                    ReplyReportDataToH5(modelData, -1, "params invalid");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("HandleReportData exception " + ex.ToString());
                ReplyReportDataToH5(modelData, -1, ex.Message);
            }
        }

        /// <summary>
        /// Virtual, so a derived class can replace the sending step. The default reports through
        /// KRTrackReport.
        /// </summary>
        protected virtual void ReportTrackEvent(KRTrackReportEvent trackEvent)
        {
            KRTrackReport.Report(trackEvent);
        }

        /// <summary>
        /// Virtual, so a derived class can replace the reply step. The default replies with a null
        /// payload.
        /// </summary>
        protected virtual void ReplyReportDataToH5(KRH5CallClientModel modelData, int code, string msg)
        {
            HandleCallBackDataToH5(code, modelData, msg, null);
        }

        private KRTrack.KRTrackReportEvent? CreateTrackReportEventFromReportData(string? reportParams)
        {
            // Requires event_id as a JSON number, event_name as a string and data as an object;
            // any mismatch yields null. GetInt32 throws for a non-integral or out-of-range
            // event_id, which the caller reports as an exception.
            using var params_json = System.Text.Json.JsonDocument.Parse(reportParams);
            JsonElement root = params_json.RootElement;

            if (root.TryGetProperty("event_id", out var eventIdElement) &&
                eventIdElement.ValueKind == JsonValueKind.Number &&
                root.TryGetProperty("event_name", out var eventNameElement) &&
                eventNameElement.ValueKind == JsonValueKind.String &&
                root.TryGetProperty("data", out var dataElement) &&
                dataElement.ValueKind == JsonValueKind.Object)
            {
                // data is converted into a dictionary of plain values, which become the event
                // parameters.
                var mapParams = (Dictionary<string, object>)JsonUtils.ConvertJsonToObject(dataElement);
                string gameId = ReadOptionalStringProperty(root, "gameId");
                string bundleName = ReadOptionalStringProperty(root, "bundleName");
                // gameId and bundleName are optional and attach a game context only when the game
                // is configured.
                var gameContext = TryCreateReportGameContext(gameId, bundleName);
                return new KRTrack.KRTrackReportEvent(eventIdElement.GetInt32(), eventNameElement.GetString(), mapParams, gameContext);
            }

            return null;
        }

        private KRTrack.KRTrackGameContext? TryCreateReportGameContext(string gameId, string bundleName)
        {
            // Returns null when no gameId is given, the game is not configured, or building fails.
            // A cached module supplies the full resource context. Otherwise a minimal context is
            // built from the game config alone, with no resource packs and an empty resource
            // directory.
            if (string.IsNullOrWhiteSpace(gameId))
            {
                return null;
            }

            string normalizedBundleName = string.IsNullOrWhiteSpace(bundleName) ? "default" : bundleName;
            try
            {
                var gameConfig = MineVanConfig.Get().GetGameConfig(gameId);
                if (gameConfig == null)
                {
                    _logger.LogWarning($"Create report game context skipped, game config not found, GameId={gameId}");
                    return null;
                }

                var resUpdateModule = _resUpdateModuleManager.GetResUpdateModule(gameId, normalizedBundleName);
                if (resUpdateModule != null)
                {
                    return KRTrackGameContextFactory.FromResourceConfig(resUpdateModule.GetResourceConfig());
                }

                // IsPackageTypeAware is set from whether the game config names a package state
                // path.
                return new KRTrack.KRTrackGameContext
                {
                    GameId = gameConfig.GameId,
                    GameName = gameConfig.GameIdentity,
                    ResId = gameConfig.ResId,
                    BundleName = normalizedBundleName,
                    ResourcePacks = Array.Empty<KRTrack.KRTrackResourcePackVersion>(),
                    IsPackageTypeAware = !string.IsNullOrEmpty(gameConfig.PackageStatePath),
                    ResDirPath = string.Empty,
                    PackageStateRelativePath = gameConfig.PackageStatePath
                };
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"Create report game context failed, GameId={gameId}, BundleName={normalizedBundleName}", null, null, ex);
                return null;
            }
        }

        /// <summary>
        /// A missing property gives empty text. A string gives its value, and other kinds give
        /// their JSON text, so the number 12 gives "12" and true gives "True".
        /// </summary>
        private static string ReadOptionalStringProperty(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out var property))
            {
                return string.Empty;
            }

            return property.ValueKind == JsonValueKind.String
                ? (property.GetString() ?? string.Empty)
                : property.ToString() ?? string.Empty;
        }

        /// <summary>
        /// 构建并持久化侧边栏游戏列表（含迁移 + 扫描安装目录）
        /// </summary>
        private List<string> BuildAndPersistSidebarGameIdentities(MineVan.KRConfig.KRPlatformUiState? uiState)
        {
            // Builds the sidebar order from three sources in priority order: the saved list,
            // cached resources whose install directory still exists, then a scan for installed
            // games. Each source only appends identities not yet seen, so the saved order is kept
            // and new games go to the end. Example: saved [A, B], resources add C, the scan finds
            // B and D, result [A, B, C, D].
            var gameIdentities = new List<string>();
            var seenIdentities = new HashSet<string>(StringComparer.Ordinal);
            var existingCount = 0;

            // 1) 从 SidebarGames 读取已有的有序列表
            if (uiState?.SidebarGames != null)
            {
                foreach (var item in uiState.SidebarGames)
                {
                    if (item == null || string.IsNullOrEmpty(item.GameIdentity))
                        continue;
                    if (seenIdentities.Add(item.GameIdentity))
                        gameIdentities.Add(item.GameIdentity);
                }
            }

            // Used afterwards to detect whether the later sources appended anything.
            existingCount = gameIdentities.Count;

            // 2) 从旧版 resources 缓存补全（保持历史兼容）
            try
            {
                var configInstance = MineVan.KRConfig.MineVanConfig.Get();
                var resourcesStr = KRUserPreference.Instance.ReadUserPreference(PREF_KEY_RESOURCES);
                if (configInstance != null && !string.IsNullOrEmpty(resourcesStr))
                {
                    var lResources = JsonUtils.SafeDeserialize<List<KRResUserCache>>(resourcesStr);
                    if (lResources != null)
                    {
                        foreach (var resource in lResources)
                        {
                            // A cached resource counts only with both ids set and an install
                            // directory that still exists on disk.
                            if (resource == null || string.IsNullOrEmpty(resource.ResId) || string.IsNullOrEmpty(resource.InstallDirPath)
                                || !Directory.Exists(resource.InstallDirPath))
                                continue;
                            var gameConfig = configInstance.GetGameConfigByResId(resource.ResId);
                            if (gameConfig != null && seenIdentities.Add(gameConfig.GameIdentity))
                            {
                                gameIdentities.Add(gameConfig.GameIdentity);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A broken resources preference only skips this source; the installed game scan
                // still runs.
                _logger.LogError("BuildAndPersistSidebarGameIdentities merge resources exception " + ex.ToString());
            }

            // 3) 扫描安装目录补全所有有效安装
            try
            {
                var installedGames = MineVan.KRConfig.KRGameInstallLocator.GetInstalledGames();
                foreach (var gameConfig in installedGames)
                {
                    if (gameConfig == null || string.IsNullOrEmpty(gameConfig.GameIdentity))
                        continue;
                    if (seenIdentities.Add(gameConfig.GameIdentity))
                    {
                        gameIdentities.Add(gameConfig.GameIdentity);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("BuildAndPersistSidebarGameIdentities scan installed games exception " + ex.ToString());
            }

            // 4) 持久化（仅首次构建：SidebarGames 不存在或实际内容发生变化时才写）
            if (uiState == null || gameIdentities.Count != existingCount)
            {
                try
                {
                    // Writes when no state existed or the sources appended games. Since sources
                    // only append, a count change means new entries. A missing state is replaced
                    // by a new one holding the list, even when the list is empty.
                    var toSave = uiState ?? new MineVan.KRConfig.KRPlatformUiState();
                    toSave.SidebarGames = gameIdentities.Select(gi => new MineVan.KRConfig.KRPlatformUiState.SidebarGame
                    {
                        GameIdentity = gi,
                    }).ToList();
                    // A failure here is logged, and the built list is still returned to the
                    // caller.
                    toSave.Save();
                }
                catch (Exception ex)
                {
                    _logger.LogError("BuildAndPersistSidebarGameIdentities persist exception " + ex.ToString());
                }
            }

            return gameIdentities;
        }

        /// <summary>
        /// 构建最近游戏上下文：优先使用保存值，否则返回空
        /// </summary>
        private Dictionary<string, object> BuildActiveGameScope(MineVan.KRConfig.KRPlatformUiState? uiState)
        {
            // Returns the stored dictionary object itself, not a copy, or a new empty one when no
            // scope was saved.
            if (uiState?.ActiveGameScope != null)
            {
                return uiState.ActiveGameScope;
            }
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// 由侧边栏游戏身份标识（gameIdentity）构建最近游戏上下文
        /// 若 RecentGames 中有记录则附带 gameId/bundleName，无记录时返回空 gameId/bundleName（前端按需下载获取）
        /// </summary>
        private Dictionary<string, object> BuildActiveGameScopeFromIdentity(string gameIdentity)
        {
            // Builds the scope for a pending navigation. The identity is always set. gameId and
            // bundleName come from RecentGames when a record with a gameId exists; otherwise both
            // stay empty. UI state is loaded again here rather than reusing the caller's copy.
            var scope = new Dictionary<string, object>
            {
                ["gameIdentity"] = gameIdentity,
                ["gameId"] = "",
                ["bundleName"] = ""
            };
            var uiState = MineVan.KRConfig.KRPlatformUiState.Load();
            if (uiState?.RecentGames != null && uiState.RecentGames.TryGetValue(gameIdentity, out var recent)
                && recent != null && !string.IsNullOrEmpty(recent.GameId))
            {
                scope["gameId"] = recent.GameId;
                scope["bundleName"] = recent.BundleName ?? "";
            }

            _logger.LogInformation($"BuildActiveGameScopeFromIdentity game={gameIdentity}, hasRecent={!string.IsNullOrEmpty(scope["gameId"] as string)}");
            return scope;
        }

        /// <summary>
        /// 构建 per-game 最近信息映射
        /// </summary>
        private Dictionary<string, object> BuildRecentGames(MineVan.KRConfig.KRPlatformUiState? uiState)
        {
            // Copies RecentGames into plain dictionaries for the page, skipping empty keys and
            // null records. Missing ids become empty text.
            var result = new Dictionary<string, object>();
            if (uiState?.RecentGames == null)
            {
                return result;
            }
            foreach (var kv in uiState.RecentGames)
            {
                if (string.IsNullOrEmpty(kv.Key) || kv.Value == null)
                    continue;
                result[kv.Key] = new Dictionary<string, object>
                {
                    ["gameId"] = kv.Value.GameId ?? "",
                    ["bundleName"] = kv.Value.BundleName ?? ""
                };
            }
            return result;
        }

        /// <summary>
        /// 获取启动器设置信息
        /// </summary>
        public void OnGetLauncherSettings(KRH5CallClientModel modelData)
        {
            // Gathers everything the settings page and sidebar need into one reply: language,
            // autostart, version, policy links, speed limit, close behavior, entry-hiding flags,
            // sidebar order, active scope and per-game recents. Building the sidebar may also save
            // UI state.
            try
            {
                if (modelData != null)
                {
                    Dictionary<string, object> mapData = new Dictionary<string, object>();

                    //语言设置数据
                    Dictionary<string, object> mapLanguageData = new Dictionary<string, object>();
                    var appInfo = MineVan.KRConfig.MineVanAppInfo.Get();
                    var config = MineVan.KRConfig.MineVanConfig.Get();
                    string curSelLanguage = KRLanguage.Instance.getSelLanguageCode();
                    // Without config, the language block is sent empty.
                    if (config != null)
                    {
                        if (config.SupportLanguagesArray != null)
                        {
                            mapLanguageData["support_languages"] = System.Text.Json.JsonSerializer.Serialize(config.SupportLanguagesArray);
                        }
                        mapLanguageData["sel_language"] = curSelLanguage;
                    }

                    mapData["language"] = mapLanguageData;

                    //开机启动
                    string autostartRegName = config?.LauncherAutoStartRegName ?? "";
                    bool bAutoStart = MineVan.MineVanSettings.MineVanSettings.Instance.IsLauncherAutoStartExisted(autostartRegName);
                    // Reported from the autostart entry actually present, not from a stored
                    // preference.
                    mapData["startup"] = bAutoStart ? "1" : "0";

                    //启动器版本号
                    mapData["launcher_ver"] = appInfo.Version;

                    //用户协议
                    mapData["termsofservice_url"] = config?.TermsOfServiceUrl[curSelLanguage] ?? "";

                    //隐私政策url
                    mapData["privacy_url"] = config?.PrivacyUrl[curSelLanguage] ?? "";

                    //儿童个人信息保护规则url
                    mapData["childPrivacy_url"] = config?.ChildPrivacyUrl?.TryGetValue(curSelLanguage, out var cu) == true ? cu : "";

                    // 限速
                    var speedlimit = KRUserPreference.Instance.ReadUserPreference(PREF_KEY_SPEED_LIMIT);
                    var speedLimitEnabled = KRUserPreference.Instance.ReadUserPreference(PREF_KEY_SPEED_LIMIT_ENABLED);
                    mapData[PREF_KEY_SPEED_LIMIT] = speedlimit ?? "0";
                    // The switch is resolved rather than raw: with no stored switch and a limit
                    // above zero, the page sees "1".
                    mapData[PREF_KEY_SPEED_LIMIT_ENABLED] = ResolveSpeedLimitEnabled(speedLimitEnabled, speedlimit);

                    //退出启动器设置
                    mapData["exit"] = ResolveEffectiveExitPreference()!;

                    //点击退出游戏，启动器窗口隐藏或显示设置
                    var hideLauncherAfterExitGame = KRUserPreference.Instance.ReadUserPreference("hideLauncherAfterExitGame");
                    mapData["hideLauncherAfterExitGame"] = hideLauncherAfterExitGame ?? "0";

                    //是否屏蔽 Steam Deck 的相关入口
                    var isSteamDeckEnv = IsSteamDeckEnv() ? "1" : "0";
                    // Every hide flag gets the same value, "1" when IsSteamDeckEnv reports true
                    // and "0" otherwise.
                    mapData["hideOpenGameDir"] = isSteamDeckEnv;
                    mapData["hideOpenGameLogDir"] = isSteamDeckEnv;
                    mapData["hideOpenLauncherLogDir"] = isSteamDeckEnv;
                    mapData["hideOpenGameScreenshotDir"] = isSteamDeckEnv;
                    mapData["hideBackgroundVideo"] = isSteamDeckEnv;
                    mapData["hideWindowMinimizeButton"] = isSteamDeckEnv;
                    mapData["hideCloseWindowOption"] = isSteamDeckEnv;
                    // A missing preference reads as "0"; stored text is sent as is, without
                    // normalization.
                    mapData[PREF_KEY_CONTINUE_DOWNLOAD_DURING_GAME] = KRUserPreference.Instance.ReadUserPreference(PREF_KEY_CONTINUE_DOWNLOAD_DURING_GAME) ?? "0";

                    // 加载平台界面状态
                    var platUiState = MineVan.KRConfig.KRPlatformUiState.Load();

                    //侧边栏游戏排序：构建并持久化游戏列表（含迁移 + 扫描安装目录）
                    var sidebarGameIdentities = BuildAndPersistSidebarGameIdentities(platUiState);
                    // The sidebar list is the merged and possibly saved build, not the raw saved
                    // list.
                    mapData["sidebarGames"] = sidebarGameIdentities.Select(gi => new Dictionary<string, object>
                    {
                        ["gameIdentity"] = gi
                    }).ToList();

                    //最近游戏上下文：先用pending检查是否需要导航到特定游戏
                    if (!string.IsNullOrEmpty(_pendingNavigateGameIdentity))
                    {
                        // A pending navigation set by SetPendingNavigateGame takes priority once
                        // and is then cleared, so later requests return the saved scope.
                        mapData["activeGameScope"] = BuildActiveGameScopeFromIdentity(_pendingNavigateGameIdentity);
                        _pendingNavigateGameIdentity = null;
                    }
                    else
                    {
                        mapData["activeGameScope"] = BuildActiveGameScope(platUiState);
                    }

                    //per-game 最近信息映射
                    mapData["recentGames"] = BuildRecentGames(platUiState);

                    HandleCallBackDataToH5(0, modelData, "success", mapData);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("HandleGetLauncherSettings exception " + ex.ToString());
            }
        }

        /// <summary>
        /// 设置启动器设置信息
        /// </summary>
        public void OnSetLauncherSettings(KRH5CallClientModel modelData)
        {
            // Applies any subset of settings present in Params; each block runs only when its key
            // is present. mapData collects before and after values for the setting_status report,
            // which is sent after the reply. An exception outside the UI state block ends the
            // handler with no reply and no report.
            try
            {
                if (modelData != null)
                {
                    var mapParams = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(modelData.Params);

                    if (mapParams != null)
                    {
                        Dictionary<string, object> mapData = new Dictionary<string, object>();
                        mapData["is_first_open"] = "false";

                        // 首先保存语言是否发送改变
                        if (mapParams.ContainsKey("language"))
                        {
                            string? strLanguageValue = mapParams["language"].ToString();
                            if (strLanguageValue != null)
                            {
                                // language arrives as a nested object. Its JsonElement text is
                                // deserialized a second time to read sel_language.
                                var mapLanguageValue = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(strLanguageValue);
                                if (mapLanguageValue != null && mapLanguageValue.ContainsKey("sel_language"))
                                {
                                    string localSelLanguage = KRLanguage.Instance.getSelLanguageCode();
                                    string? selLanguageValue = mapLanguageValue["sel_language"].ToString();
                                    mapData["starter_language_before"] = localSelLanguage;
                                    mapData["starter_language_after"] = selLanguageValue ?? "";
                                    // Only a non-empty code that differs from the current one
                                    // triggers the switch: the stored code changes, the UI culture
                                    // changes, and EVENT_CHANGE_LANGUAGE is raised. An unknown
                                    // culture name makes the CultureInfo constructor throw, which
                                    // the outer catch logs, and no reply is sent.
                                    if (!string.IsNullOrEmpty(selLanguageValue) && localSelLanguage != selLanguageValue)
                                    {
                                        KRLanguage.Instance.setSelLanguageCode(selLanguageValue);
                                        
                                        var cultureInfo = new CultureInfo(selLanguageValue);
                                        KRLanguageManager.Instance.ChangeLanguage(cultureInfo);
                                        
                                        // 广播语言改变通知
                                        var languageData = new MineVan.KRWebView.EventAggregator.KREventData();
                                        languageData.EventName = MineVan.KRWebView.EventAggregator.KREventAggregator.EVENT_CHANGE_LANGUAGE;
                                        MineVan.KRWebView.EventAggregator.KREventAggregator.Instance.RaiseEvent(languageData);
                                    }

                                    _logger.LogInformation($"localSelLanguage:{localSelLanguage},selLanguageValue:{selLanguageValue}");
                                }
                            }
                        }

                        // 开机启动
                        if (mapParams.ContainsKey("startup"))
                        {
                            var config = MineVan.KRConfig.MineVanConfig.Get();
                            if(config != null){
                                string autostartRegName = config?.LauncherAutoStartRegName ?? "";
                                bool bBeforeAutoStartExisted = MineVan.MineVanSettings.MineVanSettings.Instance.IsLauncherAutoStartExisted(autostartRegName);

                                string startupValue = mapParams["startup"]?.ToString() ?? "";
                                // Only "1" enables autostart. Any other value, including "true",
                                // removes the autostart entry.
                                bool bEnableAutoStart = (startupValue == "1") ? true : false;
                                _logger.LogInformation($"bBeforeAutoStartExisted:{bBeforeAutoStartExisted}, bEnableAutoStart:{bEnableAutoStart}");
                                // 设置启动器开机重启
                                if (bEnableAutoStart)
                                {
                                    string jumperExePath = MineVan.KRConfig.MineVanAppInfo.Get().LauncherJumperExePath;
                                    // Autostart points at the jumper executable path with no extra
                                    // arguments.
                                    MineVan.MineVanSettings.MineVanSettings.Instance.EnableLauncherAutoStart(true, autostartRegName, jumperExePath, "");
                                }
                                else
                                {
                                    MineVan.MineVanSettings.MineVanSettings.Instance.EnableLauncherAutoStart(false, autostartRegName, "", "");
                                }

                                mapData["autostart_before"] = bBeforeAutoStartExisted;
                                mapData["autostart_after"] = bEnableAutoStart;
                            }
                        }

                        // 限速
                        if (mapParams.ContainsKey(PREF_KEY_SPEED_LIMIT) || mapParams.ContainsKey(PREF_KEY_SPEED_LIMIT_ENABLED))
                        {
                            // Before values are read first, so the report compares against what
                            // was stored, with the switch resolved the same way
                            // getLauncherSettings resolves it.
                            string? beforeSpeedLimit = KRUserPreference.Instance.ReadUserPreference(PREF_KEY_SPEED_LIMIT);
                            string? beforeSpeedLimitEnabled = KRUserPreference.Instance.ReadUserPreference(PREF_KEY_SPEED_LIMIT_ENABLED);
                            string beforeSpeedLimitEnabledResolved = ResolveSpeedLimitEnabled(beforeSpeedLimitEnabled, beforeSpeedLimit);
                            double.TryParse(BuildEffectiveSpeedLimit(beforeSpeedLimit, beforeSpeedLimitEnabled), out var beforeSpeed);
                            // Report values are the effective limit multiplied by 1024. A limit of
                            // "2048" is reported as 2097152, and a limit that resolves off is
                            // reported as 0.
                            beforeSpeed *= 1024;

                            // Each key is written only when present, and the other keeps its
                            // stored value, so the effective limit can combine a new value with an
                            // old one.
                            string speedLimit = beforeSpeedLimit ?? "0";
                            bool? updateSpeedLimit = null;
                            if (mapParams.ContainsKey(PREF_KEY_SPEED_LIMIT))
                            {
                                speedLimit = mapParams[PREF_KEY_SPEED_LIMIT]?.ToString() ?? "0";
                                updateSpeedLimit = KRUserPreference.Instance.UpdateUserPreference(PREF_KEY_SPEED_LIMIT, speedLimit);
                            }

                            string? speedLimitEnabled = beforeSpeedLimitEnabled;
                            bool? updateSpeedLimitEnabled = null;
                            if (mapParams.ContainsKey(PREF_KEY_SPEED_LIMIT_ENABLED))
                            {
                                // The new switch is normalized against the limit now in effect, so
                                // "1" stays "1" and any other text is stored as "0". A JSON null
                                // switch falls back to deriving it from the limit.
                                speedLimitEnabled = ResolveSpeedLimitEnabled(mapParams[PREF_KEY_SPEED_LIMIT_ENABLED]?.ToString(), speedLimit);
                                updateSpeedLimitEnabled = KRUserPreference.Instance.UpdateUserPreference(PREF_KEY_SPEED_LIMIT_ENABLED, speedLimitEnabled);
                            }

                            // Example: stored limit "1024" with switch "1". A request
                            // {speedLimitEnabled: "0"} gives effective limit "0" and switch "0". A
                            // request {speedLimit: "4096"} alone gives effective limit "4096",
                            // because the stored switch still resolves on.
                            string effectiveSpeedLimit = BuildEffectiveSpeedLimit(speedLimit, speedLimitEnabled);
                            string effectiveSpeedLimitEnabled = ResolveSpeedLimitEnabled(speedLimitEnabled, speedLimit);
                            double.TryParse(effectiveSpeedLimit, out var afterSpeed);
                            afterSpeed *= 1024;
                            // An empty effective limit, which happens when the page sends an empty
                            // speedLimit with the switch on, skips applying a new download speed.
                            if (!string.IsNullOrEmpty(effectiveSpeedLimit))
                            {
                                if (double.TryParse(effectiveSpeedLimit, out var limitSpeedValue))
                                {
                                    // The downloader receives the limit divided by 1024, so "2048"
                                    // becomes 2 and a limit that resolves off becomes 0.
                                    double limitInMB = limitSpeedValue / 1024;
                                    KRDownloader.KRDownloader.GetInstance().SetLimitSpeed(limitInMB);
                                }
                                else
                                {
                                    _logger.LogError($"fail to parse speedlimit: {effectiveSpeedLimit}");
                                }
                            }

                            _logger.LogInformation($"bUpdateSpeedLimit:{updateSpeedLimit}, bUpdateSpeedLimitEnabled:{updateSpeedLimitEnabled}, speedLimit:{speedLimit}, speedLimitEnabled:{ResolveSpeedLimitEnabled(speedLimitEnabled, speedLimit)}, effectiveSpeedLimit:{effectiveSpeedLimit}, dBeforeSpeedLimit:{beforeSpeed}, dAfterSpeedLimit:{afterSpeed}");

                            mapData["speedLimit_before"] = beforeSpeed.ToString();
                            mapData["speedLimit_after"] = afterSpeed.ToString();
                            mapData["speedLimitEnabled_before"] = beforeSpeedLimitEnabledResolved;
                            mapData["speedLimitEnabled_after"] = effectiveSpeedLimitEnabled;
                        }

                        // 退出启动器设置
                        if (mapParams.ContainsKey("exit"))
                        {
                            string? beforeExit = KRUserPreference.Instance.ReadUserPreference("exit");
                            string beforeExitToInterface = "minimize";
                            // A stored "true" in any case maps to quitapp; everything else,
                            // including no value, maps to minimize.
                            if(!string.IsNullOrEmpty(beforeExit) && beforeExit.Equals("true", StringComparison.OrdinalIgnoreCase)){
                                beforeExitToInterface = "quitapp";
                            }

                            bool bSuccess =false;
                            string? exitValue = mapParams["exit"]?.ToString();
                            if (exitValue != null)
                            {
                                // The raw exit value is stored without normalization. A JSON null
                                // leaves the preference unchanged and bSuccess false.
                                bSuccess = KRUserPreference.Instance.UpdateUserPreference("exit", exitValue);
                            }

                            string afterExitToInterface = "minimize";
                            if (!string.IsNullOrEmpty(exitValue) && exitValue.Equals("true", StringComparison.OrdinalIgnoreCase))
                            {
                                afterExitToInterface = "quitapp";
                            }

                            _logger.LogInformation($"exit:{exitValue},bSuccess:{bSuccess},MainterfaceBefore:{beforeExitToInterface},MainterfaceAfter:{afterExitToInterface}");
                            mapData["close_maininterface_before"] = beforeExitToInterface;
                            mapData["close_maininterface_after"] = afterExitToInterface;
                        }

                        // 退出游戏启动器是否显示设置
                        if (mapParams.ContainsKey("hideLauncherAfterExitGame"))
                        {
                            // A missing preference counts as not hidden. The new value is
                            // normalized to "1" or "0" before saving.
                            bool bBeforeHide = (KRUserPreference.Instance.ReadUserPreference("hideLauncherAfterExitGame") ?? "0") == "1";
                            string hide = mapParams["hideLauncherAfterExitGame"]?.ToString() ?? "0";
                            bool bAfterHide = hide == "1";
                            bool bSuccess = KRUserPreference.Instance.UpdateUserPreference("hideLauncherAfterExitGame", bAfterHide ? "1" : "0");
                            _logger.LogInformation($"{bSuccess},hide:{hide}, bBeforeHide:{bBeforeHide}, bAfterHide:{bAfterHide}");
                            mapData["quitGameNoshow_before"] = bBeforeHide;
                            mapData["quitGameNoshow_after"] = bAfterHide;
                        }

                        if (mapParams.ContainsKey(PREF_KEY_CONTINUE_DOWNLOAD_DURING_GAME))
                        {
                            // Both values are normalized, so the report always shows "1" or "0"
                            // whatever text was stored or sent.
                            string beforeContinueDownloadDuringGame = NormalizeSwitchSettingValue(KRUserPreference.Instance.ReadUserPreference(PREF_KEY_CONTINUE_DOWNLOAD_DURING_GAME));
                            string afterContinueDownloadDuringGame = mapParams[PREF_KEY_CONTINUE_DOWNLOAD_DURING_GAME]?.ToString() ?? "0";
                            afterContinueDownloadDuringGame = NormalizeSwitchSettingValue(afterContinueDownloadDuringGame);
                            bool bSuccessContinueDownloadDuringGame = KRUserPreference.Instance.UpdateUserPreference(PREF_KEY_CONTINUE_DOWNLOAD_DURING_GAME, afterContinueDownloadDuringGame);
                            _logger.LogInformation($"continueDownloadDuringGame:{afterContinueDownloadDuringGame}, bUpdate:{bSuccessContinueDownloadDuringGame}");
                            mapData["continueDownloadDuringGame_before"] = beforeContinueDownloadDuringGame;
                            mapData["continueDownloadDuringGame_after"] = afterContinueDownloadDuringGame;
                        }

                        // 侧边栏排序 + 最近游戏上下文（独立存储，通过 KRPlatformUiState 持久化）
                        bool bHasSidebarGames = mapParams.ContainsKey("sidebarGames");
                        bool bHasActiveGameScope = mapParams.ContainsKey("activeGameScope");
                        if (bHasSidebarGames || bHasActiveGameScope)
                        {
                            try
                            {
                                // Loaded once and saved once after both blocks, so sidebar and
                                // scope changes land in a single write. A missing state starts
                                // from a new one.
                                var platUiState = MineVan.KRConfig.KRPlatformUiState.Load()
                                    ?? new MineVan.KRConfig.KRPlatformUiState();

                                // Captured before any change, so the report shows the previous
                                // order and scope.
                                var beforeSidebarGameIdentities = ReadSidebarGameIdentities(platUiState);
                                var beforeSidebarGames = BuildSidebarGamesSettingStatusValue(beforeSidebarGameIdentities);
                                var beforeActiveGameScope = BuildActiveGameScope(platUiState);

                                if (bHasSidebarGames)
                                {
                                    // sidebarGames arrives as JSON text of [{gameIdentity: …}].
                                    // Entries without an identity and later duplicates are
                                    // dropped. Empty or unparsable text replaces the saved list
                                    // with an empty one.
                                    var sidebarGamesValue = mapParams["sidebarGames"]?.ToString();
                                    var newSidebarGames = new List<MineVan.KRConfig.KRPlatformUiState.SidebarGame>();
                                    if (!string.IsNullOrEmpty(sidebarGamesValue))
                                    {
                                        var entries = JsonUtils.SafeDeserialize<List<Dictionary<string, string>>>(sidebarGamesValue);
                                        if (entries != null)
                                        {
                                            var seenIdentities = new HashSet<string>(StringComparer.Ordinal);
                                            foreach (var entry in entries)
                                            {
                                                if (entry != null
                                                    && entry.TryGetValue("gameIdentity", out var gameIdentity)
                                                    && !string.IsNullOrEmpty(gameIdentity)
                                                    && seenIdentities.Add(gameIdentity))
                                                {
                                                    newSidebarGames.Add(new MineVan.KRConfig.KRPlatformUiState.SidebarGame
                                                    {
                                                        GameIdentity = gameIdentity,
                                                    });
                                                }
                                            }
                                        }
                                    }
                                    platUiState.SidebarGames = newSidebarGames;
                                    _logger.LogInformation($"sidebarGames updated, count:{newSidebarGames.Count}");

                                    mapData["sidebarGames_before"] = SerializeSettingStatusValue(beforeSidebarGames);
                                    mapData["sidebarGames_after"] = SerializeSettingStatusValue(
                                        BuildSidebarGamesSettingStatusValue(newSidebarGames.Select(item => item.GameIdentity)));
                                }

                                if (bHasActiveGameScope)
                                {
                                    // A scope without a non-empty gameIdentity, or an empty or
                                    // unparsable value, clears the saved scope to an empty map.
                                    var strGameScopeValue = mapParams["activeGameScope"]?.ToString();
                                    var mapScopeValue = new Dictionary<string, object>();
                                    if (!string.IsNullOrEmpty(strGameScopeValue))
                                    {
                                        var parsed = JsonUtils.SafeDeserialize<Dictionary<string, object>>(strGameScopeValue);
                                        if (parsed != null)
                                        {
                                            if (parsed.TryGetValue("gameIdentity", out var gameIdentityObj) && gameIdentityObj != null)
                                            {
                                                string gameIdentity = gameIdentityObj.ToString();
                                                if (!string.IsNullOrEmpty(gameIdentity))
                                                {
                                                    mapScopeValue["gameIdentity"] = gameIdentity;
                                                    mapScopeValue["gameId"] = parsed.TryGetValue("gameId", out var gameIdObj) ? gameIdObj?.ToString() ?? "" : "";
                                                    mapScopeValue["bundleName"] = parsed.TryGetValue("bundleName", out var bundleNameObj) ? bundleNameObj?.ToString() ?? "" : "";
                                                }
                                            }
                                        }
                                    }
                                    platUiState.ActiveGameScope = mapScopeValue;
                                    _logger.LogInformation($"activeGameScope updated, empty:{mapScopeValue.Count == 0}");

                                    mapData["activeGameScope_before"] = SerializeSettingStatusValue(beforeActiveGameScope);
                                    mapData["activeGameScope_after"] = SerializeSettingStatusValue(mapScopeValue);

                                    // 同步更新 RecentGames 映射，以原始 gameIdentity 作为键写入
                                    if (mapScopeValue.TryGetValue("gameIdentity", out var gi) && gi != null)
                                    {
                                        // RecentGames keeps the last gameId and bundleName per
                                        // identity, and is updated only when the scope carries a
                                        // gameId, so clearing the scope leaves recents untouched.
                                        string gameIdentity = gi.ToString()!;
                                        if (!string.IsNullOrEmpty(gameIdentity))
                                        {
                                            string gameId = mapScopeValue.TryGetValue("gameId", out var gameIdObj) ? gameIdObj?.ToString() ?? "" : "";
                                            string bundleName = mapScopeValue.TryGetValue("bundleName", out var bundleNameObj) ? bundleNameObj?.ToString() ?? "" : "";
                                            if (!string.IsNullOrEmpty(gameId))
                                            {
                                                platUiState.RecentGames[gameIdentity] = new MineVan.KRConfig.KRPlatformUiState.RecentGame
                                                {
                                                    GameId = gameId,
                                                    BundleName = bundleName
                                                };
                                                _logger.LogInformation($"recentGames updated for {gameIdentity}");
                                            }
                                        }
                                    }
                                }

                                platUiState.Save();
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError("set platform ui state exception " + ex.ToString());
                            }
                        }

                        // The reply goes out before the report, and ReportSettingStatus finishes
                        // asynchronously after its disk query.
                        HandleCallBackDataToH5(0, modelData, "success", null);

                        // 上报检测的入口相关配置设置状态
                        ReportSettingStatus(mapData);

                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("HandleSetLauncherSettings exception " + ex.ToString());
            }
        }

        /// <summary>
        /// 在系统默认浏览器中打开URL
        /// </summary>
        public void OnOpenExternalBrowser(KRH5CallClientModel modelData)
        {
            // Only absolute http or https URLs are opened through the shell; anything else is
            // ignored. The page gets a success reply in both cases.
            try
            {
                if (modelData != null)
                {
                    var mapParams = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(modelData.Params);
                    if (mapParams != null && mapParams.ContainsKey("url"))
                    {
                        var url = mapParams["url"].ToString();
                        if (Uri.TryCreate(url, UriKind.Absolute, out var uri)
                            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                        {
                            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                        }
                    }
                    HandleCallBackDataToH5(0, modelData, "success", null);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("HandleOpenExternalBrowser exception " + ex.ToString());
            }
        }

        /// <summary>
        /// 检测启动器更新
        /// </summary>
        public void OnCheckLauncherUpdate(KRH5CallClientModel modelData)
        {
            // Requires maxRequestTimes, singleRequestTimeout in seconds, and currentScene. A
            // missing one replies -1 params invalid, and non-integer text for either number throws
            // into the catch with no reply.
            try
            {
                if (modelData != null)
                {
                    var mapParams = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(modelData.Params);
                    if (mapParams == null || !mapParams.TryGetValue("maxRequestTimes", out var maxRequestTimesRaw)
                        || !mapParams.TryGetValue("singleRequestTimeout", out var singleRequestTimeoutRaw)
                        || !mapParams.TryGetValue("currentScene", out var currentSceneRaw))
                    {
                        _logger.LogError("params invalid");
                        HandleCallBackDataToH5(-1, modelData, "params invalid", null);
                        return;
                    }
                    var maxRequestTimes = Convert.ToInt32(maxRequestTimesRaw.ToString());
                    var timeoutSeconds = Convert.ToInt32(singleRequestTimeoutRaw.ToString());
                    string scene = currentSceneRaw?.ToString() ?? string.Empty;
                        

                    ((App)Application.Current).SelfUpdater.CheckUpdate(maxRequestTimes, TimeSpan.FromSeconds(timeoutSeconds), (result) =>
                    {
                        var mapData = new Dictionary<string, object>();

                        if (scene == "init") // 初始化场景
                        {
                            if (result.ServerConfig == null || result.ServerConfig.NativeUpdateDialogSwitch == 1)
                            {
                                _logger.LogWarning("result server config is null or NativeUpdateDialogSwitch is enabled");
                                // ServerConfig 为 null 表示无有效服务端数据，或平台关闭原生升级弹窗（NativeUpdateDialogSwitch=1）
                                mapData["needUpdate"] = false;
                                ((App)Application.Current).PostCheckUpdateResultHandleEvent(result);
                            }
                            else
                            {
                                mapData["needUpdate"] = result.NeedUpdate;
                            }
                        }
                        else
                        {
                            // Scenes other than init report NeedUpdate as returned, without the
                            // native dialog check.
                            mapData["needUpdate"] = result.NeedUpdate;
                        }

                        mapData["errorCode"] = result.ErrorCode; 
                        mapData["errorMessage"] = result.ErrorMessage;
                        // These fields are null when no resource info came back, for example on
                        // errors.
                        mapData["changelog"] = result.Resource?.ChangeLog;
                        mapData["size"] = result.Resource?.ResourceInfo.Size;
                        mapData["version"] = result.Resource?.ResourceInfo.Version;

                        HandleCallBackDataToH5(0, modelData, "success", mapData);
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("HandleCheckLauncherUpdate exception " + ex.ToString());
            }
        }

        /// <summary>
        /// 启动器自更新
        /// </summary>
        public void OnLauncherUpdate(KRH5CallClientModel modelData)
        {
            try
            {
                if (modelData != null)
                {
                    // ExecUpdate returns a nullable code. Success requires it to equal NO_ERROR,
                    // so a null code counts as failure.
                    int? errorCode = ((App)Application.Current).SelfUpdater.ExecUpdate();
                    bool bSuccess = false;
                    if (errorCode == MineVan.KRSelfUpdate.KRSelfUpdateError.NO_ERROR)
                    {
                        bSuccess = true;
                    }

                    var mapData = new Dictionary<string, object>
                    {
                        { "success", bSuccess },
                        { "errorCode", errorCode }
                    };

                    HandleCallBackDataToH5(0, modelData, "success", mapData);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("HandleLauncherUpdate exception " + ex.ToString());
            }
        }

        /// <summary>
        /// H5获取启动器配置信息
        /// </summary>
        public void OnGetLauncherConf(KRH5CallClientModel modelData)
        {
            try
            {
                if (modelData != null)
                {
                    var config = MineVan.KRConfig.MineVanConfig.Get();
                    if (config != null)
                    {
                        // Round-trips the config through JSON to get a dictionary of its
                        // serialized properties. No reply is sent when config is missing.
                        Dictionary<string,object>? mapKRConf = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(System.Text.Json.JsonSerializer.Serialize(config));
                        HandleCallBackDataToH5(0, modelData, "success", mapKRConf);
                    }
                    
                    
                }
            }catch (Exception ex)
            {
                _logger.LogError("HandleGetLauncherConf exception " + ex.ToString());
            }
        }

        /// <summary>
        /// 设置游戏安装路径
        /// </summary>
        public void OnSetGameDirPath(KRH5CallClientModel modelData)
        {
            try
            {
                if (modelData != null)
                {
                    // The core returns the envelope fields, so this handler replies once.
                    // Exceptions reply with code -1 and the exception message.
                    var result = SetGameDirPathCore(modelData);
                    HandleCallBackDataToH5(result.code, modelData, result.msg, result.data);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("HandleSetGameDirPath exception " + ex.ToString());
                HandleCallBackDataToH5(-1, modelData, ex.Message, null);
            }
        }

        /// <summary>
        /// SetGameDirPath 核心业务逻辑
        /// </summary>
        private (int code, string msg, Dictionary<string, object>? data) SetGameDirPathCore(KRH5CallClientModel modelData)
        {
            // Checks in order that a module exists (which needs a gameId), that Params parse with
            // gameDirPath, and that the path is non-empty; each failure returns -1 params invalid.
            // A module may be registered even when a later check fails.
            var (gameId, bundleName) = GetGameAndBundleInfo(modelData);
            var currentResUpdateModule = GetOrCreateResUpdateModule(gameId, bundleName);

            if (modelData == null || currentResUpdateModule == null)
            {
                return (-1, "params invalid", null);
            }
            var mapParams = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(modelData.Params);
            if (mapParams == null || !mapParams.TryGetValue("gameDirPath", out var gameDirPathObj))
            {
                return (-1, "params invalid", null);
            }
            string gameDirPath = gameDirPathObj.ToString();
            if (string.IsNullOrEmpty(gameDirPath))
            {
                return (-1, "params invalid", null);
            }
            
            // The path is handed to the module as given; existence is not checked here.
            currentResUpdateModule.SetResDirPath(gameDirPath);
            return (0, "success", null);
        }

        /// <summary>
        /// 获取游戏资源安装目录
        /// </summary>
        public void OnGetGameDirPath(KRH5CallClientModel modelData)
        {
            try
            {
                if (modelData != null)
                {
                    var (gameId, bundleName) = GetGameAndBundleInfo(modelData);
                    // An empty gameId yields an empty path instead of an error.
                    string gameDirPath = GetOrCreateResUpdateModule(gameId, bundleName)?.GetGameDirPath() ?? "";

                    Dictionary<string, object> mapData = new Dictionary<string, object>();
                    mapData["gameDirPath"] = gameDirPath;
                    HandleCallBackDataToH5(0, modelData, "success", mapData);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("HandleGetGameDirPath exception " + ex.ToString());
            }
        }

        /// <summary>
        /// 设置游戏的更新包类型
        /// </summary>
        public void OnSetPackageType(KRH5CallClientModel modelData)
        {
            // packageType must be a non-empty value. The reply carries the module's boolean result
            // under success, with code 0 even when that result is false.
            try
            {
                if (modelData == null) return;
                
                var (gameId, bundleName) = GetGameAndBundleInfo(modelData);
                var currentResUpdateModule = GetOrCreateResUpdateModule(gameId, bundleName);
                
                if (currentResUpdateModule == null)
                {
                    HandleCallBackDataToH5(-1, modelData, "params invalid", null);
                    return;
                }
                
                var mapParams = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(modelData.Params);
                if (mapParams == null || !mapParams.TryGetValue("packageType", out var packageTypeObj))
                {
                    HandleCallBackDataToH5(-1, modelData, "params invalid", null);
                    return;
                }
                
                string packageType = packageTypeObj?.ToString();
                if (string.IsNullOrEmpty(packageType))
                {
                    HandleCallBackDataToH5(-1, modelData, "params invalid", null);
                    return;
                }
                
                bool success = currentResUpdateModule.SetPackageType(packageType);
                
                var mapData = new Dictionary<string, object>();
                mapData["success"] = success;
                HandleCallBackDataToH5(0, modelData, "success", mapData);
            }
            catch (Exception ex)
            {
                _logger.LogError("OnSetPackageType exception " + ex.ToString());
                HandleCallBackDataToH5(-1, modelData, ex.Message, null);
            }
        }

        /// <summary>
        /// 启动游戏进程
        /// </summary>
        public void OnStartGameProcess(KRH5CallClientModel modelData)
        {
            // Launches the game through the module and wires three callbacks. The launch result is
            // sent to the page and, on success, the launcher minimizes and leaves the taskbar. A
            // running-state change restores the window once the game is no longer running. The
            // keep-running flag shows a restart notice and reports a tag when set, and reports its
            // removal otherwise.
            if (modelData != null)
            {
                var (gameId, bundleName) = GetGameAndBundleInfo(modelData);
                var mapParams = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(modelData.Params);
                // gameName is needed only for the restart notice.
                string gameName = "";
                if (mapParams != null && mapParams.ContainsKey("gameId"))
                {
                    KRGameConfig? gameConfig = MineVanConfig.Get().GetGameConfig(gameId);

                    if (gameConfig != null)
                    {
                        string curSelLanguage = KRLanguage.Instance.getSelLanguageCode();
                        gameName = gameConfig.GetGameName(curSelLanguage);

                    }
                }
                var currentResUpdateModule = GetOrCreateResUpdateModule(gameId, bundleName);
                if (currentResUpdateModule == null)
                {
                    HandleCallBackDataToH5(-1, modelData, "params invalid", null);
                    return;
                }
                currentResUpdateModule.StartGameProcess((success, errorCode, errorMessage) =>
                {
                    var mapData = new Dictionary<string, object>();
                    var startResult = new Dictionary<string, object> {
                        {"success", success },
                        {"errorCode", errorCode},
                        {"errorMessage",errorMessage }
                    };
                    mapData["startGameProcessResult"] = startResult;

                    HandleCallBackDataToH5(0, modelData, "success", mapData);

                    if (success)
                    {
                        var gameLaunchSucceeded = new MineVan.KRWebView.EventAggregator.KREventData();
                        gameLaunchSucceeded.EventName = MineVan.KRWebView.EventAggregator.KREventAggregator.EVENT_MINIMIZED_AND_HIDDEN_IN_TASKBAR;
                        MineVan.KRWebView.EventAggregator.KREventAggregator.Instance.RaiseEvent(gameLaunchSucceeded);
                    }
                }, (isGameRunning) =>
                {
                    var mapData = new Dictionary<string, object>();
                    mapData["isGameRunning"] = isGameRunning;

                    HandleCallBackDataToH5(0, modelData, "success", mapData);

                    if (!isGameRunning)
                    {
                        var restoreWnd = new MineVan.KRWebView.EventAggregator.KREventData();
                        restoreWnd.EventName = MineVan.KRWebView.EventAggregator.KREventAggregator.EVENT_RESTORE_WND;
                        MineVan.KRWebView.EventAggregator.KREventAggregator.Instance.RaiseEvent(restoreWnd);
                    }
                }, (restarting) =>
                {
                    if(restarting){
                        Dictionary<string, object> mapParams = new Dictionary<string, object>();
                        mapParams["content"] = KRLanguageManager.Instance["GameRestarting"];

                        mapParams["gameName"] = gameName;
                        var runWnd = new MineVan.KRWebView.EventAggregator.KREventData();
                        runWnd.EventName = MineVan.KRWebView.EventAggregator.KREventAggregator.EVENT_SHOW_NOTIFY_WND;
                        runWnd.Params = mapParams;
                        MineVan.KRWebView.EventAggregator.KREventAggregator.Instance.RaiseEvent(runWnd);

                        KRTrackReport.Report(new MineVan.KRTrack.KRTrackReportEvent(40514, "starter_game_keepRunning_write_tag", new Dictionary<string, object>()));
                    }else{
                        KRTrackReport.Report(new MineVan.KRTrack.KRTrackReportEvent(40515, "starter_game_keepRunning_delete_tag", new Dictionary<string, object>()));
                    }
                });
            }
        }

        /// <summary>
        /// 获取磁盘相关信息
        /// </summary>
        public void OnGetDiskInfo(KRH5CallClientModel modelData)
        {
            // Reports disk facts for gameDirPath together with the module's download and
            // uncompressed sizes. -1 marks any value that could not be determined. Requests
            // without gameDirPath get no reply.
            try
            {
                if (modelData != null)
                {
                    var mapParams = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(modelData.Params);
                    if (mapParams != null && mapParams.ContainsKey("gameDirPath"))
                    {
                        string? gameDirPath = mapParams["gameDirPath"]?.ToString() ?? "";
                        var (gameId, bundleName) = GetGameAndBundleInfo(modelData);

                        KRDiskUtils.GetPathDiskInfoAsync(gameDirPath, (diskInfo) =>
                        {
                            Dictionary<string, object> mapData = new Dictionary<string, object>();
                            // A null available size becomes -1.
                            mapData["diskAvailableSize"] = diskInfo.AvailableSize ?? -1L;
                            mapData["ssd"] = diskInfo.IsSSD;
                            mapData["ssdDrives"] = diskInfo.SSDDrives;
                            mapData["errMsg"] = diskInfo.ErrorMsg ?? string.Empty;

                            // 添加所有驱动器信息
                            if (diskInfo.AllDrives != null)
                            {
                                mapData["drivers"] = diskInfo.AllDrives.Select(d => new Dictionary<string, object>
                                {
                                    ["driveLetter"] = d.DriveLetter,
                                    ["diskType"] = d.DiskType,
                                    ["availableSize"] = d.AvailableSize,
                                    ["totalSize"] = d.TotalSize
                                }).ToList();
                            }

                            // The module is resolved inside the disk callback, after the disk
                            // query finished.
                            var currentResUpdateModule = GetOrCreateResUpdateModule(gameId, bundleName);

                            if (currentResUpdateModule != null)
                            {
                                currentResUpdateModule.CheckLocalState((result) =>
                                {
                                    if (result.Succ && result.StateInfo != null)
                                    {
                                        mapData["downloadSize"] = result.StateInfo.Size;
                                        mapData["unCompressSize"] = result.StateInfo.NeededSize;
                                    }
                                    else
                                    {
                                        mapData["downloadSize"] = -1L;
                                        mapData["unCompressSize"] = -1L;
                                    }

                                    _logger.LogInformation($"{diskInfo.AvailableSize},{diskInfo.IsSSD},{diskInfo.SSDDrives},downloadSize={mapData["downloadSize"]},unCompressSize={mapData["unCompressSize"]}");

                                    HandleCallBackDataToH5(0, modelData, "success", mapData);
                                });
                            }
                            else
                            {
                                mapData["downloadSize"] = -1L;
                                mapData["unCompressSize"] = -1L;

                                _logger.LogInformation($"{diskInfo.AvailableSize},{diskInfo.IsSSD},{diskInfo.SSDDrives},downloadSize=-1,unCompressSize=-1");

                                HandleCallBackDataToH5(0, modelData, "success", mapData);
                            }
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("HandleGetDiskInfo exception " + ex.ToString());
            }
        }

        /// <summary>
        /// 获取启动器盘相关信息
        /// </summary>
        public void OnGetLauncherDiskInfo(KRH5CallClientModel modelData)
        {
            try
            {
                if (modelData != null)
                {  
                    // Same disk facts for the drive holding the launcher executable, without the
                    // drive list or package sizes.
                    KRDiskUtils.GetPathDiskInfoAsync(MineVan.KRConfig.MineVanAppInfo.Get().ExeDirPath, (diskInfo) =>
                    {
                        Dictionary<string, object> mapData = new Dictionary<string, object>();
                        mapData["diskAvailableSize"] = diskInfo.AvailableSize ?? -1L;
                        mapData["ssd"] = diskInfo.IsSSD;
                        mapData["ssdDrives"] = diskInfo.SSDDrives;
                        _logger.LogInformation($"{diskInfo.AvailableSize},{diskInfo.IsSSD},{diskInfo.SSDDrives}");
                        HandleCallBackDataToH5(0, modelData, "success", mapData);
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("HandleGetLauncherDiskInfo exception " + ex.ToString());
            }
        }

        /// <summary>
        /// 获取用户选择的安装目录
        /// </summary>
        public void OnSelectGameInstallDir(KRH5CallClientModel modelData)
        {
            try
            {
                // Opens a folder picker starting at gameDirPath. A null result, such as a
                // cancelled picker, is sent as empty text. Requests missing either key get no
                // reply.
                var mapParams = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(modelData.Params);
                Dictionary<string, object> mapData = new Dictionary<string, object>();
                if (mapParams != null && mapParams.ContainsKey("gameDirPath") && mapParams.ContainsKey("gameId"))
                {
                    string defaultPath = mapParams["gameDirPath"].ToString() ?? "";
                    string gameId = mapParams["gameId"].ToString() ?? "";
                    string selectedPath = KRWindowUtils.SelectGameInstallDir(defaultPath, gameId) ?? "";
                    mapData["selected_dir_path"] = selectedPath;
                    HandleCallBackDataToH5(0, modelData, "success", mapData);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("HandleSelectGameInstallDir exception " + ex.ToString());

                //查询失败也返回成功，路径为默认安装目录
                var (gameId, bundleName) = GetGameAndBundleInfo(modelData);
                // The fallback reply uses the module's default directory and registers a module
                // for the game if none was cached.
                var resModule = GetOrCreateResUpdateModule(gameId, bundleName);
                Dictionary<string, object> mapData = new Dictionary<string, object>();
                mapData["selected_dir_path"] = resModule?.GetDefaultGameDirPath() ?? "";
                HandleCallBackDataToH5(0, modelData, "success", mapData);
            }
        }

        /// <summary>
        /// 获取启动器语言代码
        /// </summary>
        public void OnGetLauncherLanguageCode(KRH5CallClientModel modelData)
        {
            try
            {
                string selLanguageCode = KRLanguage.Instance.getSelLanguageCode();

                Dictionary<string, object> mapData = new Dictionary<string, object>();
                mapData["languageCode"] = selLanguageCode;

                HandleCallBackDataToH5(0, modelData, "success", mapData);
            }
            catch (Exception ex)
            {
                _logger.LogError("HandleGetLauncherLanguageCode exception " + ex.ToString());
            }
        }

        /// <summary>
        /// 获取本机显卡信息
        /// </summary>
        public void OnGetGpuInfo(KRH5CallClientModel modelData)
        {
            try
            {
                // The names are sent as returned by GetGpuNames and also logged joined by commas.
                var gpuNames = DeviceUtils.GetGpuNames();
                var mapData = new Dictionary<string, object>();
                mapData["gpuNames"] = gpuNames;
                _logger.LogInformation("OnGetGpuInfo gpuNames: [" + string.Join(", ", gpuNames) + "]");
                HandleCallBackDataToH5(0, modelData, "success", mapData);
            }
            catch (Exception ex)
            {
                _logger.LogError("OnGetGpuInfo exception " + ex.ToString());
            }
        }

        /// <summary>
        /// 获取设备信息
        /// </summary>
        public void OnGetDeviceInfo(KRH5CallClientModel modelData)
        {
            // Starts the query without awaiting it. The task handles its own exceptions, and each
            // path through it ends in one reply call.
            _ = QueryDeviceInfoAsync(modelData, (code, msg, data) =>
                HandleCallBackDataToH5(code, modelData, msg, data));
        }

        private async Task QueryDeviceInfoAsync(
            KRH5CallClientModel modelData,
            Action<int, string, Dictionary<string, object>?> reply)
        {
            int code = 0;
            string msg = "success";
            Dictionary<string, object>? data = null;
            try
            {
                // An invalid context replies at once and returns, so the trailing reply is not
                // reached.
                if (!TryGetDeviceInfoContext(modelData.Params, out var resolvePath, out var defaultPath))
                {
                    code = -1;
                    msg = "params invalid";
                    reply(code, msg, null);
                    return;
                }

                // ConfigureAwait(false) lets the rest run on a pool thread. The reply still
                // reaches the page, because HandleCallBackDataToH5 dispatches to the UI thread.
                var snapshot = await KRDeviceInfoService.Instance.QueryAsync(resolvePath, defaultPath).ConfigureAwait(false);
                data = snapshot.ToDictionary();
            }
            catch (Exception ex)
            {
                code = -1;
                msg = "fail";
                _logger.LogError("OnGetDeviceInfo failed", null, null, ex);
            }

            reply(code, msg, data);
        }

        /// <summary>
        /// Validates Params and prepares where to look for the install. gameId must be a non-blank
        /// string naming a configured game. bundleName is optional, but when present it must be a
        /// non-blank string that is "default" or a bundle listed for the game. Any failure returns
        /// false with a null resolvePath and an empty defaultPath.
        /// </summary>
        private bool TryGetDeviceInfoContext(string? parameters, out Func<string>? resolvePath, out string defaultPath)
        {
            resolvePath = null;
            defaultPath = string.Empty;

            if (string.IsNullOrWhiteSpace(parameters))
            {
                return false;
            }

            JsonDocument paramsDoc;
            try
            {
                paramsDoc = JsonDocument.Parse(parameters);
            }
            catch (JsonException)
            {
                return false;
            }

            // Takes ownership after a successful parse, so the document is disposed on every later
            // return.
            using var doc = paramsDoc;
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("gameId", out var gameIdElement) ||
                gameIdElement.ValueKind != JsonValueKind.String ||
                string.IsNullOrWhiteSpace(gameIdElement.GetString()))
            {
                return false;
            }

            var gameId = gameIdElement.GetString()!;
            var game = MineVanConfig.Get().GetGameConfig(gameId);
            if (game == null)
            {
                return false;
            }

            var bundleName = "default";
            if (root.TryGetProperty("bundleName", out var bundleElement))
            {
                if (bundleElement.ValueKind != JsonValueKind.String ||
                    string.IsNullOrWhiteSpace(bundleElement.GetString()))
                {
                    return false;
                }

                bundleName = bundleElement.GetString()!;
                if (bundleName != "default" && game.Bundles?.Any(bundle => bundle.Name == bundleName) != true)
                {
                    return false;
                }
            }

            // A cached module's directory is captured now. Otherwise resolvePath reads the
            // resources preference when it is called, so that lookup reflects the preference at
            // call time.
            var modulePath = _resUpdateModuleManager.GetResUpdateModule(gameId, bundleName)?.GetGameDirPath();
            defaultPath = GetDefaultInstallDir(game, bundleName);
            resolvePath = modulePath != null
                ? () => modulePath
                : () => GetBundleInstallDir(game, bundleName, KRUserPreference.Instance.ReadUserPreferenceReadOnly(PREF_KEY_RESOURCES));
            return true;
        }

        /// <summary>
        /// 退出启动器客户端
        /// </summary>
        public void OnExitLauncher(KRH5CallClientModel modelData)
        {
            // Unlike OnCloseWindow, this always quits and ignores the exit preference.
            try
            {
                _logger.LogInformation("exit launcher");
                ExitWebViewApp();
            }
            catch (Exception ex)
            {
                _logger.LogError("HandleExitLauncher exception " + ex.ToString());
            }
        }

        /// <summary>
        /// 打开资源盘/游戏资源目录/日志目录/截图目录
        /// </summary>
        public void OnOpenDir(KRH5CallClientModel modelData)
        {
            // Picks a folder by type and opens it. success reports whether OpenFold succeeded.
            // errorCode stays null unless a failure set it, so an unknown type or an empty path
            // gives success false with a null errorCode.
            try
            {
                var (gameId, bundleName) = GetGameAndBundleInfo(modelData);
                var currentResUpdateModule = GetOrCreateResUpdateModule(gameId, bundleName);
                var mapParams = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(modelData.Params);
                // gameId is required even for types that do not use the game.
                if (mapParams == null || !mapParams.ContainsKey("gameId"))
                {
                    HandleCallBackDataToH5(-1, modelData, "params invalid", null);
                    return;
                }
                if (mapParams?.ContainsKey("type") == true)
                {
                    bool bSuccess = false;
                    int? errorCode = null;
                    var directoryPath = string.Empty;
                    Dictionary<string, object> mapData = new Dictionary<string, object>();
                    try
                    {
                        // Convert.ToInt32 on the raw text. A non-integer type throws, and the
                        // inner catch sends its HResult as errorCode.
                        int type = Convert.ToInt32(mapParams["type"].ToString());
                        switch (type)
                        {
                            // 0表示打开启动器所在盘根路径
                            case 0:
                                directoryPath = Path.GetPathRoot(MineVan.KRConfig.MineVanAppInfo.Get().LauncherRootDirPath);
                                break;
                            // 1表示打开游戏安装路径所在盘根路径
                            case 1:
                                string? gamePathRes = currentResUpdateModule?.GetGameDirPath();
                                if (!string.IsNullOrEmpty(gamePathRes))
                                {
                                    directoryPath = Path.GetPathRoot(gamePathRes);
                                }
                                break;
                            // 2表示打开游戏安装路径
                            case 2:
                                directoryPath = currentResUpdateModule?.GetGameDirPath();
                                break;
                            // 3表示打开游戏日志路径
                            case 3:
                                var gameDir = currentResUpdateModule?.GetGameDirPath();
                                if (!string.IsNullOrEmpty(gameDir))
                                {
                                    directoryPath = MineVan.KRConfig.MineVanConfig.Get().GetGameLogDirAbsPath(gameId, gameDir);
                                }
                                break;
                            // 4表示打开启动器日志路径
                            case 4:
                                directoryPath = MineVan.KRConfig.MineVanConfig.Get().LogDirPath;
                                break;
                            // 5表示打开游戏截图目录
                            case 5:
                                var screenshotGameDir = currentResUpdateModule?.GetGameDirPath();
                                if (string.IsNullOrEmpty(screenshotGameDir))
                                {
                                    errorCode = -1;
                                    break;
                                }
                                var screenshotDir = MineVan.KRConfig.MineVanConfig.Get().GetGameScreenshotDirAbsPath(gameId, screenshotGameDir);
                                if (string.IsNullOrEmpty(screenshotDir))
                                {
                                    errorCode = -1;
                                    break;
                                }
                                try
                                {
                                    // Only the screenshot case checks existence. A missing folder
                                    // returns the path-not-found HRESULT instead of opening
                                    // anything.
                                    if (Directory.Exists(screenshotDir))
                                    {
                                        directoryPath = screenshotDir;
                                    }
                                    else
                                    {
                                        errorCode = HResultPathNotFound;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // An exception here sends its HResult to the page, with
                                    // success false.
                                    errorCode = ex.HResult;
                                    _logger.LogWarning("Open screenshot dir check failed, path: {ScreenshotDirPath}", new object[] { screenshotDir }, null, ex);
                                }
                                break;
                        }

                        if (!string.IsNullOrEmpty(directoryPath))
                        {
                            bSuccess = MineVan.KRUtils.ProcessUtils.OpenFold(directoryPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        errorCode = ex.HResult;
                        _logger.LogError("openFold exception " + ex.ToString());
                    }

                    mapData["success"] = bSuccess;
                    mapData["errorCode"] = errorCode;

                    HandleCallBackDataToH5(0, modelData, "success", mapData);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("HandleOpenDir exception " + ex.ToString());
            }
        }

        /// <summary>
        /// 检查当前游戏截图目录是否存在，不创建目录
        /// </summary>
        public void OnCheckScreenshotDir(KRH5CallClientModel modelData)
        {
            // Reports whether the screenshot folder exists, without creating it. The check runs
            // only when a version is installed and both paths resolve; otherwise available is
            // false while success is true. success turns false only when the existence check
            // throws.
            int errorCode = 0;
            string errorMessage = string.Empty;
            bool available = false;
            var (gameId, bundleName) = GetGameAndBundleInfo(modelData);
            var currentResUpdateModule = GetOrCreateResUpdateModule(gameId, bundleName);
            if (!string.IsNullOrEmpty(currentResUpdateModule?.GetUsingVersion()))
            {
                var gameDir = currentResUpdateModule?.GetGameDirPath();
                if (!string.IsNullOrEmpty(gameDir))
                {
                    var screenshotDir = MineVan.KRConfig.MineVanConfig.Get().GetGameScreenshotDirAbsPath(gameId, gameDir);
                    if (!string.IsNullOrEmpty(screenshotDir))
                    {
                        try
                        {
                            available = Directory.Exists(screenshotDir);
                        }
                        catch (Exception ex)
                        {
                            errorCode = ex.HResult;
                            errorMessage = ex.Message;
                            _logger.LogWarning("Check screenshot dir failed, path: {ScreenshotDirPath}", new object[] { screenshotDir }, null, ex);
                        }
                    }
                }
            }

            var mapData = new Dictionary<string, object>
            {
                { "success", errorCode == 0 },
                { "available", available },
                { "errorCode", errorCode },
                { "errorMessage", errorMessage }
            };

            HandleCallBackDataToH5(0, modelData, "success", mapData);
        }

        /// <summary>
        /// H5拖拽开始,用于通知原生程序进行窗口移动
        /// </summary>
        public void OnDragStart(KRH5CallClientModel modelData)
        {
            try
            {
                // The pair turns the current mouse press into a title-bar move of the main window.
                // No reply is sent to the page.
                ReleaseCapture();
                SendMessage(new WindowInteropHelper(Application.Current.MainWindow).Handle, WM_NCLBUTTONDOWN, HTCAPTION, IntPtr.Zero);
            }
            catch (Exception ex)
            {
                _logger.LogError("HandleDragStart exception " + ex.ToString());
            }
        }

        /// <summary>
        /// 设置RHI配置
        /// </summary>
        public void OnSetRHIConfig(KRH5CallClientModel modelData)
        {
            // Requires cmdOption as a string and value as an integer JSON number. Other shapes are
            // ignored without a reply.
            try
            {
                if (modelData != null)
                {
                    var (gameId, bundleName) = GetGameAndBundleInfo(modelData);
                    var resModule = GetOrCreateResUpdateModule(gameId, bundleName);

                    var paramsDoc = System.Text.Json.JsonDocument.Parse(modelData.Params!);
                    var root = paramsDoc.RootElement;
                    if (root.TryGetProperty("cmdOption", out var cmdOptionElement) && cmdOptionElement.ValueKind == JsonValueKind.String
                        && root.TryGetProperty("value", out var valueElement) && valueElement.ValueKind == JsonValueKind.Number)
                    {
                        resModule?.SetRHIConfigInfo(cmdOptionElement.GetString(), valueElement.GetInt32());
                        HandleCallBackDataToH5(0, modelData, "success", null);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("HandleSetRHIConfig exception " + ex.ToString());
            }
        }

        /// <summary>
        /// 读取SDK写入的用户启动器缓存
        /// </summary>
        public void OnGetSDKUserLauncherCache(KRH5CallClientModel modelData)
        {
            // Reads the SDK cache file for a game from the roaming application data folder, under
            // KR_{gameId} and the game's PkgId. Outcomes map to 0 or to the three cache codes. The
            // envelope code is 0 in every outcome, and success inside the data reflects the
            // result.
            List<KRUserLauncherCacheEntity>? entities = null;
            int errorCode = 0;
            string errorMessage = String.Empty;
            var mapParams = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(modelData.Params);
            if (mapParams == null || !mapParams.ContainsKey("gameId"))
            {
                HandleCallBackDataToH5(-1, modelData, "params invalid", null);
                return;
            }
            string gameId = mapParams["gameId"].ToString() ?? "";
            KRGameConfig? gameConfig = MineVanConfig.Get().GetGameConfig(gameId);

            if (gameConfig == null)
            {
                HandleCallBackDataToH5(-1, modelData, "params invalid", null);
                return;
            }

            var gameAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Each directory segment is normalized before the file name is appended.
            string cacheFilePath = PathUtils.Normalize(PathUtils.Combine(PathUtils.Normalize(PathUtils.Combine(gameAppData, $"KR_{gameId}", gameConfig.PkgId)), "KRSDKUserLauncherCache.json"));


            if (!File.Exists(cacheFilePath))
            {
                errorCode = CACHE_FILE_INEXISTENCE;
                errorMessage = "cache file is inexistence";

                _logger.LogWarning("cache file is inexistence cacheFilePath: " + cacheFilePath);
            }
            else
            {
                string json = string.Empty;
                bool bReadSucceeded = false;
                try
                {
                    json = File.ReadAllText(cacheFilePath);
                    bReadSucceeded = true;
                }
                catch (Exception readEx)
                {
                    errorCode = CACHE_FILE_READ_ERROR;
                    errorMessage = "Read cache file exception";
                    _logger.LogWarning("Read cache file exception", null, null, readEx);
                }

                // Parsing is attempted only after a successful read, so each failure keeps its own
                // code.
                if (bReadSucceeded)
                {
                    try
                    {
                        entities = JsonUtils.Deserialize<List<KRUserLauncherCacheEntity>>(json);
                    }
                    catch (Exception parseEx)
                    {
                        errorCode = CACHE_FILE_PARSE_ERROR;
                        errorMessage = "Parse cache file exception";
                        _logger.LogWarning("Parse cache file exception", null, null, parseEx);
                    }
                }
            }

            if (modelData != null)
            {
                var data = new Dictionary<string, object>();
                data["success"] = errorCode == 0;
                data["error_code"] = errorCode;
                data["error_msg"] = errorMessage;
                
                // entities is omitted when the file was missing, unreadable or unparsable, and
                // also when the file holds JSON null.
                if (entities != null)
                {
                    data["entities"] = entities;
                }
                
                HandleCallBackDataToH5(0, modelData, "success", data);
            }
        }


        #region ExtendCommand
        /// <summary>
        /// 唤起桌面端拓展命令列表
        /// </summary>
        public void OnGetExtendCommandList(KRH5CallClientModel modelData)
        {
            // Sends the module's extend commands in their UI form. Without a module the list is
            // empty.
            var (gameId, bundleName) = GetGameAndBundleInfo(modelData);
            var currentResUpdateModule = GetOrCreateResUpdateModule(gameId, bundleName);
            List<MineVan.KRExtendCommand.KRExtendCommand> extendCommandSet = currentResUpdateModule?.GetExtendCommandSet() ?? new List<MineVan.KRExtendCommand.KRExtendCommand>();
            if (modelData != null)
            {
                var data = new Dictionary<string, object>();
                data["extendCommandSet"] = MineVan.KRExtendCommand.KRExtendCommandUi.ConvertFrom(extendCommandSet);
                HandleCallBackDataToH5(0, modelData, "success", data);
            }
        }

        /// <summary>
        /// 设置桌面端拓展命令的开关状态
        /// </summary>
        public void OnAlterExtendCommand(KRH5CallClientModel modelData)
        {
            // enable is a JSON number, and any non-zero value turns the command on. Missing or
            // mistyped fields reply -1 params invalid with an empty map.
            if (modelData != null)
            {
                var (gameId, bundleName) = GetGameAndBundleInfo(modelData);
                var currentResUpdateModule = GetOrCreateResUpdateModule(gameId, bundleName);
                var paramsDoc = System.Text.Json.JsonDocument.Parse(modelData.Params!);
                var root = paramsDoc.RootElement;
                if (root.TryGetProperty("extCmdId", out var extCmdIdElement) && extCmdIdElement.ValueKind == JsonValueKind.String
                    && root.TryGetProperty("enable", out var enableElement) && enableElement.ValueKind == JsonValueKind.Number)
                {
                    currentResUpdateModule?.AlterExtendCommand(extCmdIdElement.GetString(), enableElement.GetInt32() != 0);
                    var data = new Dictionary<string, object>();
                    HandleCallBackDataToH5(0, modelData, "success", data);
                }
                else
                {
                    var data = new Dictionary<string, object>();
                    HandleCallBackDataToH5(-1, modelData, "params invalid", data);
                }
            }
        }


        #endregion

        /// <summary>
        /// 设置预标记的导航游戏身份标识（下次 getLauncherSettings 时消费）
        /// </summary>
        public void SetPendingNavigateGame(string gameIdentity)
        {
            // Only one target is held; a later call replaces it, and OnGetLauncherSettings
            // consumes it.
            _pendingNavigateGameIdentity = gameIdentity;
        }

        /// <summary>
        /// 通知前端侧边栏导航到指定游戏（通过游戏身份标识）
        /// </summary>
        public void NotifyNavigateToGameByIdentity(string gameIdentity)
        {
            // Pushes kr_navigate_to_game to the page at once, unlike the pending path that waits
            // for the next settings request. The identity goes under "game". gameId and bundleName
            // are added only when a recent record exists, so their absence tells the page there is
            // none.
            if (string.IsNullOrEmpty(gameIdentity))
                return;
            var gameScope = new Dictionary<string, object>
            {
                ["game"] = gameIdentity,
            };
            // 尝试从 RecentGames 补充 gameId/bundleName
            var uiState = MineVan.KRConfig.KRPlatformUiState.Load();
            if (uiState?.RecentGames != null && uiState.RecentGames.TryGetValue(gameIdentity, out var recent)
                && recent != null && !string.IsNullOrEmpty(recent.GameId))
            {
                gameScope["gameId"] = recent.GameId;
                gameScope["bundleName"] = recent.BundleName ?? "";
            }

            _logger.LogInformation($"NotifyNavigateToGameByIdentity game={gameIdentity}, hasRecent={gameScope.ContainsKey("gameId")}");
            var mapData = new Dictionary<string, object>
            {
                ["event_id"] = "kr_navigate_to_game",
                ["params"] = gameScope
            };
            HandleClientCallH5JSFunction(mapData);
        }

        /// <summary>
        /// 创建桌面快捷方式：快捷方式指向 MineVanJumper.exe，附带 --game 参数
        /// 图标优先使用 PNG 转的 ICO（Assets/Icon，与启动器内部同源），回退到 exe 图标
        /// 使用 PInvoke IShellLink 直接生成 .lnk，不弹 WScript 确认对话框
        /// </summary>
        public void OnCreateDesktopShortcut(KRH5CallClientModel modelData)
        {
            // Creates a shortcut on the all-users desktop, named after the localized game name or
            // the identity when that is empty, which runs the jumper executable with --game and
            // the identity. Failures are sent inside a success envelope: -1 for a missing gameId
            // or config, -2 for no executable path, and the exception's HResult otherwise.
            try
            {
                var (gameId, bundleName) = GetGameAndBundleInfo(modelData);
                _logger.LogInformation("OnCreateDesktopShortcut gameId=" + gameId);

                if (string.IsNullOrEmpty(gameId))
                {
                    HandleCallBackDataToH5(0, modelData, "success", new Dictionary<string, object>
                    {
                        ["success"] = false,
                        ["errorCode"] = -1,
                        ["errorMessage"] = "gameId is empty"
                    });
                    return;
                }

                var gameConfig = MineVan.KRConfig.MineVanConfig.Get().GetGameConfig(gameId);
                if (gameConfig == null)
                {
                    HandleCallBackDataToH5(0, modelData, "success", new Dictionary<string, object>
                    {
                        ["success"] = false,
                        ["errorCode"] = -1,
                        ["errorMessage"] = "gameConfig not found"
                    });
                    return;
                }

                var gameIdentity = gameConfig.GameIdentity;
                var desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);

                var curSelLanguage = KRLanguage.Instance.getSelLanguageCode();
                var shortcutName = gameConfig.GetGameName(curSelLanguage);
                if (string.IsNullOrEmpty(shortcutName))
                    shortcutName = gameIdentity;
                var lnkPath = Path.Combine(desktopDir, shortcutName + ".lnk");

                var launcherExePath = MineVan.KRConfig.MineVanAppInfo.Get().LauncherJumperExePath;

                if (string.IsNullOrEmpty(launcherExePath))
                {
                    HandleCallBackDataToH5(0, modelData, "success", new Dictionary<string, object>
                    {
                        ["success"] = false,
                        ["errorCode"] = -2,
                        ["errorMessage"] = "cannot get exe path"
                    });
                    return;
                }

                _logger.LogInformation($"Creating shortcut: lnkPath={lnkPath}, exePath={launcherExePath}, game={gameIdentity}");

                // 优先使用 Release 过程中复制到 Assets/Icon 的 ICO（与启动器内部图标同源，PNG 转出）
                var iconLocation = launcherExePath + ",0";
                var stableIcon = KRShortcutIconStore.EnsureIcon(
                    MineVan.KRConfig.MineVanConfig.Get(),
                    gameConfig,
                    MineVan.KRConfig.MineVanAppInfo.Get().ExeAssetsDirPath);
                // A null or empty EnsureIcon result keeps the executable's first icon.
                if (!string.IsNullOrEmpty(stableIcon))
                {
                    iconLocation = stableIcon + ",0";
                    _logger.LogInformation("Using stable game icon: " + stableIcon);
                }
                else
                {
                    _logger.LogWarning("Stable game icon unavailable for " + gameIdentity + ", using exe icon");
                }

                // The working directory is the executable's folder, or empty text when it has
                // none.
                CreateShortcutWithShellLink(lnkPath, launcherExePath, "--game " + gameIdentity,
                    Path.GetDirectoryName(launcherExePath) ?? "", iconLocation, shortcutName);

                HandleCallBackDataToH5(0, modelData, "success", new Dictionary<string, object>
                {
                    ["success"] = true,
                    ["errorCode"] = 0,
                    ["errorMessage"] = ""
                });

                _logger.LogInformation("Desktop shortcut created: " + lnkPath);
            }
            catch (Exception ex)
            {
                _logger.LogError("OnCreateDesktopShortcut exception", null, null, ex);
                HandleCallBackDataToH5(0, modelData, "success", new Dictionary<string, object>
                {
                    ["success"] = false,
                    ["errorCode"] = ex.HResult,
                    ["errorMessage"] = ex.Message
                });
            }
        }

        /// <summary>
        /// 使用 PInvoke IShellLink 直接创建 .lnk 快捷方式，不弹 WScript 确认对话框。
        /// </summary>
        private static unsafe void CreateShortcutWithShellLink(
            string lnkPath,
            string targetPath,
            string arguments,
            string workingDirectory,
            string iconLocation,
            string description)
        {
            // Builds the link through the ShellLink COM object. String pointers are pinned with
            // fixed only for the calls that read them, the icon location is split into path and
            // index, and IPersistFile writes the .lnk file. The COM object is released in finally,
            // and release errors are ignored.
            IShellLinkW? shellLink = null;
            try
            {
                shellLink = (IShellLinkW)new ShellLink();

                // PCWSTR wraps raw pointers that stay valid only inside the fixed block, so each
                // setter is called there.
                fixed (char* pTarget = targetPath)
                fixed (char* pArgs = arguments)
                fixed (char* pWorkDir = workingDirectory)
                fixed (char* pDesc = description)
                {
                    shellLink.SetPath(new PCWSTR(pTarget));
                    shellLink.SetArguments(new PCWSTR(pArgs));
                    shellLink.SetWorkingDirectory(new PCWSTR(pWorkDir));
                    shellLink.SetDescription(new PCWSTR(pDesc));
                }

                // 解析 iconLocation 格式 "path,index"
                string iconPath = iconLocation;
                int iconIndex = 0;
                // Splits at the last comma, so paths containing commas survive. Example:
                // "game.ico,0" gives path "game.ico" and index 0; "a,b.ico" has a non-numeric tail
                // and is kept whole with index 0.
                int commaPos = iconLocation.LastIndexOf(',');
                if (commaPos >= 0)
                {
                    var possibleIndex = iconLocation[(commaPos + 1)..];
                    if (int.TryParse(possibleIndex, out var parsed))
                    {
                        iconPath = iconLocation[..commaPos];
                        iconIndex = parsed;
                    }
                }

                fixed (char* pIconPath = iconPath)
                fixed (char* pLnkPath = lnkPath)
                {
                    shellLink.SetIconLocation(new PCWSTR(pIconPath), iconIndex);

                    // 通过 IPersistFile 保存为 .lnk
                    var persistFile = (IPersistFile)shellLink;
                    // The second argument true makes the saved file the object's current file.
                    persistFile.Save(new PCWSTR(pLnkPath), true);
                }
            }
            finally
            {
                if (shellLink != null)
                {
                    try
                    {
                        // FinalReleaseComObject drops the runtime wrapper's COM references at once
                        // instead of waiting for finalization.
                        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shellLink);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// 卸载当前游戏资源（移除当前选中的 bundle）。
        /// 串行执行：准入拦截（进程存活、任务进行中 → 700500X）→ 删除 → 上报；
        /// 业务错误均返回 success 信封（H5 收到非零 errorCode 视为失败）。
        /// </summary>
        public void OnUninstallGame(KRH5CallClientModel modelData)
        {
            // Validates synchronously, then runs the deletion on a pool thread and replies from
            // there. Rejections from PrepareUninstall reply at once with their code. On success,
            // the game leaves the sidebar when its last bundle went, and the module's flows are
            // reset on the UI thread; on failure, module state is left as is.
            try
            {
                var (gameId, bundleName) = GetGameAndBundleInfo(modelData);
                _logger.LogInformation("OnUninstallGame gameId=" + gameId + ", bundleName=" + bundleName);
                if (string.IsNullOrEmpty(gameId))
                {
                    // A missing gameId or an unknown game uses the -1 envelope, unlike later
                    // failures, which use code 0 with errorCode in the data.
                    HandleCallBackDataToH5(-1, modelData, "params invalid", null);
                    return;
                }

                var gameConfig = MineVan.KRConfig.MineVanConfig.Get().GetGameConfig(gameId);
                if (gameConfig == null)
                {
                    HandleCallBackDataToH5(-1, modelData, "params invalid", null);
                    return;
                }

                var prepare = PrepareUninstall(gameConfig, gameId, bundleName);
                if (prepare.RejectErrorCode != 0)
                {
                    ReplyUninstall(modelData, prepare.RejectErrorCode, prepare.RejectMessage, prepare.IsLastBundle, null);
                    return;
                }

                // 进入耗时删除前把剩余准入判定和游戏配置快照固定下来，避免后台平台数据刷新影响本次卸载。
                bool isLastBundle = prepare.IsLastBundle;
                // The module and its server config are read before the background task starts, and
                // the task uses these captured values.
                var module = _resUpdateModuleManager.GetResUpdateModule(gameId, bundleName);
                var serverConfig = module?.GetGameServerConfig();

                System.Threading.Tasks.Task.Run(() =>
                {
                    var result = RunUninstall(gameConfig, bundleName, serverConfig, isLastBundle);
                    if (result.Success)
                    {
                        // 最后一个 bundle 卸完后从 sidebarGames 摘掉该游戏
                        // （H5 端消费 uninstallResult.success && isLastBundle 后触发侧边栏刷新）
                        if (result.IsLastBundle)
                        {
                            RemoveGameFromSidebar(gameConfig.GameIdentity);
                        }

                        // 同步操作模块内存状态仍需在 UI 线程执行；失败结果按契约保留原模块状态，避免后续会话基线不一致。
                        Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            try
                            {
                                module?.ResetAllFlow();
                            }
                            catch (Exception postEx)
                            {
                                _logger.LogError($"post-uninstall cleanup exception {postEx}");
                            }
                        });
                    }

                    // Runs for both outcomes; KRUninstallErrorType.Success maps to
                    // UNINSTALL_SUCCESS.
                    int errorCode = MapUninstallErrorCode(result.ErrorType);
                    ReplyUninstall(modelData, errorCode, result.ErrorMessage, result.IsLastBundle,
                        BuildFailedFilesPayload(result));
                });
                return;
            }
            catch (Exception ex)
            {
                _logger.LogError($"OnUninstallGame exception {ex}");
                // Only synchronous failures reach here. Exceptions thrown by the uninstaller
                // inside the background task are turned into results by RunUninstall.
                ReplyUninstall(modelData, KRWebViewError.UNINSTALL_ERR_EXCEPTION, ex.Message, false, null);
            }
        }

        internal KRUninstallResult RunUninstall(
            KRGameConfig gameConfig,
            string bundleName,
            KRGameServerConfig? serverConfig,
            bool isLastBundle)
        {
            // Wraps the uninstaller so that any exception becomes an Exception result carrying the
            // caller's isLastBundle, instead of a throw.
            try
            {
                var uninstaller = new KRGameUninstaller(gameConfig, bundleName, serverConfig);
                return uninstaller.Execute(isLastBundle);
            }
            catch (Exception ex)
            {
                _logger.LogError($"KRGameUninstaller.Execute exception {ex}");
                return new KRUninstallResult
                {
                    ErrorType = KRUninstallErrorType.Exception,
                    ErrorMessage = ex.Message,
                    IsLastBundle = isLastBundle
                };
            }
        }

        internal static List<Dictionary<string, object>>? BuildFailedFilesPayload(KRUninstallResult result)
        {
            // Returns null rather than an empty list, so ReplyUninstall leaves the failedFiles key
            // out.
            if (result.FailedFiles.Count == 0)
            {
                return null;
            }

            return result.FailedFiles
                .Select(file => new Dictionary<string, object>
                {
                    ["code"] = file.Code,
                    ["path"] = file.Path
                })
                .ToList();
        }

        /// <summary>
        /// RejectErrorCode 0 means the uninstall may proceed. IsLastBundle is filled even on
        /// rejection, so the reply can report it.
        /// </summary>
        internal class UninstallPrepareResult
        {
            public int RejectErrorCode;
            public string RejectMessage = "";
            public bool IsLastBundle;
        }

        internal UninstallPrepareResult PrepareUninstall(KRGameConfig gameConfig, string gameId, string bundleName)
        {
            // Checks in order: a running task on this bundle, then running game processes. When
            // this is the last installed bundle, processes under every installed bundle's
            // directory are checked; otherwise only this bundle's directory.
            var result = new UninstallPrepareResult
            {
                IsLastBundle = IsLastInstalledBundle(gameConfig, bundleName)
            };

            if (KRTaskStack.Instance.GetBusyBundleNames(gameId).Contains(bundleName))
            {
                result.RejectErrorCode = KRWebViewError.UNINSTALL_ERR_TASK_RUNNING;
                result.RejectMessage = "bundle has running task";
                return result;
            }

            var dirsToCheck = new List<string>();
            if (result.IsLastBundle)
            {
                foreach (var installedBundleName in GetInstalledBundleNames(gameConfig))
                {
                    dirsToCheck.Add(GetBundleInstallDir(gameConfig, installedBundleName));
                }
            }
            else
            {
                dirsToCheck.Add(GetBundleInstallDir(gameConfig, bundleName));
            }

            if (IsGameRunningUnderDirs(dirsToCheck, gameConfig))
            {
                result.RejectErrorCode = KRWebViewError.UNINSTALL_ERR_GAME_RUNNING;
                result.RejectMessage = "game is running";
                return result;
            }

            return result;
        }

        /// <summary>
        /// Always uses code 0 and msg success; success and errorCode inside the data carry the
        /// outcome.
        /// </summary>
        private void ReplyUninstall(KRH5CallClientModel modelData, int errorCode, string? errorMessage, bool isLastBundle,
            List<Dictionary<string, object>>? failedFiles)
        {
            var data = new Dictionary<string, object>
            {
                ["success"] = errorCode == 0,
                ["errorCode"] = errorCode,
                ["errorMessage"] = errorMessage ?? "",
                ["isLastBundle"] = isLastBundle
            };
            if (failedFiles != null)
            {
                data["failedFiles"] = failedFiles;
            }
            HandleCallBackDataToH5(0, modelData, "success", data);
        }

        /// <summary>
        /// Unlisted error types fall back to UNINSTALL_ERR_EXCEPTION.
        /// </summary>
        private static int MapUninstallErrorCode(KRUninstallErrorType type)
        {
            switch (type)
            {
                case KRUninstallErrorType.Success: return KRWebViewError.UNINSTALL_SUCCESS;
                case KRUninstallErrorType.TaskRunning: return KRWebViewError.UNINSTALL_ERR_TASK_RUNNING;
                case KRUninstallErrorType.GameRunning: return KRWebViewError.UNINSTALL_ERR_GAME_RUNNING;
                case KRUninstallErrorType.ConfigMissing: return KRWebViewError.UNINSTALL_ERR_CONFIG_MISSING;
                case KRUninstallErrorType.PartialFail: return KRWebViewError.UNINSTALL_ERR_PARTIAL_FAIL;
                default: return KRWebViewError.UNINSTALL_ERR_EXCEPTION;
            }
        }

        /// <summary>
        /// 判断指定目录下是否有正在运行的游戏进程。
        /// 通过进程名（exe 文件名，不带扩展名）精确匹配 gameConfig.KeyFileCheckList，
        /// 再用 MainModule.FileName 过滤是否在目标目录内。GetProcessesByName 在同名跨路径时会返回多个进程，
        /// 需要二次过滤避免误判其它路径的同名进程。
        /// </summary>
        private bool IsGameRunningUnderDirs(List<string> installDirs, KRGameConfig gameConfig)
        {
            try
            {
                // Example: KeyFileCheckList ["bin\Game.exe", "data.pak", "GAME.EXE"] yields the
                // single name Game; non-exe entries are ignored and names are deduplicated
                // ignoring case.
                var keyProcessNames = (gameConfig.KeyFileCheckList ?? new List<string>())
                    .Where(f => !string.IsNullOrEmpty(f) && f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    .Select(f => Path.GetFileNameWithoutExtension(f))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // With no executable in the list no process can match, so the game counts as not
                // running.
                if (keyProcessNames.Count == 0)
                {
                    return false;
                }

                var normalizedDirs = installDirs
                    .Where(d => !string.IsNullOrEmpty(d))
                    .Select(d => PathUtils.Normalize(d))
                    .ToList();

                foreach (var procName in keyProcessNames)
                {
                    Process[] procs;
                    try
                    {
                        // A listing failure skips that name instead of failing the whole check.
                        procs = Process.GetProcessesByName(procName);
                    }
                    catch
                    {
                        continue;
                    }

                    foreach (var p in procs)
                    {
                        string? mainFile = null;
                        try
                        {
                            // MainModule can throw for processes this one cannot inspect, such as
                            // elevated ones. Those processes are skipped and do not count as
                            // running.
                            mainFile = p.MainModule?.FileName;
                        }
                        catch
                        {
                            mainFile = null;
                        }

                        if (string.IsNullOrEmpty(mainFile))
                        {
                            continue;
                        }
                        var normalizedMain = PathUtils.Normalize(mainFile);
                        foreach (var dir in normalizedDirs)
                        {
                            // Prefix match on normalized paths, ignoring case.
                            if (normalizedMain.StartsWith(dir, StringComparison.OrdinalIgnoreCase))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other failure is logged and reported as not running.
                _logger.LogWarning("IsGameRunningUnderDirs exception " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Drops a module from the manager and logs failures as warnings instead of throwing.
        /// </summary>
        private void RemoveResUpdateModule(string gameId, string bundleName)
        {
            try
            {
                _resUpdateModuleManager.RemoveResUpdateModule(gameId, bundleName);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("RemoveResUpdateModule exception " + ex.Message);
            }
        }

        /// <summary>
        /// 把指定游戏从启动器底部侧边栏 SidebarGames 中移除并持久化。
        /// 无感知调用：JS 层在收到 uninstallGame 成功回包后刷新 sidebarGames;
        /// 若持久化不及时为前端提供兜底，下次 getLauncherSettings 仍会天然排除。
        /// </summary>
        private void RemoveGameFromSidebar(string gameIdentity)
        {
            // Matching ignores case here, while the list is built with an ordinal, case-sensitive
            // comparison. Saving happens only when something was removed, and a missing state
            // means nothing to remove.
            try
            {
                var uiState = MineVan.KRConfig.KRPlatformUiState.Load();
                if (uiState == null)
                {
                    return;
                }
                bool changed = false;
                if (uiState.SidebarGames != null)
                {
                    int removed = uiState.SidebarGames.RemoveAll(g =>
                        g != null && string.Equals(g.GameIdentity, gameIdentity, StringComparison.OrdinalIgnoreCase));
                    changed |= removed > 0;
                }
                if (changed && !uiState.Save())
                {
                    _logger.LogWarning("RemoveGameFromSidebar save failed: " + gameIdentity);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("RemoveGameFromSidebar exception " + ex.Message);
            }
        }

        /// <summary>
        /// 上报一次当前配置的 setting_status（is_first_open 为 true）。
        /// </summary>
        public void ReportFirstSettingStatus()
        {
            // Sends setting_status with is_first_open "true", where each before value equals its
            // after value, all taken from current settings and UI state.
            try
            {
                var config = MineVan.KRConfig.MineVanConfig.Get();
                var mapData = new Dictionary<string, object>();
                mapData["is_first_open"] = "true";

                string curSelLanguage = KRLanguage.Instance.getSelLanguageCode();
                mapData["starter_language_before"] = curSelLanguage;
                mapData["starter_language_after"] = curSelLanguage;

                string autostartRegName = config?.LauncherAutoStartRegName ?? "";
                string autoStart = MineVan.MineVanSettings.MineVanSettings.Instance.IsLauncherAutoStartExisted(autostartRegName) ? "true" : "false";
                mapData["autostart_before"] = autoStart;
                mapData["autostart_after"] = autoStart;

                // Reads the raw stored preference, not ResolveEffectiveExitPreference. "true" and
                // "false" map to quitapp and minimize ignoring case; any other value, including
                // none, maps to empty text.
                string exitPreference = KRUserPreference.Instance.ReadUserPreference("exit");
                string exitBehavior = string.Empty;
                if (!string.IsNullOrEmpty(exitPreference))
                {
                    if (exitPreference.Equals("true", StringComparison.OrdinalIgnoreCase))
                        exitBehavior = "quitapp";
                    else if (exitPreference.Equals("false", StringComparison.OrdinalIgnoreCase))
                        exitBehavior = "minimize";
                }
                mapData["close_maininterface_before"] = exitBehavior;
                mapData["close_maininterface_after"] = exitBehavior;

                string? speedLimit = KRUserPreference.Instance.ReadUserPreference(PREF_KEY_SPEED_LIMIT);
                string? speedLimitEnabled = KRUserPreference.Instance.ReadUserPreference(PREF_KEY_SPEED_LIMIT_ENABLED);
                string speedLimitEnabledResolved = ResolveSpeedLimitEnabled(speedLimitEnabled, speedLimit);
                // Same 1024 scaling as OnSetLauncherSettings, but the value stays a double here
                // instead of text.
                double.TryParse(BuildEffectiveSpeedLimit(speedLimit, speedLimitEnabled), out var speedValue);
                speedValue *= 1024;
                mapData["speedLimit_before"] = speedValue;
                mapData["speedLimit_after"] = speedValue;
                mapData["speedLimitEnabled_before"] = speedLimitEnabledResolved;
                mapData["speedLimitEnabled_after"] = speedLimitEnabledResolved;

                bool hideBefore = (KRUserPreference.Instance.ReadUserPreference("hideLauncherAfterExitGame") ?? "0") == "1";
                mapData["quitGameNoshow_before"] = hideBefore;
                mapData["quitGameNoshow_after"] = hideBefore;

                var continueDownloadDuringGame = NormalizeSwitchSettingValue(KRUserPreference.Instance.ReadUserPreference(PREF_KEY_CONTINUE_DOWNLOAD_DURING_GAME));
                mapData["continueDownloadDuringGame_before"] = continueDownloadDuringGame;
                mapData["continueDownloadDuringGame_after"] = continueDownloadDuringGame;

                // Uses the saved list as is; unlike getLauncherSettings, it neither merges sources
                // nor saves.
                var platUiState = MineVan.KRConfig.KRPlatformUiState.Load();
                var sidebarGames = SerializeSettingStatusValue(
                    BuildSidebarGamesSettingStatusValue(ReadSidebarGameIdentities(platUiState)));
                mapData["sidebarGames_before"] = sidebarGames;
                mapData["sidebarGames_after"] = sidebarGames;

                var activeGameScope = SerializeSettingStatusValue(BuildActiveGameScope(platUiState));
                mapData["activeGameScope_before"] = activeGameScope;
                mapData["activeGameScope_after"] = activeGameScope;

                ReportSettingStatus(mapData);
            }
            catch (Exception ex)
            {
                _logger.LogError("ReportFirstSettingStatusFirst exception", null, null, ex);
            }
        }
    }
}
