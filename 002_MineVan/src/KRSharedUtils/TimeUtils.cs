/*
 * Formats a count of seconds as hh:mm:ss with days folded into hours, so 90061 seconds gives
 * "25:01:01". Zero or negative gives "--:--:--".
 */
namespace KRSharedUtils;

public class TimeUtils
{
    public static string FormatTimeToHHMMSS(long timeSeconds)
    {
        if (timeSeconds <= 0) return "--:--:--";

        var timeSpan = TimeSpan.FromSeconds(timeSeconds);

        // 格式化小时、分钟和秒，确保小时数只取小时部分，不包含天数
        var hours = string.Format("{0:D2}", timeSpan.Days * 24 + timeSpan.Hours);
        var minutes = string.Format("{0:D2}", timeSpan.Minutes);
        var seconds = string.Format("{0:D2}", timeSpan.Seconds);

        // 拼接成 hh:mm:ss 格式的字符串
        return hours + ":" + minutes + ":" + seconds;
    }
}
