using System.Collections.Generic;

namespace KRDownloader;

/// <summary>
/// Event track callback interface, for track report
/// </summary>
public interface IKREventTrackCallback
{
    /// <summary>
    /// Report an event
    /// </summary>
    /// <param name="eventId">Report event id</param>
    /// <param name="eventName">Report event name</param>
    /// <param name="eventParams">Report event params.</param>
    void Report(int eventId, string eventName, Dictionary<string, object> eventParams);
}
