/*
 * Log severities in ascending order, from DEBUG at 0 to ERROR at 3.
 */
namespace KRDownloader;

public enum KR_LOG_LEVEL
{
    DEBUG = 0,
    INFO,
    WARN,
    ERROR,
}
