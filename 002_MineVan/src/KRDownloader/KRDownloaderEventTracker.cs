/*
 * Routes download tracking events. A callback passed to Report receives the event directly.
 * Otherwise a shared static callback receives it, which is a KRDefaultEventTrack that logs one
 * line per event unless SetEventTrackCallback installed another.
 */
using KRSharedUtils;

namespace KRDownloader;

/// <summary>
/// 下载器的事件收集类
/// </summary>
public class KRDefaultEventTrack: IKREventTrackCallback
{
    public void Report(int eventId, string eventName, Dictionary<string, object> eventParams)
    {
        KRDownloadLogger.I("DownloadEventReport",
            $"EventId: {eventId}, EventName: {eventName}, Params: {JsonUtils.SafeSerialize(eventParams)}");
    }
}

/// <summary>
/// 下载器埋点管理类
/// </summary>
public class KRDownloadEventTracker
{
    private static object _lockObject = new();
    private static IKREventTrackCallback s_callback;

    /// <summary>
    /// 上报事件
    /// </summary>
    public static void Report(int eventId, string eventName, Dictionary<string, object> eventParams)
    {
        Report(null, eventId, eventName, eventParams);
    }
    
    public static void Report(IKREventTrackCallback? callback, int eventId, string eventName, Dictionary<string, object> eventParams)
    {
        if (callback != null)
        {
            callback.Report(eventId, eventName, eventParams);
            return;
        }
        
        // The shared callback is called while holding the lock. Reports through it are therefore
        // serialized, and SetEventTrackCallback waits for any report in progress.
        lock (_lockObject)
        {
            if (s_callback == null)
            {
                s_callback = new KRDefaultEventTrack();
            }
            s_callback.Report(eventId, eventName, eventParams);
        }
    }

    public static void SetEventTrackCallback(IKREventTrackCallback callback)
    {
        lock (_lockObject)
        {
            s_callback = callback;
        }
    }
}
