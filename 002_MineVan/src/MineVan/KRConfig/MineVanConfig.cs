/*
 * Holds the launcher's configuration, both as one process-wide instance and as standalone
 * instances built from JSON. Init reads KRConfig.json from the launcher cache directory when it
 * exists. Otherwise it Base64-decodes KRApp.conf from the exe assets directory, passes the bytes
 * through KRByteUtils.Xor and parses the result into the private MineVanConfigInner record. Get
 * returns that instance and throws until Init has succeeded. Each public property reads the inner
 * record, mostly through TestEnvHelper, which swaps in the matching test_ value when IsTestEnv is
 * set. Folder paths derive from one cached per-AppId data folder, and the game lookups search the
 * games list chosen the same way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using KRSharedUtils;
using KRUtils;

namespace MineVan.KRConfig;

/// <summary>
/// 启动器配置信息
/// </summary>
public class MineVanConfig
{
    /// <summary>
    /// Fallback that LauncherDeeplinkProtocolName returns when the value it picked, production or
    /// test, is null, empty or whitespace.
    /// </summary>
    public const string DefaultLauncherDeeplinkProtocolName = "IxvetoLauncher";

    /// <summary>
    /// 启动器APP ID
    /// </summary>
    [JsonPropertyName("appId")]
    public string AppId => TestEnvHelper(_inner.AppId, _inner.Test_AppId);

    /// <summary>
    /// 启动器API接口鉴权用的Key
    /// </summary>
    [JsonPropertyName("appKey")]
    public string AppKey => TestEnvHelper(_inner.AppKey, _inner.Test_AppKey);

    /// <summary>
    /// 启动器身份标识
    /// </summary>
    [JsonPropertyName("launcherIdentity")]
    public string LauncherIdentity => TestEnvHelper(_inner.LauncherIdentity ?? "", _inner.Test_LauncherIdentity);

    /// <summary>
    /// 启动器名称
    /// </summary>
    [JsonPropertyName("launcherName")]
    public Dictionary<string, string> LauncherName => TestEnvHelper(_inner.LauncherName, _inner.Test_LauncherName);

    /// <summary>
    /// 启动器同目录下feapp.exe的md5
    /// </summary>
    [JsonPropertyName("feappMD5")]
    public string FeappMD5 => TestEnvHelper(_inner.FeappMD5, _inner.Test_FeappMD5);

    /// <summary>
    /// 启动器API接口地址
    /// </summary>
    [JsonPropertyName("launcherConfigUrl")]
    public string LauncherConfigUrl => TestEnvHelper(_inner.LauncherConfigUrl, _inner.Test_LauncherConfigUrl);

    /// <summary>
    ///  启动器API接口备用地址
    /// </summary>
    [JsonPropertyName("launcherBackUpConfigUrl")]
    public string LauncherBackUpConfigUrl => TestEnvHelper(_inner.LauncherBackUpConfigUrl, _inner.Test_LauncherBackUpConfigUrl);

    /// <summary>
    /// 启动器单例的KEY
    /// </summary>
    [JsonPropertyName("launcherSingleInstanceKey")]
    public string LauncherSingleInstanceKey => TestEnvHelper(_inner.LauncherSingleInstanceKey, _inner.Test_LauncherSingleInstanceKey);

    /// <summary>
    /// 游戏启动后是否退出
    /// </summary>
    [JsonPropertyName("exitAfterGameStarted")]
    public string ExitAfterGameStarted => DeviceUtils.IsSteamDeckEnv() ? "1" : TestEnvHelper(_inner.ExitAfterGameStarted, _inner.Test_ExitAfterGameStarted);

    /// <summary>
    /// 是否显示‘游戏启动后是否退出’竖线
    /// </summary>
    [JsonPropertyName("showStartupOption")]
    public string ShowStartupOption => DeviceUtils.IsSteamDeckEnv() ? "0" : TestEnvHelper(_inner.ShowStartupOption, _inner.Test_ShowStartupOption);

    /// <summary>
    /// 启动器是否允许隐藏图标的竖线
    /// </summary>
    [JsonPropertyName("hideLauncherOptionVisible")]
    public string HideLauncherOptionVisible => DeviceUtils.IsSteamDeckEnv() ? "0" : TestEnvHelper(_inner.HideLauncherOptionVisible, _inner.Test_HideLauncherOptionVisible);

    /// <summary>
    /// 是否开启检测启动器的运行环境（默认是'0'，发版测试需要设置为'1'）
    /// </summary>
    [JsonPropertyName("enableDetectRuntimeEnvironment")]
    public string EnableDetectRuntimeEnvironment => TestEnvHelper(_inner.EnableDetectRuntimeEnvironment, _inner.Test_EnableDetectRuntimeEnvironment);

    /// <summary>
    /// 是否上报游戏广告归因参数（'1'：上报；默认值 '0': 不上报）
    /// </summary>
    [JsonPropertyName("enableReportAdParameters")]
    public string EnableReportAdParameters => TestEnvHelper(_inner.EnableReportAdParameters, _inner.Test_EnableReportAdParameters);

    /// <summary>
    ///  是否为CPS渠道包（'1'：表示CPS渠道包；默认值 '0': 不是CPS渠道包）
    /// </summary>
    [JsonPropertyName("isCPSPackage")]
    public string IsCPSPackage
    {
        get
        {
            // TestEnvHelper keeps a test value of "" because it is not null, so the next line must
            // catch blanks from either side. For example, a test environment with
            // test_isCPSPackage "  " yields "0", not the production value.
            var isCPSPackage = TestEnvHelper(_inner.IsCPSPackage, _inner.Test_IsCPSPackage);
            return string.IsNullOrWhiteSpace(isCPSPackage) ? "0" : isCPSPackage;
        }
    } 
    /// <summary>
    /// 是否开启最新的CPS策略中时间策略（'1'：表示开启；默认值 '0': 不开启）
    /// </summary>
    [JsonPropertyName("enableSourceCpsConfig")]
    public string EnableSourceCpsConfig => string.IsNullOrWhiteSpace(_inner.EnableSourceCpsConfig) ? "0" : _inner.EnableSourceCpsConfig;

    /// <summary>
    /// 默认游戏Id，用于游戏分享下载
    /// </summary>
    [JsonPropertyName("gameId")]
    public string GameId => _inner.GameId ?? "";

    /// <summary>
    /// 默认业务包Id，用于游戏分享下载
    /// </summary>
    [JsonPropertyName("pkgId")]
    public string PkgId => _inner.PkgId ?? "";

    /// <summary>
    /// 是否开启启动器Deeplink功能（'1'：开启；默认值 '0'：不开启）
    /// </summary>
    [JsonPropertyName("enableLauncherDeeplink")]
    public string EnableLauncherDeeplink
    {
        // Same blank-to-"0" rule as IsCPSPackage, applied after the test/production choice.
        get
        {
            var enableLauncherDeeplink = TestEnvHelper(_inner.EnableLauncherDeeplink, _inner.Test_EnableLauncherDeeplink);
            return string.IsNullOrWhiteSpace(enableLauncherDeeplink) ? "0" : enableLauncherDeeplink;
        }
    }

    /// <summary>
    /// 启动器 Deeplink 功能的协议名称（默认的协议名称为 IxvetoLauncher）
    /// </summary>
    [JsonPropertyName("launcherDeeplinkProtocolName")]
    public string LauncherDeeplinkProtocolName
    {
        get
        {
            // A blank test value is not replaced by the production one. For example, a test
            // environment with test "" and production "Foo" yields the default constant, not
            // "Foo".
            var launcherDeeplinkProtocolName = TestEnvHelper(_inner.LauncherDeeplinkProtocolName, _inner.Test_LauncherDeeplinkProtocolName);
            return string.IsNullOrWhiteSpace(launcherDeeplinkProtocolName) ? DefaultLauncherDeeplinkProtocolName : launcherDeeplinkProtocolName;
        }
    }

    /// <summary>
    /// 启动器自启动注册表名称
    /// </summary>
    [JsonPropertyName("launcherAutoStartRegName")]
    public string LauncherAutoStartRegName => TestEnvHelper(_inner.LauncherAutoStartRegName, _inner.Test_LauncherAutoStartRegName);

    /// <summary>
    /// 卸载启动器注册表名称
    /// </summary>
    [JsonPropertyName("uninstallRegName")]
    public string UninstallRegName => TestEnvHelper(_inner.UninstallRegName, _inner.Test_UninstallRegName);

    /// <summary>
    /// 启动器支持的语言类型列表
    /// </summary>
    [JsonPropertyName("supportLanguagesArray")]
    public List<string> SupportLanguagesArray => TestEnvHelper(_inner.SupportLanguageArrays, _inner.Test_SupportLanguageArrays);

    /// <summary>
    /// 启动器默认语言类型
    /// </summary>
    [JsonPropertyName("defaultLanguage")]
    public string DefaultLanguage => TestEnvHelper(_inner.DefaultLanguage, _inner.Test_DefaultLanguage);

    /// <summary>
    /// 服务条款链接
    /// </summary>
    [JsonPropertyName("termsOfServiceUrl")]
    public Dictionary<string, string> TermsOfServiceUrl => TestEnvHelper(_inner.TermsOfServiceUrl, _inner.Test_TermsOfServiceUrl);

    /// <summary>
    /// 隐私协议链接
    /// </summary>
    [JsonPropertyName("privacyUrl")]
    public Dictionary<string, string> PrivacyUrl => TestEnvHelper(_inner.PrivacyUrl, _inner.Test_PrivacyUrl);

    /// <summary>
    /// 未成年人隐私保护政策链接
    /// </summary>
    [JsonPropertyName("childPrivacyUrl")] public Dictionary<string, string> ChildPrivacyUrl => TestEnvHelper(_inner.ChildPrivacyUrl, _inner.Test_ChildPrivacyUrl);

    /// <summary>
    /// crashSight AppId
    /// </summary>
    [JsonPropertyName("crashSightAppId")]
    public string CrashSightAppId => TestEnvHelper(_inner.CrashSightAppId, _inner.Test_CrashSightAppId);
    
    /// <summary>
    /// crashSight server url
    /// </summary>
    [JsonPropertyName("crashSightServerUrl")]
    public string CrashSightServerUrl => TestEnvHelper(_inner.CrashSightServerUrl, _inner.Test_CrashSightServerUrl);

    /// <summary>
    /// 启动器处理的游戏配置
    /// </summary>
    [JsonPropertyName("games")]
    public List<KRGameConfig> GameConfigArray => TestEnvHelper(_inner.GameConfigArray, _inner.Test_GameConfigArray);

    /// <summary>
    /// 安装包皮肤
    /// </summary>
    [JsonPropertyName("installPackageSkin")]
    public string InstallPackageSkin => _inner.InstallPackageSkin ?? string.Empty;

    /// <summary>
    /// shushu AppId
    /// </summary>
    [JsonPropertyName("shushuAppId")]
    public string ShushuAppId => TestEnvHelper(_inner.ShushuAppId, _inner.Test_ShushuAppId);
    
    /// <summary>
    /// shushu server url
    /// </summary>
    [JsonPropertyName("shushuServerUrl")]
    public string ShushuServerUrl => TestEnvHelper(_inner.ShushuServerUrl, _inner.Test_ShushuServerUrl);
    
    /// <summary>
    /// shushu public key
    /// </summary>
    [JsonPropertyName("shushuPublicKey")]
    public string ShushuPublicKey => TestEnvHelper(_inner.ShushuPublicKey, _inner.Test_ShushuPublicKey);

    /// <summary>
    /// kurodata AppId
    /// </summary>
    [JsonPropertyName("ixvetoDataAppId")]
    public string IxvetoDataAppId => TestEnvHelper(_inner.IxvetoDataAppId, _inner.Test_IxvetoDataAppId);

    /// <summary>
    /// kurodata server url
    /// </summary>
    [JsonPropertyName("ixvetoDataServerUrl")]
    public string IxvetoDataServerUrl => TestEnvHelper(_inner.IxvetoDataServerUrl, _inner.Test_IxvetoDataServerUrl);

    /// <summary>
    /// kurodata public key
    /// </summary>
    [JsonPropertyName("ixvetoDataPublicKey")]
    public string IxvetoDataPublicKey => TestEnvHelper(_inner.IxvetoDataPublicKey, _inner.Test_IxvetoDataPublicKey);

    /// <summary>
    /// MineVan存储数据的目录路径
    /// </summary>
    [JsonPropertyName("appDataDirPath")]
    public string AppDataDirPath
    {
        // AppId already goes through TestEnvHelper, so a test instance with test_appId set gets
        // its own folder name, separate from the production one.
        get
        {
            // Computed once and cached, so AppId is read only on first access; the folder name is
            // "C" plus AppId, e.g. AppId "10003" gives ...\MineVan\C10003. LogDirPath, the
            // CrashSight path and the WebView2 path all derive from this value.
            _appDataDirPath ??= PathUtils.Normalize(PathUtils.Combine(
                global::System.Environment.GetFolderPath(global::System.Environment.SpecialFolder.ApplicationData),
                "MineVan", $"C{AppId}"
            ));
            return _appDataDirPath;
        }
    }

    /// <summary>
    /// MineVan存储日志的目录路径
    /// </summary>
    [JsonPropertyName("logDirPath")]
    public string LogDirPath => PathUtils.Normalize(PathUtils.Combine(AppDataDirPath, "log"));

    /// <summary>
    /// 获取游戏本地日志文件夹路径
    /// </summary>
    /// <returns></returns>
    public string GetGameLogDirAbsPath(string gameId, string gameDir)
    {
        // An unknown gameId gives "" rather than null, so callers test for an empty string.
        // Otherwise the game's GameLogPath is resolved against gameDir.
        var config = GetGameConfig(gameId);
        if (config is null)
        {
            return "";
        }
        return GetConfiguredDirAbsPath(gameDir, config.GameLogPath);
    }

    /// <summary>
    /// 获取游戏本地截图文件夹路径
    /// </summary>
    /// <returns></returns>
    public string GetGameScreenshotDirAbsPath(string gameId, string gameDir)
    {
        // Same lookup and "" result for an unknown gameId as the log folder, using
        // GameScreenshotPath instead.
        KRGameConfig? config = GetGameConfig(gameId);
        if (config is null)
        {
            return "";
        }
        return GetConfiguredDirAbsPath(gameDir, config.GameScreenshotPath);
    }

    /// <summary>
    /// Resolves a configured folder by trying its cases in a fixed order. Whenever no path can be
    /// formed it returns "" instead of throwing.
    /// </summary>
    private static string GetConfiguredDirAbsPath(string gameDir, string configPath)
    {
        if (string.IsNullOrWhiteSpace(configPath))
        {
            return "";
        }

        // Absolute values are used as they stand and gameDir is ignored, so D:\Logs resolves even
        // when gameDir is empty.
        if (Path.IsPathRooted(configPath))
        {
            return PathUtils.Normalize(configPath);
        }

        // The placeholder must lead the value, and the comparison ignores case, so ${appdata} also
        // matches. It is not a rooted path, which is why the rooted test above never takes it.
        if (configPath.StartsWith("${AppData}", StringComparison.OrdinalIgnoreCase))
        {
            // The placeholder maps to the profile's AppData folder itself, not to the
            // ApplicationData folder that AppDataDirPath uses. For example,
            // ${AppData}\LocalLow\X\Logs becomes <profile>\AppData\LocalLow\X\Logs. Replace swaps
            // every occurrence, not only the leading one.
            var appDataDir = PathUtils.Combine(global::System.Environment.GetFolderPath(global::System.Environment.SpecialFolder.UserProfile), "AppData");
            return PathUtils.Normalize(configPath.Replace("${AppData}", appDataDir, StringComparison.OrdinalIgnoreCase));
        }

        // Only relative values need gameDir, so a blank gameDir fails just this last case and
        // yields "".
        if (string.IsNullOrWhiteSpace(gameDir))
        {
            return "";
        }

        // For example, gameDir D:\Games\X and configPath Client\Saved\Logs are joined by
        // PathUtils.Combine and then normalized.
        return PathUtils.Normalize(PathUtils.Combine(gameDir, configPath));
    }

    /// <summary>
    /// 根据游戏ID获取游戏的配置
    /// </summary>
    /// <param name="gameId"></param>
    /// <returns></returns>
    public KRGameConfig? GetGameConfig(string gameId)
    {
        // GameConfigArray is evaluated again on each call, so test_games is searched when
        // IsTestEnv is set and that list exists. The match uses ordinal, case-sensitive string
        // equality, and the first of any duplicate GameIds wins.
        foreach (var t in GameConfigArray)
        {
            if (t.GameId.Equals(gameId))
            {
                return t;
            }
        }

        // Reached when nothing matches, including for a null gameId, since Equals(null) is false.
        return null;
    }

    /// <summary>
    /// 根据资源Id获取游戏的配置
    /// </summary>
    /// <param name="resId"></param>
    /// <returns></returns>
    public KRGameConfig? GetGameConfigByResId(string? resId)
    {
        // Null and empty ids return early without scanning. A whitespace id is still compared
        // against each entry.
        if (string.IsNullOrEmpty(resId))
        {
            return null;
        }

        foreach (var t in GameConfigArray)
        {
            // Ordinal, case-sensitive comparison; the first entry with this ResId is returned.
            if (t.ResId.Equals(resId))
            {
                return t;
            }
        }

        return null;
    }

    /// <summary>
    /// CrashSight 工作目录
    /// </summary>
    [JsonPropertyName("launcherCrashSightWorkSpacePath")]
    public string LauncherCrashSightWorkSpacePath => PathUtils.Normalize(PathUtils.Combine(AppDataDirPath, "crash"));

    /// <summary>
    /// Launcher WebView2 用户数据目 (WebView2中cache data等存储在此)
    /// </summary>
    [JsonPropertyName("launcherWebViewUserDataDirPath")]
    public string LauncherWebViewUserDataDirPath => PathUtils.Normalize(PathUtils.Combine(AppDataDirPath, "KRWebViewUserData"));

    /// <summary>
    /// 是否为测试环境
    /// </summary>
    [JsonPropertyName("isTestEnv")]
    public bool IsTestEnv { get; init; } = false;

    /// <summary>
    /// 是否为 Steam 掌机
    /// </summary>
    [JsonPropertyName("isSteamDeckEnv")]
    public string IsSteamDeckEnv => DeviceUtils.IsSteamDeckEnv() ? "1" : "0";

    /// <summary>
    /// Filled lazily by AppDataDirPath and stays null until the first read.
    /// </summary>
    private string? _appDataDirPath;
    /// <summary>
    /// Raw deserialized values, production and test_ pairs, read only through the public
    /// properties.
    /// </summary>
    private readonly MineVanConfigInner _inner;

    /// <summary>
    /// Set only by a successful Init and returned by Get; instances from CreateFromJson never land
    /// here.
    /// </summary>
    private static MineVanConfig? s_instance = null;

    /// <summary>
    /// Throws KR_APP_CONFIG_NOT_INIT until Init has completed successfully, so Init must run before
    /// any code calls Get.
    /// </summary>
    public static MineVanConfig Get()
    {
        if (s_instance == null)
        {
            throw new KRException.MineVanInvalidException(MineVanError.KR_APP_CONFIG_NOT_INIT, "MineVanAppInfo has not been initialized.");
        }
        return s_instance;
    }

    /// <summary>
    /// Init
    /// </summary>
    /// <exception cref="KRException.MineVanInvalidException"></exception>
    public static void Init()
    {
        // Later calls return without rereading either file, so changes on disk after the first
        // successful Init are not seen in this process.
        if (s_instance != null) { return; }

        //从安装目录中获取文件
        var adpConfFilePath = PathUtils.Normalize(PathUtils.Combine(MineVanAppInfo.Get().ExeAssetsDirPath, "KRApp.conf"));
        // Checked before the cache, so a missing KRApp.conf fails with KR_APP_CONFIG_NOT_EXISTS
        // even when a cached KRConfig.json exists. MineVanAppInfo must already be initialized,
        // because its Get is called outside the try and its exceptions are not wrapped.
        if (!File.Exists(adpConfFilePath))
        {
            throw new KRException.MineVanInvalidException(MineVanError.KR_APP_CONFIG_NOT_EXISTS, $"KRApp.conf not exists. ({adpConfFilePath})");
        }

        //缓存目录
        var cacheFilePath = PathUtils.Normalize(PathUtils.Combine(MineVanAppInfo.Get().LauncherGameCacheDirPath, "KRConfig.json"));
        // This flag decides which file is read, and it is also passed to the constructor as
        // isTestEnv. With KRConfig.json present, the instance reports a test environment and
        // prefers each non-null test_ value.
        var hasCache = File.Exists(cacheFilePath);

        try
        {
            string content;
            if (hasCache)
            {
                content = File.ReadAllText(cacheFilePath);
            }
            else
            {
                // The asset file holds Base64 text. The decoded bytes go through KRByteUtils.Xor
                // with 99 and must come out as UTF-8 JSON, and a null result is turned into an
                // exception so it reaches the catch below.
                var decode = KRByteUtils.Xor(Convert.FromBase64String(File.ReadAllText(adpConfFilePath)), 99);
                content = Encoding.UTF8.GetString(decode ?? throw new Exception("KRByteUtils.Xor return null"));
            }
            // A null parse result becomes an exception as well, so it is reported as
            // KR_APP_CONFIG_INVALID like any other parse failure.
            var inner = NullableConvert(JsonUtils.Deserialize<MineVanConfigInner>(content), new Exception("JsonUtils.Deserialize return null"));
            // The instance is stored only after reading and parsing have succeeded. A failed Init
            // therefore leaves Get throwing, and a later Init call tries again.
            s_instance = new MineVanConfig(inner, hasCache);
        }
        catch (Exception ex)
        {
            // Each failure inside the try, whether file access, Base64 format, decoding or JSON,
            // gets the same error code and keeps the inner exception. The message names KRApp.conf
            // even when the cache file was the source.
            throw new KRException.MineVanInvalidException(MineVanError.KR_APP_CONFIG_INVALID, $"invalid KRApp.conf, reason: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// 从 JSON 内容创建配置（用于下载游戏配置信息）
    /// </summary>
    public static MineVanConfig CreateFromJson(string jsonContent, bool isTestEnv)
    {
        // Builds an independent instance that is not stored for Get, and the caller chooses
        // IsTestEnv. A null parse result throws a plain Exception here, not the
        // MineVanInvalidException that Init raises.
        var inner = NullableConvert(JsonUtils.Deserialize<MineVanConfigInner>(jsonContent), new Exception("JsonUtils.Deserialize return null"));
        return new MineVanConfig(inner, isTestEnv);
    }

    /// <summary>
    /// IsTestEnv is init-only, so the test/production choice made by every TestEnvHelper call stays
    /// the same for the life of the instance.
    /// </summary>
    private MineVanConfig(MineVanConfigInner inner, bool isTestEnv)
    {
        _inner = inner;
        IsTestEnv = isTestEnv;
    }

    /// <summary>
    /// The test value is used only when IsTestEnv is true and the value is non-null, and an empty
    /// string or empty list still counts as present. For example, with IsTestEnv true and appId
    /// "10003", a null test_appId gives "10003" and test_appId "20001" gives "20001". With
    /// IsTestEnv false the test value is never read.
    /// </summary>
    private T TestEnvHelper<T>(T val, T testVal)
    {
        if (IsTestEnv && testVal is not null)
        {
            return testVal;
        }

        return val;
    }

    /// <summary>
    /// Returns the input when it is non-null and otherwise throws the given exception. Callers
    /// build that exception object before the check, even when it goes unused.
    /// </summary>
    private static T NullableConvert<T>(T? input, Exception nullException) where T : notnull
    {
        return input ?? throw nullException;
    }

    /// <summary>
    /// Mirrors the JSON file: most production keys have a test_-prefixed twin. Production members
    /// marked required have no fallback here, while the twins are nullable, so an absent twin
    /// leaves the production value in use.
    /// </summary>
    private class MineVanConfigInner
    {
        #region Properties
        [JsonPropertyName("appId")]
        public required string AppId { get; init; }

        [JsonPropertyName("test_appId")]
        public string? Test_AppId { get; init; }

        [JsonPropertyName("appKey")]
        public required string AppKey { get; init; }

        [JsonPropertyName("test_appKey")]
        public string? Test_AppKey { get; init; }

        /// <summary>
        /// Optional, so the public LauncherIdentity substitutes "" for a null production value.
        /// </summary>
        [JsonPropertyName("launcherIdentity")]
        public string? LauncherIdentity { get; init; }

        [JsonPropertyName("test_launcherIdentity")]
        public string? Test_LauncherIdentity { get; init; }

        [JsonPropertyName("launcherName")]
        public required Dictionary<string, string> LauncherName { get; init; }

        [JsonPropertyName("test_launcherName")]
        public Dictionary<string, string>? Test_LauncherName { get; init; }

        [JsonPropertyName("feappMD5")]
        public required string FeappMD5 { get; init; }

        [JsonPropertyName("test_feappMD5")]
        public string? Test_FeappMD5 { get; init; }

        [JsonPropertyName("launcherConfigUrl")]
        public required string LauncherConfigUrl { get; init; }

        [JsonPropertyName("test_launcherConfigUrl")]
        public string? Test_LauncherConfigUrl { get; init; }

        [JsonPropertyName("launcherBackUpConfigUrl")]
        public required string LauncherBackUpConfigUrl { get; init; }

        [JsonPropertyName("test_launcherBackUpConfigUrl")]
        public string? Test_LauncherBackUpConfigUrl { get; init; }

        [JsonPropertyName("launcherSingleInstanceKey")]
        public required string LauncherSingleInstanceKey { get; init; }

        [JsonPropertyName("test_launcherSingleInstanceKey")]
        public string? Test_LauncherSingleInstanceKey { get; init; }

        [JsonPropertyName("exitAfterGameStarted")]
        public required string ExitAfterGameStarted { get; init; }

        [JsonPropertyName("test_exitAfterGameStarted")]
        public string? Test_ExitAfterGameStarted { get; init; }

        [JsonPropertyName("showStartupOption")]
        public required string ShowStartupOption { get; init; }

        [JsonPropertyName("test_showStartupOption")]
        public string? Test_ShowStartupOption { get; init; }
            
        [JsonPropertyName("hideLauncherOptionVisible")]
        public required string HideLauncherOptionVisible { get; init; }

        [JsonPropertyName("test_hideLauncherOptionVisible")]
        public string? Test_HideLauncherOptionVisible { get; init; }

        [JsonPropertyName("enableDetectRuntimeEnvironment")]
        public required string EnableDetectRuntimeEnvironment { get; init; }

        [JsonPropertyName("test_enableDetectRuntimeEnvironment")]
        public string? Test_EnableDetectRuntimeEnvironment { get; init; }

        [JsonPropertyName("enableReportAdParameters")]
        public required string EnableReportAdParameters { get; init; }

        [JsonPropertyName("test_enableReportAdParameters")]
        public string? Test_EnableReportAdParameters { get; init; }

        /// <summary>
        /// Optional; the public IsCPSPackage turns null or blank into "0".
        /// </summary>
        [JsonPropertyName("isCPSPackage")]
        public string? IsCPSPackage { get; init; }

        [JsonPropertyName("test_isCPSPackage")]
        public string? Test_IsCPSPackage { get; init; }

        /// <summary>
        /// Has no test_ twin, so the same value applies in both environments, with blank read as
        /// "0".
        /// </summary>
        [JsonPropertyName("enableSourceCpsConfig")]
        public string? EnableSourceCpsConfig { get; init; }

        /// <summary>
        /// GameId and PkgId have no test_ twins, and their public properties return "" for null.
        /// </summary>
        [JsonPropertyName("gameId")]
        public string? GameId { get; init; }

        [JsonPropertyName("pkgId")]
        public string? PkgId { get; init; }

        [JsonPropertyName("enableLauncherDeeplink")]
        public string? EnableLauncherDeeplink { get; init; }

        [JsonPropertyName("test_enableLauncherDeeplink")]
        public string? Test_EnableLauncherDeeplink { get; init; }

        [JsonPropertyName("launcherDeeplinkProtocolName")]
        public string? LauncherDeeplinkProtocolName { get; init; }

        [JsonPropertyName("test_launcherDeeplinkProtocolName")]
        public string? Test_LauncherDeeplinkProtocolName { get; init; }

        [JsonPropertyName("launcherAutoStartRegName")]
        public required string LauncherAutoStartRegName { get; init; }

        [JsonPropertyName("test_launcherAutoStartRegName")]
        public string? Test_LauncherAutoStartRegName { get; init; }

        [JsonPropertyName("uninstallRegName")]
        public required string UninstallRegName { get; init; }

        [JsonPropertyName("test_uninstallRegName")]
        public string? Test_UninstallRegName { get; init; }

        /// <summary>
        /// Read from key supportLanguageArrays, while the public property is tagged
        /// supportLanguagesArray, so the two JSON shapes differ in this key.
        /// </summary>
        [JsonPropertyName("supportLanguageArrays")]
        public required List<string> SupportLanguageArrays { get; init; }

        [JsonPropertyName("test_supportLanguageArrays")]
        public List<string>? Test_SupportLanguageArrays { get; init; }

        [JsonPropertyName("defaultLanguage")]
        public required string DefaultLanguage { get; init; }

        [JsonPropertyName("test_defaultLanguage")]
        public string? Test_DefaultLanguage { get; init; }

        [JsonPropertyName("termsOfServiceUrl")]
        public required Dictionary<string, string> TermsOfServiceUrl { get; init; }

        [JsonPropertyName("test_termsOfServiceUrl")]
        public Dictionary<string, string>? Test_TermsOfServiceUrl { get; init; }

        [JsonPropertyName("privacyUrl")]
        public required Dictionary<string, string> PrivacyUrl { get; init; }

        [JsonPropertyName("test_privacyUrl")]
        public Dictionary<string, string>? Test_PrivacyUrl { get; init; }

        /// <summary>
        /// Optional, unlike the other URL maps, so ChildPrivacyUrl yields null when this key is
        /// absent and no test value applies.
        /// </summary>
        [JsonPropertyName("childPrivacyUrl")]
        public Dictionary<string, string>? ChildPrivacyUrl { get; init; }

        [JsonPropertyName("test_childPrivacyUrl")]
        public Dictionary<string, string>? Test_ChildPrivacyUrl { get; init; }

        [JsonPropertyName("games")]
        public required List<KRGameConfig> GameConfigArray { get; init; }

        [JsonPropertyName("test_games")]
        public List<KRGameConfig>? Test_GameConfigArray { get; init; }

        /// <summary>
        /// Has no test_ twin, and the public property maps null to an empty string.
        /// </summary>
        [JsonPropertyName("installPackageSkin")]
        public string? InstallPackageSkin { get; init; }

        [JsonPropertyName("crashSightAppId")]
        public required string CrashSightAppId { get; init; }

        [JsonPropertyName("test_crashSightAppId")]
        public string? Test_CrashSightAppId { get; init; }

        [JsonPropertyName("crashSightServerUrl")]
        public required string CrashSightServerUrl { get; init; }

        [JsonPropertyName("test_crashSightServerUrl")]
        public string? Test_CrashSightServerUrl { get; init; }

        [JsonPropertyName("shushuAppId")]
        public required string ShushuAppId { get; init; }

        [JsonPropertyName("test_shushuAppId")]
        public string? Test_ShushuAppId { get; init; }

        [JsonPropertyName("shushuServerUrl")]
        public required string ShushuServerUrl { get; init; }

        [JsonPropertyName("test_shushuServerUrl")]
        public string? Test_ShushuServerUrl { get; init; }

        [JsonPropertyName("shushuPublicKey")]
        public required string ShushuPublicKey { get; init; }

        [JsonPropertyName("test_shushuPublicKey")]
        public string? Test_ShushuPublicKey { get; init; }

        [JsonPropertyName("ixvetoDataAppId")]
        public required string IxvetoDataAppId { get; init; }

        [JsonPropertyName("test_ixvetoDataAppId")]
        public string? Test_IxvetoDataAppId { get; init; }

        [JsonPropertyName("ixvetoDataServerUrl")]
        public required string IxvetoDataServerUrl { get; init; }

        [JsonPropertyName("test_ixvetoDataServerUrl")]
        public string? Test_IxvetoDataServerUrl { get; init; }

        [JsonPropertyName("ixvetoDataPublicKey")]
        public required string IxvetoDataPublicKey { get; init; }

        [JsonPropertyName("test_ixvetoDataPublicKey")]
        public string? Test_IxvetoDataPublicKey { get; init; }
        #endregion
    }
}
