/*
 * Process-wide singleton holding the downloader's shared parts: the dispatcher, the HttpClient, a
 * speed limiter and monitor, the configuration, and a TaskFactory for chunk merging. The
 * TaskFactory is built over a KRLimitedConcurrencyLevelTaskScheduler created with 1. GetInstance
 * builds the singleton on first use. KRDownloadCall and KRDownloadDispatcher fall back to its
 * client, limiter and configuration when none is injected. Changing the timeout or the proxy
 * setting builds a new HttpClient, which only code fetching HttpClient afterwards receives.
 */
using KRSharedUtils;

namespace KRDownloader 
{
    public class KRDownloader
    {
        private static readonly object s_lockObject = new ();
        // 调度类
        private readonly KRDownloadDispatcher _downloadDispatcher;
        
        // 合并文件队列
        private readonly TaskFactory _mergeChunkTaskFactory;

        private HttpClient _httpClient;
        /// <summary>
        /// Read by BuildHttpClient. A change takes effect only through ResetHttpClient, which sets
        /// this value and rebuilds the client.
        /// </summary>
        private bool _allowUseProxy = true;

        // 限速
        private readonly KRLimitSpeed _limitSpeed;
        
        // 记录速度变化
        private readonly KRSpeedMonitor _speedMonitor;

        private readonly KRDownloadConfiguration _configuration;
        
        // 构造函数收归到 Builder
        private KRDownloader(KRDownloadDispatcher downloadDispatcher,KRLimitSpeed limitSpeed, KRSpeedMonitor speedMonitor, KRDownloadConfiguration configuration)
        {
            this._downloadDispatcher = downloadDispatcher;
            this._limitSpeed = limitSpeed;
            this._speedMonitor = speedMonitor;
            _configuration = configuration;
            // The limiter's default buffer size is taken from the configuration once, here. Later
            // edits to DownloadReadBufferSize do not reach the limiter through this line.
            limitSpeed.SetDefaultBufferSize(_configuration.DownloadReadBufferSize);
            _mergeChunkTaskFactory = new TaskFactory(new KRLimitedConcurrencyLevelTaskScheduler(1));
            // BuildHttpClient reads _configuration and _allowUseProxy, so it must run after
            // _configuration has been assigned.
            _httpClient = BuildHttpClient();
        }

        private HttpClient BuildHttpClient()
        {
            System.Net.Http.HttpClientHandler handler = new System.Net.Http.HttpClientHandler();
            handler.AllowAutoRedirect = true;
            // With proxies allowed, the handler keeps its default proxy settings. Turning them off
            // clears both, so no proxy is used.
            if (!_allowUseProxy)
            {
                handler.UseProxy = false;
                handler.Proxy = null;
            }

            var httpClient = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds((double)_configuration.TimeOut),
                DefaultRequestHeaders = {ConnectionClose = false}
            };
            // Asking for identity encoding keeps the server from compressing the body, so
            // Content-Length and Range offsets match the bytes written to disk.
            httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Accept-Encoding", "identity");
            return httpClient;
        }

        public void ResetHttpClient(bool allowUseProxy = true)
        {
            _allowUseProxy = allowUseProxy;
            // A fresh client replaces the field. Calls already created keep the client they were
            // given, because KRDownloadCall stores it at construction.
            _httpClient = BuildHttpClient();
        }

        /// <summary>
        /// 构建器
        /// </summary>
        public class KRDownloaderBuilder
        {
            /// <summary>
            /// 构造
            /// </summary>
            public KRDownloader Build()
            {
                // 初始化全局下载调度类
                var downloadDispatcher = new KRDownloadDispatcher();
                
                // 初始化下载速度限制器
                var limitSpeed = new KRLimitSpeed();
                
                // 初始化速度监控器
                var speedMonitor = new KRSpeedMonitor();
                
                // 初始化下载配置类
                var configuration = new KRDownloadConfiguration();
                
                return new KRDownloader(downloadDispatcher, limitSpeed, speedMonitor, configuration);
            }
        }

        // 这里的静态变量，是为了实现单例模式，保证整个应用程序中只有一个KRDownloader实例
        /// <summary>
        /// 懒汉单例模式
        /// </summary>
        private static volatile KRDownloader? s_Instance;

        /// <summary>
        /// 构造器获取实例
        /// </summary>
        public static KRDownloader GetInstance()
        {
            // Double-checked locking: the volatile field lets this first read skip the lock once
            // an instance is published. The second check inside the lock keeps two racing threads
            // from building two instances.
            if (s_Instance == null)
            {
                lock (s_lockObject)
                { 
                    if (s_Instance == null)
                    {
                        s_Instance = new KRDownloaderBuilder().Build();
                    }
                } 

                // 这里注意了，上面的在锁内创建的实例，但是写else会导致编译器“可能为null的提示”
                return s_Instance;
            }

            return s_Instance;
        }
        
        /// <summary>
        /// 获取下载调度器
        /// </summary>
        /// <returns>下载调度器</returns>
        public KRDownloadDispatcher DownloadDispatcher()
        {
            return _downloadDispatcher;
        }

        /// <summary>
        /// 获取合并Chunk文件任务队列
        /// </summary>
        /// <returns>合并Chunk文件的任务队列</returns>
        public TaskFactory MergeChunkTaskFactory()
        {
            return _mergeChunkTaskFactory;
        }

        /// <summary>
        /// 获取HttpClient
        /// </summary>
        public HttpClient HttpClient()
        {
            return _httpClient;
        }

        /// <summary>
        /// 获取LimitSpeed
        /// </summary>
        /// <returns>限速控制器</returns>
        public KRLimitSpeed LimitSpeed()
        {
            return _limitSpeed;
        }
        
        /// <summary>
        /// 获取速度监控器
        /// </summary>
        public KRSpeedMonitor SpeedMonitor()
        {
            return _speedMonitor;
        }
        
        public KRDownloadConfiguration DownloadConfiguration()
        {
            return _configuration;
        }

        /// <summary>
        /// 设置下载速度限制
        /// </summary>
        public void SetLimitSpeed(double limitSpeed)
        {
            _limitSpeed.SetLimit(limitSpeed);
        }
        
        /// <summary>
        /// 获取当前的限速
        /// </summary>
        public double GetLimitSpeed()
        {
            return _limitSpeed.GetLimit();
        }

        /// <summary>
        /// 设置连接超时
        /// </summary>
        public void SetConnectTimeOut(int timeOut)
        {
            _configuration.TimeOut = timeOut;
            // The new timeout applies only to calls created afterwards. Calls already holding the
            // old client keep its timeout.
            _httpClient = BuildHttpClient();
        }

        /// <summary>
        /// 设置进度通知节流间隔(ms), 需>=0
        /// </summary>
        public void SetProgressNotifyIntervalMillis(long progressNotifyIntervalMillis)
        {
            // KRDownloadCall reads this interval on every progress event, so the change applies at
            // once, even to running downloads that use the shared configuration.
            _configuration.ProgressNotifyIntervalMillis = progressNotifyIntervalMillis;
        }


        public static string GetChunkDownloadDirPath(string filePath)
        {
            // Example: a.zip gives a.zip_Chunks. The suffix is appended to the full path,
            // extension included.
            return filePath + "_Chunks";
        }

        public bool AllowUseProxy()
        {
            return _allowUseProxy;
        }
    }
}
