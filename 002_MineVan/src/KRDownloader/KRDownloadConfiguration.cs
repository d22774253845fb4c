namespace KRDownloader;

/// <summary>
/// Runtime settings. KRDownloadCall re-reads the notify interval and buffer size on use, so changes
/// apply to later reads.
/// </summary>
public class KRDownloadConfiguration
{
    /// <summary>
    /// 如果大小一致，是不是还要检查MD5？
    /// </summary>
    public bool CheckMd5WhenSizeIsSame = false;

    /// <summary>
    /// 下载进度通知节流间隔, 默认100ms
    /// </summary>
    public long ProgressNotifyIntervalMillis = 100;

    /// <summary>
    /// 下载连接超时 = 20秒
    /// </summary>
    public int TimeOut = 20;

    /// <summary>
    /// 下载读取缓存大小, 默认 64K
    /// </summary>
    public int DownloadReadBufferSize = 64 * 1024;
    
    /// <summary>
    /// 下载速度计算时间间隔，不是通知时间间隔
    /// </summary>
    public long SpeedNotifyIntervalMillis = 1000;
}
