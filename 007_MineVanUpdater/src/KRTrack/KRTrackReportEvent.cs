/*
 * Tracking event that attaches launcher-wide context to each report. Session, device, language and
 * similar values are held in static settable properties. Each GetData call copies their current
 * values into the base class's dictionary under fixed keys. Every instance also takes a
 * process-wide sequence number, which is combined with the per-launch session GUID to form a
 * unique event id.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using KRTrackReportModule;

namespace MineVanUpdater.KRTrack;

public class KRTrackReportEvent : KRTrackReport.TrackReportData
{
    public static string GameName { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the version of the assembly containing this class, or an empty string if it has
    /// none.
    /// </summary>
    public static string StarterVersion { get; set; } = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? string.Empty;
    public static string StarterTargetVersion { get; set; } = string.Empty;
    public static string GameId { get; set; } = string.Empty;
    public static string AppId { get; set; } = string.Empty;
    public static string SessionId { get; set; } = System.Guid.NewGuid().ToString(); // 每次启动时生成

    /// <summary>
    /// This is the instance's sequence number. It is distinct from the eventId constructor
    /// argument, which goes only to the base class.
    /// </summary>
    private readonly int _eventId;
    private static int s_eventCount = 0;// 每次启动时从0开始累加
    /// <summary>
    /// Example: session "abc" with sequence number 3 gives "abc_3".
    /// </summary>
    public string EventUuid => $"{SessionId}_{_eventId}";

    public static string DeviceName { get; set; } = string.Empty;
    public static string Did { get; set; } = string.Empty;
    public static string Uuid { get; set; } = string.Empty;
    public static string WinUuid { get; set; } = string.Empty;
    public static string FirstDiskSerialNum { get; set; } = string.Empty;
    public static string Language { get; set; } = string.Empty;
    public static string Skin { get; set; } = string.Empty;

    #region ShushuInfo
    public static string ShushuServerUrl { get; set; } = string.Empty;
    public static string ShushuAppId { get; set; } = string.Empty;
    public static string ShushuAccountId { get; set; } = string.Empty;
    public static string ShushuPublicKey { get; set; } = string.Empty;
    public static string ShushuDataBaseDirPath { get; set; } = string.Empty;
    #endregion

    #region IxvetoDataInfo
    public static string IxvetoDataServerUrl { get; set; } = string.Empty;
    public static string IxvetoDataAppId { get; set; } = string.Empty;
    public static string IxvetoDataAccountId { get; set; } = string.Empty;
    public static string IxvetoDataPublicKey { get; set; } = string.Empty;
    public static string IxvetoDataDataBaseDirPath { get; set; } = string.Empty;
    #endregion

    public KRTrackReportEvent(int eventId, string eventName, Dictionary<string, object> payload) : base(eventId, eventName, payload)
    {
        // Interlocked.Add returns the incremented value, so the first event gets 1 and concurrent
        // constructors never receive the same number.
        _eventId = Interlocked.Add(ref s_eventCount, 1);
    }

    public override Dictionary<string, object> GetData()
    {
        // The statics are read at call time, so values changed after construction still appear.
        // Indexer assignment overwrites any entry the base class already placed under the same
        // key.
        var result = base.GetData();
        result["game_name"] = GameName;
        result["starter_version"] = StarterVersion;
        result["starter_targetVersion"] = StarterTargetVersion;
        result["game_id"] = GameId;
        result["app_id"] = AppId;
        result["login_id"] = SessionId;     // 登录ID
        result["event_uuid"] = EventUuid;   // 事件ID
        result["device_name"] = DeviceName; // 硬件名称
        result["did"] = Did;                // 设备ID
        result["uuid"] = Uuid;              // 玩家ID
        result["win_uuid"] = WinUuid;       // 操作系统UUID
        result["win_serial"] = FirstDiskSerialNum; // 硬盘序列号
        result["language"] = Language;       // 语言
        result["skin"] = Skin;              // 皮肤
        return result;
    }
}
