/*
 * Collects the settings for one chunked download task through chainable With* setters and hands
 * all of them to the KRChunkDownloadTask constructor in Build. The URL, target path and chunk list
 * are fixed when the builder is created, and every other setting is optional. Build supplies a new
 * pause source and a new cancellation source only when none was given.
 */
using System.Threading;

namespace KRDownloader
{
    public class KRChunkDownloadTaskBuilder
    {
        private readonly string _url;
        private readonly string _filePath;
        private string _tag;
        /// <summary>
        /// Stays -1 unless WithFileSize is called. KRDownloadCall likewise treats a negative size
        /// as not yet known.
        /// </summary>
        private long _fileSize = -1;
        private string _md5 = null;
        private string _id = null;
        private List<string> _backUpUrls = null;

        private KRPauseTokenSource? _pauseTokenSource = null;
        private CancellationTokenSource? _cancellationTokenSource = null;
        private readonly List<KRChunkInfo> _chunkInfoList;
        /// <summary>
        /// Without WithMaxRetryCount, the task is given int.MaxValue.
        /// </summary>
        private int _maxRetryCount = int.MaxValue;
        private IKREventTrackCallback? _eventTrackCallback = null;

        /// <summary>
        /// The chunk list reference is stored as given, not copied, so the caller's later edits to
        /// that list reach Build.
        /// </summary>
        public KRChunkDownloadTaskBuilder(string url, string filePath, List<KRChunkInfo> chunkInfoList)
        {
            _url = url;
            _filePath = filePath;
            _chunkInfoList = chunkInfoList;
        }

        /// <summary>
        /// 设置文件大小
        /// </summary>
        public KRChunkDownloadTaskBuilder WithFileSize(long fileSize)
        {
            _fileSize = fileSize;
            return this;
        }

        /// <summary>
        /// 设置MD5
        /// </summary>
        public KRChunkDownloadTaskBuilder WithMd5(string md5)
        {
            _md5 = md5;
            return this;
        }

        /// <summary>
        /// 设置下载任务ID
        /// </summary>
        public KRChunkDownloadTaskBuilder WithId(string id)
        {
            _id = id;
            return this;
        }

        /// <summary>
        /// 设置下载任务的标签
        /// </summary>
        public KRChunkDownloadTaskBuilder WithTag(string tag)
        {
            _tag = tag;
            return this;
        }

        /// <summary>
        /// 设置最大重试次数
        /// </summary>
        public KRChunkDownloadTaskBuilder WithMaxRetryCount(int maxRetryCount)
        {
            _maxRetryCount = maxRetryCount;
            return this;
        }

        /// <summary>
        /// 设置备用地址
        /// </summary>
        public KRChunkDownloadTaskBuilder WithBackUpUrls(List<string> backUpUrls)
        {
            _backUpUrls = backUpUrls;
            return this;
        }

        /// <summary>
        /// 设置暂停回调接口
        /// </summary>
        public KRChunkDownloadTaskBuilder WithPauseTokenSource(KRPauseTokenSource pauseTokenSource)
        {
            _pauseTokenSource = pauseTokenSource;
            return this;
        }

        /// <summary>
        /// 设置取消回调接口
        /// </summary>
        public KRChunkDownloadTaskBuilder WithCancelTokenSource(CancellationTokenSource cancellationTokenSource)
        {
            _cancellationTokenSource = cancellationTokenSource;
            return this;
        }
        
        /// <summary>
        /// 设置埋点回调接口
        /// </summary>
        public KRChunkDownloadTaskBuilder WithEventTrackCallback(IKREventTrackCallback eventTrackCallback)
        {
            _eventTrackCallback = eventTrackCallback;
            return this;
        }

        /// <summary>
        /// 构建下载任务
        /// </summary>
        public KRChunkDownloadTask Build()
        {
            // The sources created here are stored back into the builder's fields. Calling Build
            // twice therefore hands both tasks the same pause and cancellation source instances.
            if (_cancellationTokenSource == null)
            {
                _cancellationTokenSource = new CancellationTokenSource();
            }

            if (_pauseTokenSource == null)
            {
                _pauseTokenSource = new KRPauseTokenSource();
            }
            // Arguments are positional: the tag comes after the chunk list, and the two sources
            // come after the retry count.
            return new KRChunkDownloadTask(_url, _filePath, _fileSize, _md5, _id, _chunkInfoList,_tag, _backUpUrls, _maxRetryCount,  _pauseTokenSource, _cancellationTokenSource, _eventTrackCallback);
        }
        
    }
}
