/*
 * Collects download settings through chained With* calls and turns them, with the download list
 * and CDN configs, into a KRCDNDownloadTask when Build is called. Unset settings keep the field
 * defaults. Build gives the task a random MD5 id, passes most settings to the task's constructor,
 * then applies the score config and skip size through setters. A small tracker class forwards
 * download events to the report module, and a set of records carries CDN scoring inputs and
 * results.
 */
using KRDownloader;
using MineVan.KRConfig;
using MineVan.KRTrack;
using KRSharedUtils;
using KRTrackReportModule;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace KRResources
{
    /// <summary>
    /// The game context captured by the primary constructor is attached to every event reported
    /// through this instance.
    /// </summary>
    public class LauncherDownloadEventTracker(KRTrackGameContext gameContext) : IKREventTrackCallback
    {
        public void Report(int eventId, string eventName, Dictionary<string, object> eventParams)
        {
            KRTrackReport.Report(new KRTrackReportEvent(eventId, eventName, eventParams, gameContext));
        }
    }

    public class KRCDNDownloadTaskBuilder
    {

        /// <summary>
        /// Both lists are kept as the references the caller passed in, so later changes by the
        /// caller show up in tasks built afterwards.
        /// </summary>
        private List<KRDownloadInfo> _downloadInfoList;
        private List<KRCdnConfig> _cdnConfigList;
        /// <summary>
        /// With no WithMaxRetryCount call, tasks get int.MaxValue as their retry limit.
        /// </summary>
        private int _maxRetryCount = int.MaxValue;
        private string? _basePath;
        private string? _baseDestPath;
        private string? _tag;
        private string? _id;
        private long _readBlockTimeout;
        private long _cdnSelectTestDuration = 3000L;
        private string? _cdnScoreCfg;
        private long _cdnSelectSkipSize;

        public KRCDNDownloadTaskBuilder(List<KRDownloadInfo> downloadInfoList, List<KRCdnConfig> cdnConfigs)
        {
            this._downloadInfoList = downloadInfoList;
            this._cdnConfigList = cdnConfigs;
        }

        public KRCDNDownloadTaskBuilder WithMaxRetryCount(int maxRetryCount)
        {
            this._maxRetryCount = maxRetryCount;
            return this;
        }

        public KRCDNDownloadTaskBuilder WithTag(string tag)
        {
            this._tag = tag;
            return this;
        }

        public KRCDNDownloadTaskBuilder WithBasePath(string basePath)
        {
            this._basePath = basePath;
            return this;
        }

        public KRCDNDownloadTaskBuilder WithBaseDestPath(string baseDestPath)
        {
            this._baseDestPath = baseDestPath;
            return this;
        }

        public KRCDNDownloadTaskBuilder WithReadBlockTimeout(long readBlockTimeout)
        {
            this._readBlockTimeout = readBlockTimeout;
            return this;
        }

        public KRCDNDownloadTaskBuilder WithCdnSelectTestDuration(long cdnSelectTestDuration)
        {
            this._cdnSelectTestDuration = cdnSelectTestDuration;
            return this;
        }


        public KRCDNDownloadTaskBuilder WithCdnScoreCfg(string cdnScoreCfg)
        {
            this._cdnScoreCfg = cdnScoreCfg;
            return this;
        }


        public KRCDNDownloadTaskBuilder WithCdnSelectSkipSize(long cdnSelectSkipSize)
        {
            this._cdnSelectSkipSize = cdnSelectSkipSize;
            return this;
        }


        public KRCDNDownloadTask Build()
        {
            // No With method sets _id, so the first Build always creates one. Later Build calls on
            // the same builder reuse it and give every task the same id.
            if (_id == null)
            {
                // id用随机数
                var newId = new Random().Next(0, int.MaxValue);
                // The id is the MD5 hash of the decimal text of a random value in [0,
                // int.MaxValue), for example the hash of "12345".
                _id = MD5Util.GetMd5Hash(newId.ToString() ?? "");
            }
            var task = new KRCDNDownloadTask(this._id, this._cdnConfigList, this._downloadInfoList, this._tag, this._maxRetryCount, this._basePath, this._baseDestPath, this._readBlockTimeout, this._cdnSelectTestDuration);
            // These two settings are not constructor parameters, so they are applied to the
            // finished task before it is returned.
            task.SetCdnScoreCfg(this._cdnScoreCfg);
            task.SetCdnSelectSkipSize(_cdnSelectSkipSize);
            return task;

        }
    }

    public sealed record KRCdnScoreInput(string Url, double Speed, double Weight, int OriginOrder);
    public sealed record KRCdnScoreContext(double RemainSize, double FileCount, double NetworkType);
    public sealed record KRCdnScoreItem(KRCdnScoreInput Cdn, double Raw);
    public sealed record KRCdnScoreResult(
        string Used,
        string Selected,
        string Reason,
        IReadOnlyList<KRCdnScoreItem>? Ordered)
    {
        /// <summary>
        /// Used, Selected and Reason are set in every result, and success is judged only by whether
        /// an ordered list is present.
        /// </summary>
        public bool IsOk => Ordered != null;
        public string? Field { get; init; }
        public string? Detail { get; init; }
        public string? Note { get; init; }   // 任何补充信息
    }
}
