/*
 * Checks a server config for a newer launcher build and, when asked, starts a separate updater
 * executable to install it. CheckUpdate fetches the online config on a background task, may swap
 * in a gray-release config, and reports through a callback. CheckUpdateImpl records the chosen
 * config in ServerConfig and, when its version is newer, the resource in _latestResource.
 * ExecUpdate must follow a check that found an update: under a lock it reads that shared state,
 * and KRUpdaterProcessBuilder turns it into command-line arguments, mostly Base64-encoded JSON.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MineVan.KRConfig;
using MineVan.KRLanguageSettings;
using MineVan.KRTrack;
using KRLogModule;
using KRSharedUtils;
using KRTrackReportModule;

namespace MineVan.KRSelfUpdate;

public class KRSelfUpdater
{
    public delegate void CheckUpdateCallback(KRCheckUpdateResult result);

    private readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRSelfUpdater>();

    /// <summary>
    /// Set only by CheckUpdateImpl when the server version is newer, and read by ExecUpdateImpl;
    /// both accesses take _lock.
    /// </summary>
    private MineVanResource _latestResource;
    private object _lock = new();

    /// <summary>
    /// The last config passed to CheckUpdateImpl, online or gray. ExecUpdateImpl reads its crash
    /// switch and experiment settings from here, so it stays null until a check reaches that point.
    /// </summary>
    public MineVanServerConfig ServerConfig { get; private set; }

    /// <summary>
    /// Returns at once. All work and every callback run on a thread-pool task, so a UI caller must
    /// marshal back to its own thread.
    /// </summary>
    public void CheckUpdate(int maxRequestTimes, TimeSpan singleRequestTimeout, CheckUpdateCallback callback)
    {
        Task.Run(() =>
        {
            // Passes one less than maxRequestTimes when it is positive (3 becomes 2); zero or a
            // negative value passes unchanged.
            var result = MineVanServerConfigFetcher.Fetch(
                maxRequestTimes > 0 ? maxRequestTimes - 1 : maxRequestTimes,
                singleRequestTimeout);
            if (result.ErrorCode != 0)
            {
                // A fetch error is reported with its code and message only; no resource is stored
                // and ServerConfig keeps its previous value.
                callback.Invoke(new KRCheckUpdateResult
                {
                    ErrorCode = result.ErrorCode,
                    ErrorMessage = result.ErrorMessage
                });
                return;
            }

            var serverConfig = result.Data;

            // crash init
            // crashSight 初始化太早，会被还没更新的代码覆盖
            // 因此，统一只能在此时进行
            if (serverConfig?.CrashInitSwitch == 1)
            {
                InitCrashSight();
            }

            // Gray release applies only when a gray config exists, its switch is non-zero and it
            // has a URL; otherwise the online config decides.
            if (serverConfig.GrayConfig == null ||
                serverConfig.GrayConfig.Switch == 0 ||
                string.IsNullOrEmpty(serverConfig.GrayConfig.Url))
            {
                CheckUpdateImpl(serverConfig, callback);
                return;
            }

            var grayResource = CheckGrayResource(serverConfig.GrayConfig.Url);
            // A failed or empty gray fetch falls back to the online config instead of reporting an
            // error.
            if (grayResource == null)
            {
                CheckUpdateImpl(serverConfig, callback);
                return;
            }

            // 如果线上版本大于灰度资料的版本,则执行线上版本更新
            // 延迟发布，主要用在当灰度升级到一定时间后，当正式升级发布时，如果灰区用户未主动已经检查更新，则此时依然可以正常获取正式升级的信息
            if (VersionUtils.Compare(
                    serverConfig.LauncherResource.ResourceInfo.Version,
                    grayResource.LauncherResource.ResourceInfo.Version) > 0)
            {
                CheckUpdateImpl(serverConfig, callback);
                return;
            }

            // Reached when the gray version is equal or higher, e.g. online 1.2.0 against gray
            // 1.2.0 or 1.2.1, so ties go to gray. The gray config is then compared with the
            // installed version exactly like the online one.
            CheckUpdateImpl(grayResource, callback);
        });
    }

    /// <summary>
    /// Crash reporting is started by the WPF App; the call has a method of its own so that the
    /// check above needs WPF only when the switch is on.
    /// </summary>
    private static void InitCrashSight()
    {
        ((App)System.Windows.Application.Current).InitCrashSight();
    }

    /// <summary>
    /// Returns the gray config, or null after logging a warning when the request fails or returns
    /// no data; the caller treats null as a reason to use the online config.
    /// </summary>
    private MineVanServerConfig? CheckGrayResource(string grayUrl)
    {
        var result = MineVanServerGrayConfigFetcher.Fetch(grayUrl);
        if (result.ErrorCode != 0)
        {
            _logger.LogWarning($"Failed to request gray resource, code: {result.ErrorCode}, msg: {result.ErrorMessage}");
            return null;
        }

        if (result.Data == null)
        {
            _logger.LogWarning("data is null");
            return null;
        }

        return result.Data;
    }

    /// <summary>
    /// Compares the chosen config's launcher version with the running app's version. Only a
    /// strictly newer server version yields NeedUpdate true and is stored for ExecUpdate; both
    /// outcomes pass the config and resource to the callback.
    /// </summary>
    private void CheckUpdateImpl(MineVanServerConfig serverConfig, CheckUpdateCallback callback)
    {
        // Stored before the comparison so that ExecUpdateImpl sees the config behind the most
        // recent result.
        ServerConfig = serverConfig;
        var currentAppInfo = MineVanAppInfo.Get();
        var currentVersion = currentAppInfo.Version;
        if (VersionUtils.Compare(serverConfig.LauncherResource.ResourceInfo.Version, currentVersion) > 0)
        {
            // Locked because ExecUpdate may read _latestResource from another thread while this
            // background task writes it.
            lock (_lock)
            {
                _latestResource = serverConfig.LauncherResource;
            }

            callback.Invoke(new KRCheckUpdateResult
                {ErrorCode = 0, NeedUpdate = true, ServerConfig = serverConfig, Resource = serverConfig.LauncherResource});
        }
        else
        {
            callback.Invoke(new KRCheckUpdateResult
                {ErrorCode = 0, NeedUpdate = false, ServerConfig = serverConfig, Resource = serverConfig.LauncherResource});
        }
    }

    /// <summary>
    /// Returns KRSelfUpdateError.NO_ERROR once the updater process has started, another
    /// KRSelfUpdateError code, or an exception's HResult. Holding _lock for the whole launch keeps
    /// the resource fixed and stops two concurrent calls from interleaving.
    /// </summary>
    public int ExecUpdate()
    {
        lock (_lock)
        {
            return ExecUpdateImpl();
        }
    }

    private int ExecUpdateImpl()
    {
        // There is nothing to install until a check has found a newer version.
        if (_latestResource == null)
        {
            _logger.LogWarning("_latestResource is null");
            return KRSelfUpdateError.LAUNCHER_RESOURCE_IS_NULL;
        }

        try
        {
            // The track event records the target version before the launch, so it is sent even if
            // the updater then fails to start.
            KRTrackReportModule.KRTrackReport.Report(
                new MineVan.KRTrack.KRTrackReportEvent(40203, "starter_update_exe_open",
                    new Dictionary<string, object> { { "starter_targetVersion", _latestResource.ResourceInfo.Version } }));
            var processBuilder = new KRUpdaterProcessBuilder();
            processBuilder.AddResource(_latestResource);
            processBuilder.AddLogDirParam(MineVanConfig.Get().LogDirPath);

            // add font param
            var fontRootPath = MineVanAppInfo.Get().FontFilePath;
            string languageCode = KRLanguage.Instance.getSelLanguageCode();
            if (!string.IsNullOrEmpty(languageCode))
            {
                var fontFileName = MineVanAppInfo.GetExeMetadata("FontFileName_" + languageCode.Replace('-', '_'));
                var fontFamilyName = MineVanAppInfo.GetExeMetadata("FontName_" + languageCode.Replace('-', '_'));
                if (!string.IsNullOrEmpty(fontFamilyName) && !string.IsNullOrEmpty(fontFileName) &&
                    Path.Exists(PathUtils.Combine(fontRootPath, fontFileName)))
                {
                    processBuilder.AddFontParam(fontRootPath, fontFamilyName ?? string.Empty);
                }
            }

            // add language param
            var langSetting = new KRLanguage();
            processBuilder.AddLanguageParam(langSetting.getSelLanguageCode());
            // add skin param
            processBuilder.AddSkinParam(KRUpdaterSkinResolver.Resolve());

            // add track report
            processBuilder.AddTrackReportParam();

            // add crashSight
            if (ServerConfig?.CrashInitSwitch == 1)
            {
                var crashSightConfig = KRCrashSightConfig.Get("update");
                processBuilder.AddCrashSightParam(crashSightConfig.CrashServerUrl,
                    crashSightConfig.AppId,
                    crashSightConfig.Version,
                    crashSightConfig.UserId ?? "",
                    crashSightConfig.EnableDebug ? "1" : "0",
                    crashSightConfig.Workspace ?? "");
            }

            // add experiment
            if (ServerConfig != null) processBuilder.AddExperimentParam(ServerConfig.Experiment.UpdaterExperiment);

            // Disposing the Process object at method exit releases only the local handle; the
            // started updater keeps running.
            using var updaterProcess = processBuilder.Build();
            _logger.LogInformation("start updater.exe: " + updaterProcess.StartInfo.FileName +
                                   ", args: " + string.Join(" ", updaterProcess.StartInfo.ArgumentList));
            // A false return means no new process was started. Exceptions such as a missing
            // executable are caught below.
            if (updaterProcess.Start()) return KRSelfUpdateError.NO_ERROR;
            _logger.LogError("Failed to start updater");
            return KRSelfUpdateError.UNKNOWN_ERROR;
        }
        catch (Exception e)
        {
            _logger.LogError("Failed to start updater process", exception: e);
            // Callers receive the exception's HResult in place of a KRSelfUpdateError constant.
            return e.HResult;
        }
    }
}

/// <summary>
/// Collects updater settings and turns them into a Process whose arguments are flag/value pairs.
/// Structured settings are serialized to JSON and Base64-encoded from UTF-8, so each one becomes a
/// single argument token with no quotes or spaces for the command line to split.
/// </summary>
internal class KRUpdaterProcessBuilder
{
    private string _resourceData = string.Empty;
    /// <summary>
    /// The default is the current culture name, e.g. "en-US", and it is kept when AddLanguageParam
    /// is never called.
    /// </summary>
    private string _language = System.Globalization.CultureInfo.CurrentCulture.Name;
    private string _skin = string.Empty;
    private string _font = string.Empty;
    /// <summary>
    /// Left null unless AddLogDirParam runs. Build omits --logDir only in that case, so an empty
    /// string is still passed.
    /// </summary>
    private string _logDir;
    private string _crashSight = string.Empty;
    private string _trackReportParam = string.Empty;
    private string _experimentParam = string.Empty;

    public KRUpdaterProcessBuilder AddResource(MineVanResource resource)
    {
        // The updater receives the CDN list, the resource's path, MD5, size, version and
        // file-check-list MD5, plus the launcher root directory as unzipPath.
        var obj = new JsonObject
        {
            { "cdnList", JsonSerializer.SerializeToNode(resource.CdnList) },
            { "resource", new JsonObject
                {
                    { "path", resource.ResourceInfo.Path },
                    { "md5", resource.ResourceInfo.Md5 },
                    { "size", resource.ResourceInfo.Size },
                    { "version", resource.ResourceInfo.Version },
                    { "fileCheckListMd5", resource.ResourceInfo.FileCheckListMd5 }
                }
            },
            { "unzipPath", MineVanAppInfo.Get().LauncherRootDirPath }
        };
        _resourceData = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(obj)));
        return this;
    }

    public KRUpdaterProcessBuilder AddFontParam(string fontPath, string fontName)
    {
        var obj = new JsonObject
        {
            { "path", fontPath },
            { "name", fontName }
        };
        _font = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(obj)));
        return this;
    }

    public KRUpdaterProcessBuilder AddLogDirParam(string logDir)
    {
        _logDir = logDir;
        return this;
    }

    public KRUpdaterProcessBuilder AddLanguageParam(string language)
    {
        _language = language;
        return this;
    }

    public KRUpdaterProcessBuilder AddSkinParam(string skinName)
    {
        _skin = skinName;
        return this;
    }

    public KRUpdaterProcessBuilder AddCrashSightParam(
        string crashServerUrl,
        string appId,
        string version,
        string userId,
        string enableDebug,
        string workspace)
    {
        var obj = new JsonObject
        {
            { "crashServerUrl", crashServerUrl },
            { "appId", appId },
            { "version", version },
            { "userId", userId },
            { "enableDebug", enableDebug },
            { "workspace", workspace }
        };
        _crashSight = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(obj)));
        return this;
    }

    public KRUpdaterProcessBuilder AddTrackReportParam()
    {
        // Values are read from MineVanConfig and the static KRTrackReportEvent fields at call
        // time, so the payload reflects whatever those hold when this runs.
        var obj = new JsonObject
        {
            { "shushuAppId", MineVanConfig.Get().ShushuAppId },
            { "shushuServerUrl", MineVanConfig.Get().ShushuServerUrl },
            { "shushuAccountId", KRTrackReportEvent.ShushuAccountId},
            { "shushuPublicKey", KRTrackReportEvent.ShushuPublicKey},
            { "shushuDataBaseDirPath", KRTrackReportEvent.ShushuDataBaseDirPath},
            { "ixvetoDataAppId", MineVanConfig.Get().IxvetoDataAppId },
            { "ixvetoDataServerUrl", MineVanConfig.Get().IxvetoDataServerUrl },
            { "ixvetoDataAccountId", KRTrackReportEvent.IxvetoDataAccountId},
            { "ixvetoDataPublicKey", KRTrackReportEvent.IxvetoDataPublicKey},
            { "ixvetoDataDataBaseDirPath", KRTrackReportEvent.IxvetoDataDataBaseDirPath},
            { "gameName", MineVanConfig.Get().LauncherIdentity },
            { "gameId", MineVanConfig.Get().GameId },
            { "appId", KRTrackReportEvent.AppId},
            { "deviceName", KRTrackReportEvent.DeviceName},
            { "did", KRTrackReportEvent.Did},
            { "uuid", KRTrackReportEvent.Uuid},
            { "winUuid", KRTrackReportEvent.WinUuid},
            { "firstDiskSerialNum", KRTrackReportEvent.FirstDiskSerialNum},
        };

        _trackReportParam = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(obj)));
        return this;
    }

    public KRUpdaterProcessBuilder AddExperimentParam(KRUpdaterExperiment experiment)
    {
        // Serialized with default JsonSerializer options, so property names keep their C# casing
        // unless the type's attributes set them otherwise.
        _experimentParam = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(experiment)));
        return this;
    }

    /// <summary>
    /// --lang, --data, --updateFrom and --skin are always passed, even when empty; each other flag
    /// follows only when its value is set. The ProcessStartInfo list constructor lets .NET quote
    /// each argument.
    /// </summary>
    public Process Build()
    {
        var updaterPath = MineVanAppInfo.Get().UpdaterExePath;
        List<string> args =
        [
            "--lang", _language,
            "--data", _resourceData,
            "--updateFrom", MineVanAppInfo.Get().Version,
            "--skin", _skin
        ];
        if (_logDir != null) args.AddRange(["--logDir", _logDir]);
        if (!string.IsNullOrEmpty(_font)) args.AddRange(["--font", _font]);
        if (!string.IsNullOrEmpty(_crashSight)) args.AddRange(["--crashSight", _crashSight]);
        if (!string.IsNullOrEmpty(_trackReportParam)) args.AddRange(["--trackReport", _trackReportParam]);
        if (!string.IsNullOrEmpty(_experimentParam)) args.AddRange(["--experiment", _experimentParam]);
        return new Process
        {
            StartInfo = new ProcessStartInfo(updaterPath, args)
        };
    }
}
