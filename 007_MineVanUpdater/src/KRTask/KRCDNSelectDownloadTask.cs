/*
 * Runs a download as a task through a downloader that is given a list of CDNs and a test duration.
 * The constructor wraps the single download description in a one-item list and passes the
 * downloader a progress callback that re-raises progress as task events. Running the task starts
 * the downloader and blocks until its result is ready. Stop, pause and resume are forwarded to the
 * downloader. The CDN-test and download-event callbacks are assigned straight onto the downloader,
 * so they apply from the moment they are set.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using MineVanUpdater.KRCommon;
using MineVanUpdater.KRDownload;
using MineVanUpdater.KREventArgs;
using KRLogModule;

namespace MineVanUpdater.KRTask;

internal class KRCDNSelectDownloadTask : KRTaskBase
{
    private readonly KRCDNSelectDownloader _downloader;
    private readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRCDNSelectDownloadTask>()!;

    public KRCDNSelectDownloadTask(List<KRCdnInfo> cdnInfoList, KRDownloader.KRDownloadInfo downloadInfo, long testCDNDuration) : base(KRTaskType.DOWNLOAD_FILE_TASK)
    {
        // The downloader accepts a list of downloads, but this task always supplies exactly one
        // entry.
        var downloadInfoList = new List<KRDownloader.KRDownloadInfo> { downloadInfo };
        _downloader = new KRCDNSelectDownloader(cdnInfoList, downloadInfoList, DownloadProgressChanged, testCDNDuration);
    }

    public void SetTestCDNFinishedCallback(KRCDNSelectDownloader.CDNTestFinishedCallback callback)
    {
        _downloader.OnCDNTestFinished = callback;
    }

    public void SetDownloadEventCallback(Action<KRCDNSelectDownloader.DownloadEvent, Dictionary<string, object>> callback)
    {
        _downloader.DownloadEventCallback = callback;
    }

    protected override KRResult RunImpl()
    {
        _downloader.StartAsync();
        // Reading Result blocks this thread until the downloader finishes. A fault in that task
        // surfaces here wrapped in an AggregateException.
        return _downloader.GetResultAsync().Result;
    }

    public override void Stop()
    {
        _downloader.Stop();
    }

    public override void Pause()
    {
        _downloader.Pause();
    }

    public override void Resume()
    {
        _downloader?.Resume();
    }

    private void DownloadProgressChanged(long total, long current)
    {
        OnTaskProgressChanged(this, new KRProgressChangedEventArgs
        {
            Total = total,
            Current = current
        });
    }
}
