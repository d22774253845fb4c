/*
 * Builds the payload of one tracking event for KRTrackReport. It starts from the caller's fields,
 * removes the keys the client fills itself, and adds device, session and launcher fields. When a
 * game context is given, it also adds game, version, ad-attribution and package-type fields.
 * Device and config values are read once into static properties when the class is first used. The
 * event UUID, screen values and language are taken per event in the constructor. GetData adds its
 * fields on top of the base data by key assignment, so they replace any entries with the same
 * names.
 */
using KRLogModule;

using KRTrackReport = KRTrackReportModule.KRTrackReport;
using DeviceUtils = KRUtils.DeviceUtils;
using MineVanConfig = MineVan.KRConfig.MineVanConfig;
using MineVanAppInfo = MineVan.KRConfig.MineVanAppInfo;
using System;
using KRCps = MineVan.KRCps;
using KRResources;
using System.Collections.Generic;
using System.Linq;
namespace MineVan.KRTrack;

/// <summary>
/// 埋点事件类
/// </summary>
public class KRTrackReportEvent:KRTrackReport.TrackReportData
{
    private readonly KRTrackGameContext? _gameContext;
    /// <summary>
    /// Matching is ordinal and case-sensitive, so a key such as "Game_Id" is not removed.
    /// </summary>
    private static readonly HashSet<string> s_clientManagedPayloadKeys =
        new(StringComparer.Ordinal)
        {
            "game_id",
            "game_name",
            "game_identity",
            "res_id",
            "bundle_name",
            "resource_packs",
            "game_version_resource_pack",
            "game_version",
            "game_localVersion",
            "game_targetVersion",
            "sdk_pkgid",
            "ad_number",
            "google_gclid",
            "first_game_id",
            "first_pkg_id",
            "first_ad_number",
            "launcher_package_type",
            "game_package_type"
        };

    /// <summary>
    /// 移除由客户端统一填充的字段
    /// </summary>
    /// <returns></returns>
    private static Dictionary<string, object> SanitizePayload(
        Dictionary<string, object> payload)
    {
        // An empty payload is returned as is, without a copy.
        if (payload.Count == 0)
        {
            return payload;
        }

        // Working on a copy leaves the caller's dictionary unchanged, so it can be reused.
        var sanitized = new Dictionary<string, object>(payload);
        foreach (var key in s_clientManagedPayloadKeys)
        {
            sanitized.Remove(key);
        }

        return sanitized;
    }

    #region tracker配置
    /// <summary>
    /// These static values are read once, when the class is first used, so later config changes do
    /// not reach events.
    /// </summary>
    public static string ShushuAppId { get; } = MineVanConfig.Get().ShushuAppId;
    public static string ShushuServerUrl { get; } = MineVanConfig.Get().ShushuServerUrl;
    /// <summary>
    /// Both tracker account ids use the same device id.
    /// </summary>
    public static string ShushuAccountId { get; } = DeviceUtils.GetKRDeviceId();
    public static string ShushuPublicKey { get; }  = MineVanConfig.Get().ShushuPublicKey;
    public static string ShushuDataBaseDirPath { get; } = MineVanConfig.Get().AppDataDirPath;
    
    public static string IxvetoDataAppId { get; } = MineVanConfig.Get().IxvetoDataAppId;
    public static string IxvetoDataServerUrl { get; } = MineVanConfig.Get().IxvetoDataServerUrl;
    public static string IxvetoDataAccountId { get; } = DeviceUtils.GetKRDeviceId();
    public static string IxvetoDataPublicKey { get; }  = MineVanConfig.Get().IxvetoDataPublicKey;
    public static string IxvetoDataDataBaseDirPath { get; } = MineVanConfig.Get().AppDataDirPath;

    #endregion
    
    #region 公共信息
    /// <summary>
    /// 启动器当前版本
    /// </summary>
    public static string StarterVersion { get; } = MineVanAppInfo.Get().Version;
    
    /// <summary>
    /// 埋点应用ID
    /// </summary>
    public static string AppId { get; } = MineVanConfig.Get().AppId;/*启动器当前的AppId*/
    
    /// <summary>
    /// 会话ID标志：对应埋点上报参数中的login_id，值格式为uuid
    /// </summary>
    public static string SessionId { get; } = Guid.NewGuid().ToString();

    /// <summary>
    /// 事件唯一 ID，该事件 ID 每次事件触发时候都不同，格式 uuid
    /// </summary>
    public string EventUuid { get; }
    
    /// <summary>
    /// 计数器
    /// </summary>
    private static int s_eventCount = 0;

    /// <summary>
    /// 系统类型
    /// </summary>
    public static string Os { get; } = "win"; /*这里默认字符串，因为针对该埋点库，目前强制要求所有项目的Os参数均填充为：win*/

