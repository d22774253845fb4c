/*
 * Public entry point for event reporting. Init hands the configuration to the wrapper and records
 * success. Report logs each event, even before Init, and then, when initialized, merges the common
 * data, the event's standard fields and its payload into one dictionary for the wrapper. Later
 * sources overwrite earlier keys.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using KRLogModule;

namespace KRTrackReportModule;

public static class KRTrackReport
{
    /// <summary>
    /// CurrentTime is captured when the object is built, so the reported time is creation time, not
    /// report time. GetData is virtual so derived types can change the standard fields.
    /// </summary>
    public class TrackReportData(int eventId, string eventName, Dictionary<string, Object>? payload)
    {
        public int EventId { get; init; } = eventId;
        public string EventName { get; init; } = eventName;
        public DateTimeOffset CurrentTime { get; init; } = DateTimeOffset.Now;

        public Dictionary<string, object>? Payload { get; init; } = payload;

        public virtual Dictionary<string, object> GetData()
        {
            // The sign is taken from the whole offset, so an offset such as -00:30 is
            // written with '-'.
            var tzSignChar = CurrentTime.Offset >= TimeSpan.Zero ? '+' : '-';
            return new Dictionary<string, object>
            {
                {"event_id", EventId},
                {"event_name", EventName},
                {"event_time_ms", CurrentTime.ToUnixTimeMilliseconds()},
                {"local_time", CurrentTime.ToString("yyyy-MM-dd HH:mm:ss")},
                {"timezone", $"GMT{tzSignChar}{Math.Abs(CurrentTime.Offset.Hours):D2}:{Math.Abs(CurrentTime.Offset.Minutes):D2}"},
            };
        }

        /// <summary>
        /// This is the text Report logs, combining the standard fields from GetData with the
        /// payload entries.
        /// </summary>
        public override string ToString()
        {
            var dataStr = GetData().Select(kvp => $"{kvp.Key}: {kvp.Value}");
            var payloadStr = Payload?.Select(kvp => $"{kvp.Key}: {kvp.Value}");
            
            return
                "TrackReportData:" +
                $" EventId: {EventId}," +
                $" EventName: {EventName}," +
                $" CurrentTime: {CurrentTime}," + 
                $" Data: {string.Join(", ", dataStr)}, " +
                $"Payload: {string.Join(", ", payloadStr ?? Enumerable.Empty<string>())}";
        }
    }
    
    public static KRLogger Logger { get; set; } = KRNullLogger.Instance;
    
    public static bool IsInit => s_isInit;

    private static bool s_isInit = false;
    
    /// <summary>
    /// Copied first into every report, so its keys have the lowest precedence.
    /// </summary>
    private static Dictionary<string, object> s_commonData = new Dictionary<string, object>();

    public static void Init(string ShuShuAppId, string ShuShuServerUrl, string ShuShuAccountId,
        string ShuShuPublicKey, string ShuShuDatabasePath,
        string IxvetoDataAppId, string IxvetoDataServerUrl, string IxvetoDataAccountId,
        string IxvetoDataPublicKey, string IxvetoDataDatabasePath, string externalHelperPath)
    {
        // A repeated call returns immediately; s_isInit is set only when the wrapper's Init
        // returns without throwing.
        if (s_isInit) return;
        
        Logger.LogTrace("Init shushu report with: "
                        + "({shushuAppId}, {ShuShuServerUrl}, {ShuShuAccountId}, {ShuShuPublicKey}, {ShuShuDatabasePath} "
                        + "{IxvetoDataAppId}, {IxvetoDataServerUrl}, {IxvetoDataAccountId}, {IxvetoDataPublicKey}, {IxvetoDataDatabasePath}, {externalHelperPath})",
                ShuShuAppId, ShuShuServerUrl, ShuShuAccountId, ShuShuPublicKey, ShuShuDatabasePath,
                IxvetoDataAppId, IxvetoDataServerUrl, IxvetoDataAccountId,
                IxvetoDataPublicKey, IxvetoDataDatabasePath, externalHelperPath
            );

        try
        {
            KRReportDataCppWrapper.Init(
                ShuShuAppId, ShuShuServerUrl, ShuShuAccountId, ShuShuPublicKey, ShuShuDatabasePath,
                IxvetoDataAppId, IxvetoDataServerUrl, IxvetoDataAccountId, IxvetoDataPublicKey, IxvetoDataDatabasePath, externalHelperPath
            );
            s_isInit = true;
        }
        catch (Exception e)
        {
            Logger.LogError("shushu init throw exception", exception: e);
        }
    }

    /// <summary>
    /// Forwards to the wrapper only after Init has completed.
    /// </summary>
    public static void UnInit()
    {
        if (!s_isInit) return;
        
        KRReportDataCppWrapper.UnInit();
    }

    /// <summary>
    /// The caller attributes record the call site and are passed on to the logger with the event.
    /// </summary>
    public static void Report(TrackReportData trackData,
        [CallerMemberName] string memberName = "",
        [CallerFilePath] string filePath = "",
        [CallerLineNumber] int lineNumber = 0)
    {
        Logger.LogInformation("{trackData}", trackData, memberName: memberName, filePath: filePath, lineNumber: lineNumber);

        try
        {
            if (!s_isInit) return;

            // Precedence is common data, then GetData, then payload. For example, a payload key
            // "event_name" replaces the standard one.
            var allData = new Dictionary<string, object>(s_commonData);
            foreach (var kvp in trackData.GetData())
            {
                allData[kvp.Key] = kvp.Value;
            }

            if (trackData.Payload != null)
            {
                foreach (var kvp in trackData.Payload)
                {
                    allData[kvp.Key] = kvp.Value;
                }
            }

            // The wrapper ignores EventName itself; the name still reaches the helper through the
            // "event_name" key unless the payload replaced it.
            KRReportDataCppWrapper.Track(trackData.EventName, allData);
        }
        catch (Exception e)
        {
            Logger.LogError("shushu track throw exception", exception: e);
        }
    }
}
