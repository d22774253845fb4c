/*
 * Caps how many KRDownloadCall instances run at once, four by default. Enqueue starts a call
 * immediately when a slot is free and otherwise parks it in the ready list. When a running call
 * finishes, its continuation removes it and calls ProcessReadyCallQueue. That method starts
 * waiting calls from the end of the ready list until the slots are full, and drops and notifies
 * any cancelled calls it meets on the way. Both lists are read and changed only while holding
 * _lockObject.
 */
namespace KRDownloader 
{
    /// <summary>
    /// 下载调度类
    /// </summary>
    public class KRDownloadDispatcher
    {
        /// <summary>
        /// 默认并发下载的最大值
        /// </summary>
        private const int DefaultMaxParallelRunningCount = 4;
        /// <summary>
        /// When null, each Enqueue takes the singleton's current HttpClient. A client rebuilt by
        /// ResetHttpClient is then used only by calls enqueued afterwards.
        /// </summary>
        private readonly System.Net.Http.HttpClient? _injectedHttpClient;

        private string TAG = nameof(KRDownloadDispatcher);

        /// <summary>
        /// 调度器锁，避免并发调度
        /// </summary>
        private object _lockObject = new();
        
        /// <summary>
        /// 最大并行下载数
        /// </summary>
        private int _maxParallelRunningCount = DefaultMaxParallelRunningCount;
        
        /// <summary>
        /// 正在运行的队列
        /// </summary>
        private List<KRDownloadCall> _runningCallQueue = new();
        
        /// <summary>
        /// 准备运行的队列
        /// </summary>
        private List<KRDownloadCall> _readyCallQueue = new();

        public KRDownloadDispatcher()
        {
            
        }

        public KRDownloadDispatcher(System.Net.Http.HttpClient httpClient)
        {
            _injectedHttpClient = httpClient;
        }

        /// <summary>
        /// 添加到下载队列
        /// </summary>
        /// <param name="task"></param>
        /// <param name="downloadProgressChanged"></param>
        /// <param name="downloadStateChanged"></param>
        public KRDownloadCall Enqueue(KRDownloadTask task,
            EventHandler<KRDownloadProgressChangedEventArgs>? downloadProgressChanged,
            EventHandler<KRDownloadStateChangedEventArgs>? downloadStateChanged)
        {
            lock (_lockObject)
            {
                var realCall = KRDownloadCall.Create(task, _injectedHttpClient ?? KRDownloader.GetInstance().HttpClient());
                // Handlers are attached before the call can start, so no early state event is
                // missed.
                realCall.DownloadProgressChanged += downloadProgressChanged;
                realCall.DownloadStateChanged += downloadStateChanged;

                // 看是否能添加到任务队列，如果正在执行的任务没有到数量上限则立即加入执行并返回
                if (_runningCallQueue.Count < _maxParallelRunningCount)
                {
                    _runningCallQueue.Add(realCall);
                    // The continuation runs whether Execute completes or faults. It removes the
                    // call under the lock, then tries to fill the freed slot from the ready list.
                    Task.Run(() => realCall.Execute().ContinueWith(t =>
                    {
                        // 退出该 Call
                        lock (_lockObject)
                        {
                            _runningCallQueue.Remove(realCall);
                        }
                        
                        // 执行完毕后，检查新队列，发送Ready可用状态的来补充
                        ProcessReadyCallQueue();
                    }));
                }
                else
                {
                    // 超过最大值则加入等待队列
                    _readyCallQueue.Insert(0, realCall);
                }

                return realCall;
            }
        }
        
        /// <summary>
        /// 处理准备完成队列和取消执行队列
        /// </summary>
        private void ProcessReadyCallQueue()
        {
            lock (_lockObject)
            {
                // 检查所有任务，并且 检查 取消状态

                // 1. 检查下可运行数量
                if (_runningCallQueue.Count >= _maxParallelRunningCount)
                {
                    // 已达到最大并行数，不再调度
                    return;
                }
                
                // 2. 检查下有没有任务
                if (_readyCallQueue.Count == 0)
                {
                    // 准备执行的队列是空的，不开始检测
                   return;
                }
                
                // 3. 从后往前检查任务
                for (int i = _readyCallQueue.Count - 1; i >= 0; i--)
                {
                    var call = _readyCallQueue[i];

                    // 3.1 检查取消状态
                    if (call.GetCancelToken().IsCancellationRequested)
                    {
                        // 取消了，从queue里面移除下
                        _readyCallQueue.Remove(call);

                        // 然后发送一次取消通知
                        call.NotifyCancalEvent();
                    }
                    // 未取消 开始执行
                    else
                    {
                        _runningCallQueue.Add(call);
                        _readyCallQueue.Remove(call);
                        // Passing the token to Task.Run lets a cancel that lands before the work
                        // starts cancel the outer task. The OnlyOnCanceled continuation then frees
                        // the slot, sends the cancel event and refills from the ready list. When
                        // Execute runs normally, that continuation does not run.
                        Task.Run(() => call.Execute()
                            .ContinueWith(t =>
                            {
                                // 执行结束，检查队列
                                lock (_lockObject)
                                {
                                    _runningCallQueue.Remove(call);
                                }

                                ProcessReadyCallQueue();
                            }), call.GetCancelToken())
                            .ContinueWith(t =>
                            {
                                // 任务在开始前被取消，退出该 Call 并通知
                                lock (_lockObject)
                                {
                                    _runningCallQueue.Remove(call);
                                }

                                call.NotifyCancalEvent();
                                ProcessReadyCallQueue();
                            }, TaskContinuationOptions.OnlyOnCanceled);

                        // 达到最大并行数，退出
                        if (_runningCallQueue.Count >= _maxParallelRunningCount)
                        {
                            return;
                        }
                    }
                }
            }


        }
    }
}