    /// <summary>
    /// 系统版本
    /// </summary>
    public static string OsVersion { get; } = DeviceUtils.GetOsVersion() ?? ""; /*win10*/
    
    /// <summary>
    /// 设备详细系统信息
    /// </summary>
    public static string OsVersionDetail { get; } = DeviceUtils.GetOsVersionDetail() ?? "";/*10.0.18363*/
    
    /// <summary>
    /// 设备名称
    /// </summary>
    public static string DeviceName { get; } = DeviceUtils.GetDeviceName() ?? ""; /*设备名称*/
    
    /// <summary>
    /// 设备ID：游戏安装码。
    /// </summary>
    public static string Did { get; } = DeviceUtils.GetKRDeviceId();
    
    /// <summary>
    /// 软件ID：对应SoftID1，每次重新安装游戏会发生变化
    /// </summary>
    public static string Uuid { get; } = DeviceUtils.GetSoftDeviceId() ?? ""; /*软件ID*/
    
    /// <summary>
    /// 主板序列号：Win主板序列号（BasicSerialNumber）
    /// </summary>
    public static string WinUuid { get; } = DeviceUtils.GetBaseBoardSerialNumber() ?? ""; /*主板序列号*/
    
    /// <summary>
    /// Windows 机器 Guid：设备固有编号，可主要用于区分真实设备。 Windows独有。
    /// </summary>
    public static string MachineGuid { get; } = DeviceUtils.GetMachineGuid() ?? ""; /*设备固有编号，可主要用于区分真实设备。 Windows独有。*/
    
    /// <summary>
    /// 产品ID：操作系统安装序列号（ProductId）
    /// </summary>
    public static string ProductDid { get; } = DeviceUtils.GetDeviceId() ?? ""; /*系统产品ID*/
    
    /// <summary>
    /// 硬盘序列号：硬盘序列号
    /// </summary>
    public static string FirstDiskSerialNum { get; } = DeviceUtils.GetFirstDiskSerialNum() ?? ""; /*磁盘序列号*/
    
    /// <summary>
    /// mac 地址：启动器所在硬盘所示的主网卡mac地址
    /// </summary>
    public static string MainNetworkInterfaceAddress { get; } = DeviceUtils.GetMainNetworkInterfaceAddress() ?? ""; /*主网卡mac*/
    
    /// <summary>
    /// Unlike the static device fields, the screen and language values are taken each time an event
    /// is constructed.
    /// </summary>
    public string PrimaryScreenDpiScale { get; } /*启动器启动时的屏幕显示缩放比，包括宽和高两个方向*/
    public string PrimaryScreenSize { get; } /*启动器启动时的主显示器分辨率*/
    public string Language { get; }
    #endregion

    /// <summary>
    /// The payload is cleaned before the base constructor receives it.
    /// </summary>
    public KRTrackReportEvent(int eventId, string eventName, Dictionary<string, object> payload, KRTrackGameContext? gameContext = null)
        : base(eventId, eventName, SanitizePayload(payload))
    {
        _gameContext = gameContext;
        EventUuid = Guid.NewGuid().ToString();
        // The screen is read through WinForms and WPF, which exist only on Windows.
        PrimaryScreenDpiScale = OperatingSystem.IsWindows() ? DeviceUtils.GetPrimaryScreenDpi()?.ToString() ?? "" : "";
        // Null results from the screen helpers become "".
        PrimaryScreenSize = OperatingSystem.IsWindows() ? DeviceUtils.GetPrimaryScreenSize() ?? "" : "";
        // Records the language selected at the moment the event is built.
        Language = MineVan.KRLanguageSettings.KRLanguage.Instance.getSelLanguageCode();
    }

