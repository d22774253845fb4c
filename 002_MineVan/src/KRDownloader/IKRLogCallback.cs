namespace KRDownloader;

/// <summary>
/// Log level enum
/// </summary>
public enum KR_LOG_LEVEL
{
    /// <summary>
    /// high Log level, development config
    /// </summary>
    DEBUG = 0,

    /// <summary>
    /// middle Log level, daily routine code
    /// </summary>
    INFO = 1,

    /// <summary>
    /// low Log level, exception occur
    /// </summary>
    WARN = 2,

    /// <summary>
    /// error Log level, high abnormal progress exception
    /// </summary>
    ERROR = 3
};

/// <summary>
/// Download log callback interface, used to ouput log
/// </summary>
public interface IKRLogCallback
{
    /// <summary>
    /// Interface for log output
    /// </summary>
    /// <param name="level">Log leves that can be configurated</param>
    /// <param name="tag">Log tag recognized by third-party tools</param>
    /// <param name="message">Content of logs</param>
    void Log(KR_LOG_LEVEL level, string tag, string message);
}
