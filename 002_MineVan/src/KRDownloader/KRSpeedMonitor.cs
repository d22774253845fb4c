/*
 * Estimates a per-task download rate from the running downloaded size. Each task id has a
 * SpeedInfo in a concurrent map. The first call records a baseline and returns 0. Later calls
 * compute a new rate only after more than 1000 ms have passed, and otherwise return the last rate.
 * ResetSpeedData drops the entry, so the next call starts a fresh baseline.
 */
using System;
using System.Collections.Concurrent;

namespace KRDownloader;

public class SpeedInfo
{
    public long CurrentDownloadingSize; // 当前已下载的大小
    public long LastNotifyTime; // 上次通知的时间
    public long LastNotifyDownloadingSize; // 上次通知时的已下载大小
    public long LastSpeed; // 上次计算的速度
}

// 下载速度监测器
public class KRSpeedMonitor
{

    // 下载信息的缓存映射表
    private readonly ConcurrentDictionary<string, SpeedInfo> _cacheSpeedInfoMap;

    private int _speedNotifyIntervalMillis = 1000;
    
    // 构造函数
    public KRSpeedMonitor()
    {
        _cacheSpeedInfoMap = new ConcurrentDictionary<string, SpeedInfo>();
    }

    /// <summary>
    /// 检查下载速度
    /// </summary>
    /// <param name="taskId"></param>
    /// <param name="downloadingSize"></param>
    /// <returns></returns>
    public long CheckDownloadSpeed(string taskId, long downloadingSize)
    {
        _cacheSpeedInfoMap.TryGetValue(taskId, out var speedInfo);
        // 如果没有缓存过即首次下载，设置首次信息
        if (speedInfo == null)
        {
            speedInfo = new SpeedInfo
            {
                CurrentDownloadingSize = downloadingSize,
                LastNotifyDownloadingSize = downloadingSize,
                LastNotifyTime = DateTimeOffset.Now.ToUnixTimeMilliseconds()
            };
            _cacheSpeedInfoMap[taskId] = speedInfo;
            return 0;
        }

        var curTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        speedInfo.CurrentDownloadingSize = downloadingSize;
        var dur = curTime - speedInfo.LastNotifyTime;
        // 当间隔大于1000毫秒可进入刷新 --防止计算不精确的情况
        if (dur > _speedNotifyIntervalMillis)
        {
            // Size gained since the last computation divided by elapsed seconds; for example,
            // 500000 more over 1250 ms gives 500000 / 1.25 = 400000 per second.
            long speed = (long) ((speedInfo.CurrentDownloadingSize - speedInfo.LastNotifyDownloadingSize) / (dur / 1000.0));
            speedInfo.LastNotifyTime = curTime;
            speedInfo.LastNotifyDownloadingSize = speedInfo.CurrentDownloadingSize;
            // The baseline has already advanced, but a zero or negative result returns 0 and
            // leaves LastSpeed unchanged.
            if (speed > 0)
            {
                speedInfo.LastSpeed = speed;
                return speed;
            }
        }
        // 间隔小于等于1000毫秒即采用上次速度
        else
        {
            return speedInfo.LastSpeed;
        }
        return 0;
    }

    /// <summary>
    /// 重置速度数据
    /// </summary>
    /// <param name="taskId"></param>
    public void ResetSpeedData(string taskId)
    {
        try
        {
            _cacheSpeedInfoMap?.TryRemove(taskId, out var _);
        }
        catch {}
        
    }

}