    public override Dictionary<string, object> GetData()
    {
        // Base data comes first, and each assignment below replaces any entry with the same key.
        Dictionary<string, object> @params = base.GetData();
        @params["starter_version"] = StarterVersion;
        @params["app_id"] = AppId;
        @params["login_id"] = SessionId;
        @params["event_uuid"] = EventUuid;
        @params["os"] = Os;
        @params["os_version"] = OsVersion;
        @params["os_version_detail"] = OsVersionDetail;
        @params["device_name"] = DeviceName;
        @params["did"] = Did;
        @params["uuid"] = Uuid;
        @params["win_uuid"] = WinUuid;
        @params["machine_guid"] = MachineGuid;
        @params["product_did"] = ProductDid;
        @params["win_serial"] = FirstDiskSerialNum;
        @params["mac_address"] = MainNetworkInterfaceAddress;
        // The "dpi" key carries the screen size string and "dpi_scale" the scale, as assigned
        // here.
        @params["dpi"] = PrimaryScreenSize;
        @params["dpi_scale"] = PrimaryScreenDpiScale;
        @params["language"] = Language;
        
        // Without a context, no game, ad or package-type fields are added.
        if (_gameContext != null)
        {
            // Read once, because each access runs the resolver again.
            var aggregatedVersion = _gameContext.AggregatedVersion;
            @params["game_id"] = _gameContext.GameId;
            @params["game_name"] = _gameContext.GameName;
            @params["res_id"] = _gameContext.ResId;
            @params["bundle_name"] = _gameContext.BundleName;
            // Each pack becomes a dictionary with version, targetVersion and packName, in the
            // context's list order.
            @params["resource_packs"] = _gameContext.ResourcePacks
                .Select(pack => new Dictionary<string, string>
                {
                    ["version"] = pack.Version,
                    ["targetVersion"] = pack.TargetVersion,
                    ["packName"] = pack.PackName
                })
                .ToList();
            @params["game_version_resource_pack"] = aggregatedVersion.ResourcePackName;
            @params["game_version"] = aggregatedVersion.Version;
            @params["game_targetVersion"] = aggregatedVersion.TargetVersion;

            var cfg = MineVanConfig.Get();
            // Both flags are compared with the string "1", and any other value disables them. The
            // first_* fields need both flags.
            if (cfg.EnableReportAdParameters == "1")
            {
                @params["sdk_pkgid"] = KRCps.KRCpsHelper.GetPkgId(_gameContext.GameId) ?? string.Empty;
                @params["ad_number"] = KRCps.KRCpsHelper.GetAdNumber(_gameContext.GameId) ?? string.Empty;
                @params["google_gclid"] = KRCps.KRCpsHelper.GetGclid(_gameContext.GameId) ?? string.Empty;
                
                if (cfg.EnableSourceCpsConfig == "1")
                {
                    @params["first_game_id"] = KRCps.KRCpsHelper.GetFirstGameId(_gameContext.GameId) ?? string.Empty;
                    @params["first_pkg_id"] = KRCps.KRCpsHelper.GetFirstPkgId(_gameContext.GameId) ?? string.Empty;
                    @params["first_ad_number"] = KRCps.KRCpsHelper.GetFirstAdNumber(_gameContext.GameId) ?? string.Empty;
                }

            }

            // Called only inside the context branch, after the ad fields have been added.
            AppendPackageTypeFields(@params);
        }

        return @params;
    }

    /// <summary>
    /// Events in this set get launcher_package_type.
    /// </summary>
    private static readonly HashSet<int> s_launcherPackageTypeEventIds = new()
    {
        // 首次进游戏页 + 停留事件(5s/马上/跳过/超时)
        40301, 40302, 40303, 40304, 40305, 40306, 40308, 40310, 40311,
        // 下载 + 下载停留
        40312, 40313, 40314, 40315, 40316, 40317, 40318, 40319, 40320,
        // 更新入口 + 更新停留
        40321, 40323, 40324, 40325, 40326, 40327, 40328, 40329, 40330,
        // 下载失败
        40500, 40501, 40502, 40503, 40504, 40505, 40506, 40507, 40508,
        40509, 40510,
        // 检查更新 / 20G预警 / 开始游戏
        40600, 40605
    };

    /// <summary>
    /// All five of these ids are also in the launcher set, so these events get both package-type
    /// fields.
    /// </summary>
    private static readonly HashSet<int> s_gamePackageTypeEventIds = new()
    {
        40301, 40308, 40325, 40508, 40600
    };

    private void AppendPackageTypeFields(Dictionary<string, object> data)
    {
        // Returns when there is no context or it is not package-type aware, so neither field is
        // added.
        if (_gameContext == null || !_gameContext.IsPackageTypeAware)
        {
            return;
        }

        if (s_launcherPackageTypeEventIds.Contains(EventId))
        {
            data["launcher_package_type"] = ReadLauncherPackageType(_gameContext);
        }

        if (s_gamePackageTypeEventIds.Contains(EventId))
        {
            data["game_package_type"] = ReadGamePackageType(_gameContext);
        }
    }

    private static string ReadLauncherPackageType(KRTrackGameContext ctx)
    {
        try
        {
            // The preference is looked up by ResId and BundleName. A missing preference or any
            // exception gives "".
            return KRPackageTypePreference.Read(ctx.ResId, ctx.BundleName)?.PackageType ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string ReadGamePackageType(KRTrackGameContext ctx)
    {
        try
        {
            // A missing directory or relative path gives "" without reading the disk.
            if (string.IsNullOrEmpty(ctx.ResDirPath) || string.IsNullOrEmpty(ctx.PackageStateRelativePath))
            {
                return string.Empty;
            }

            return KRPackageStateHelper
                .ReadTierState(ctx.ResDirPath, ctx.PackageStateRelativePath, ctx.BundleName)
                ?.PackageType ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }
}
