namespace KRDownloader;

/// <summary>
/// Lifecycle of one download task. CANCELLING comes before CANCELED.
/// </summary>
public enum KRDownloadState
{
    IDLE = 0, /* 空闲状态 */
    WAITTING = 1, /* 等待中 */
    DOWNLOADING = 2,  /* 下载中 */
    PAUSED = 3, /* 已暂停 */
    FAILED = 4,  /* 下载失败 */
    CANCELLING = 5, /* 取消中 */
    CANCELED = 6, /* 取消完成 */
    COMPLETE = 7, /* 完成 */
};
