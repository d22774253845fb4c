/*
 * Collects optional settings for a multi-file download through chained setters and turns them into
 * a KRMultiDownloadTask in Build. Build fills in any field left unset: it makes a hashed random id
 * and creates new cancellation and pause sources. It then passes the core settings to the
 * constructor and applies the base URL, base path, destination path and backup URLs afterwards,
 * but only those that are non-null. Setters may run in any order before Build. Build stores what
 * it generates, so a second Build gets the same id and sources as the first.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using KRSharedUtils;

namespace KRDownloader;

public class KRMultiDownloadTaskBuilder
{
    private readonly List<KRDownloadInfo> _downloadInfoList;
    private string _id;
    private string _tag;
    
    
    private KRPauseTokenSource _pauseTokenSource;
    private CancellationTokenSource _cancellationTokenSource;
    private IKREventTrackCallback _eventTrackCallback;
    
    /// <summary>
    /// Defaults to int.MaxValue unless WithMaxRetryCount sets it, and is passed to the task
    /// unchanged.
    /// </summary>
    private int _maxRetryCount = int.MaxValue;
    
    private string _basePath;
    private string _baseUrl;
    private List<string> _backUpBaseUrls;

    private string _baseDestPath = null;

    public KRMultiDownloadTaskBuilder(List<KRDownloadInfo> downloadInfoList)
    {
        // The builder keeps the caller's list itself rather than a copy.
        _downloadInfoList = downloadInfoList;
    }

    public KRMultiDownloadTask Build()
    {
        if ( _id == null)
        {
            // Random.Next(0, int.MaxValue) yields 0 to int.MaxValue - 1, and the id is the MD5
            // hash of its decimal text, for example of "12345", so two builders can draw the same
            // id.
            var random = new Random();
            var randomNumber = random.Next(0, int.MaxValue);
            _id = MD5Util.GetMd5Hash(randomNumber.ToString());
        }
        if ( _cancellationTokenSource == null)
        {
            _cancellationTokenSource = new CancellationTokenSource();
        }
        if ( _pauseTokenSource == null)
        {
            _pauseTokenSource = new KRPauseTokenSource();
        }

        var task = new KRMultiDownloadTask(
            _id, _downloadInfoList, _tag, _maxRetryCount, 
            _pauseTokenSource, _cancellationTokenSource, _eventTrackCallback);

        // These setters run after construction and only for non-null values, so passing null to a
        // With method leaves the task's own value in place.
        if ( _baseUrl != null )
        {
            task.SetBaseUrl(_baseUrl);
        }

        if ( _basePath != null )
        {
            task.SetBasePath(_basePath);
        }

        if ( _baseDestPath != null )
        {
            task.SetBaseDestPath(_baseDestPath);
        }

        if ( _backUpBaseUrls != null)
        {
            task.SetBackUpBaseUrls(_backUpBaseUrls);
        }


        return task;
    }

    // 以下方法用于设置 Builder 的属性值并返回 Builder 实例，以便进行链式调用
    // 例如：task.WithId("test_task_id").WithTag("your_tag");
    public KRMultiDownloadTaskBuilder WithId(string id)
    {
        // Passing null here makes Build generate an id.
        this._id = id;
        return this;
    }

    public KRMultiDownloadTaskBuilder WithTag(string tag)
    {
        this._tag = tag;
        return this;
    }

    public KRMultiDownloadTaskBuilder WithMaxRetryCount(int maxRetryCount)
    {
        this._maxRetryCount = maxRetryCount;
        return this;
    }
    
    public KRMultiDownloadTaskBuilder WithPauseTokenSource(KRPauseTokenSource pauseTokenSource)
    {
        this._pauseTokenSource = pauseTokenSource;
        return this;
    }

    public KRMultiDownloadTaskBuilder WithCancelTokenSource(CancellationTokenSource cancellationTokenSource)
    {
        this._cancellationTokenSource = cancellationTokenSource;
        return this;
    }

    public KRMultiDownloadTaskBuilder WithEventTrackCallback(IKREventTrackCallback eventTrackCallback)
    {
        this._eventTrackCallback = eventTrackCallback;
        return this;
    }

    public KRMultiDownloadTaskBuilder WithBaseUrl(string baseUrl)
    {
        this._baseUrl = baseUrl;
        return this;
    }

    public KRMultiDownloadTaskBuilder WithBasePath(string basePath)
    {
        this._basePath = basePath;
        return this;
    }

    public KRMultiDownloadTaskBuilder WithBackUpBaseUrls(List<string> backUpBaseUrls)
    {
        this._backUpBaseUrls = backUpBaseUrls;
        return this;
    }

    public KRMultiDownloadTaskBuilder WithBaseDestPath(string baseDestPath)
    {
        this._baseDestPath = baseDestPath;
        return this;
    }

}
