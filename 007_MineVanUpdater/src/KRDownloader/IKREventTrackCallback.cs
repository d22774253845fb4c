/*
 * Receiver for tracked events with an id, a name and optional parameters.
 */
namespace KRDownloader;

public interface IKREventTrackCallback
{
    void Report(int eventId, string eventName, Dictionary<string, object>? eventParams);
}
