/*
 * Receiver for log messages with a severity level, a tag and text.
 */
namespace KRDownloader;

public interface IKRLogCallback
{
    void Log(KR_LOG_LEVEL level, string tag, string message);
}
