/*
 * Adapts the logging and event-tracking callbacks declared on KRDownloader. Each log message is
 * stamped with local time, managed thread id, level and tag, then goes to the KRLogger method for
 * its level. Each event report is passed unchanged to a delegate supplied by the caller.
 */
using KRLogModule;

namespace MineVanUpdater.KRDownload
{
    public class KRDownloadLoggerImpl : KRDownloader.IKRLogCallback
    {
        private readonly KRLogger _logger;

        public KRDownloadLoggerImpl(KRLogger logger)
        {
            _logger = logger;
        }

        public void Log(KRDownloader.KR_LOG_LEVEL level, string tag, string message)
        {
            // Example: an INFO message from tag "net" on thread 7 becomes "[current
            // time][7][INFO][net] message".
            var logStr = $"[{DateTime.Now}][{Environment.CurrentManagedThreadId}][{level.ToString()}][{tag}] {message}";
            switch (level)
            {
                case KRDownloader.KR_LOG_LEVEL.DEBUG:
                    _logger.LogDebug(logStr);
                    break;
                case KRDownloader.KR_LOG_LEVEL.INFO:
                    _logger.LogInformation(logStr);
                    break;
                case KRDownloader.KR_LOG_LEVEL.WARN:
                    _logger.LogWarning(logStr);
                    break;
                case KRDownloader.KR_LOG_LEVEL.ERROR:
                    _logger.LogError(logStr);
                    break;
                // Levels outside the four named ones are still written, at information level.
                default :
                    _logger.LogInformation(logStr);
                    break;
            }
        }
    }

    public class KRDownloadEventTrackerImpl : KRDownloader.IKREventTrackCallback
    {
        public Action<int, string,Dictionary<string, object>> Callback;

        public KRDownloadEventTrackerImpl(Action<int, string,Dictionary<string, object>> callback)
        {
            Callback = callback;
        }

        public void Report(int eventId, string eventName, Dictionary<string, object> eventParams)
        {
            // Runs the delegate synchronously on whichever thread reports the event.
            Callback.Invoke(eventId, eventName, eventParams);
            
        }
    }
}
