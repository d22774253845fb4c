/*
 * Decouples modules by letting them publish named events that are handled later on the WPF UI
 * thread. RaiseEvent only adds a KREventData to a blocking queue. A background thread started in
 * the constructor takes events one at a time and posts each to the application dispatcher. There
 * the handler registered for the event name by SubscribeEvent is called with the event's parameter
 * dictionary. Each name has at most one handler, and an event with no handler is logged as a
 * warning and dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Windows;

namespace MineVan.KRWebView.EventAggregator
{
    /// <summary>
    /// 事件聚合者,用于解耦跨模块事件定阅和发布
    /// </summary>
    public class KREventAggregator
    {
        /// <summary>
        /// 消息队列
        /// </summary>
        BlockingCollection<KREventData> _eventQueue = new BlockingCollection<KREventData>();
        /// <summary>
        /// logger
        /// </summary>
        KRLogModule.KRLogger _logger = KRLogModule.KRLog.Factory.CreateLogger<KREventAggregator>();
        /// <summary>
        /// 映射事件名称和处理函数
        /// </summary>
        Dictionary<string, Action<Dictionary<string, object>>> _mapEventAction = new Dictionary<string, Action<Dictionary<string, object>>>();

        /// <summary>
        /// 显示通知窗口事件
        /// </summary>
        public static readonly string EVENT_SHOW_NOTIFY_WND = "event_show_notify_wnd";

        public static readonly string EVENT_CHANGE_LANGUAGE = "event_change_language";

        public static readonly string EVENT_MINIMIZED_AND_HIDDEN_IN_TASKBAR = "event_minimized_and_hidden_in_taskbar";

        public static readonly string EVENT_RESTORE_WND = "event_restore_wnd";

        /// <summary>
        /// 延迟初始化
        /// </summary>
        /// <returns></returns>
        static Lazy<KREventAggregator> _lazyInstance = new Lazy<KREventAggregator>(() =>
        {
            // The shared Instance field reads this Lazy value during static initialization, so the
            // singleton and its thread exist as soon as the class is first used.
            return new KREventAggregator();
        });

        /// <summary>
        /// 实例
        /// </summary>
        public static KREventAggregator Instance = _lazyInstance.Value;

        /// <summary>
        /// 构造函数
        /// </summary>
        public KREventAggregator()
        {
            //初始化消息队列
            Thread eventThread = new Thread(() =>
            {
                // A timeout of -1 waits without limit, so the thread sleeps while the queue is
                // empty. TryTake returns false only once the collection has been completed for
                // adding and emptied, which ends the loop.
                while (_eventQueue.TryTake(out var eventData, -1))
                {
                    try
                    {
                        var tmpData = eventData;
                        // InvokeAsync only queues the work on the UI dispatcher and returns, so
                        // this thread goes straight on to the next event. Handlers still run one
                        // after another on the UI thread in the order they were queued.
                        Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            if (tmpData != null)
                            {
                                // The lookup happens when the event is dispatched, not when it is
                                // raised. An event raised before its handler is subscribed is
                                // logged and lost, not kept for later.
                                if (_mapEventAction.ContainsKey(tmpData.EventName))
                                {
                                    var func = _mapEventAction[tmpData.EventName];
                                    // Params is nullable on KREventData and is passed to the
                                    // handler as is, so a handler must accept null.
                                    func.Invoke(tmpData.Params);
                                }
                                else
                                {
                                    _logger.LogWarning($"unkown eventName:{tmpData.EventName}");
                                }
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        // This catch only covers queuing the work on the dispatcher. An exception
                        // thrown inside a handler is raised on the UI thread instead, not here.
                        _logger.LogError("KREventAggregator exeception", ex);
                    }
                }
            });
            // As a background thread it does not keep the process alive, so the endlessly blocking
            // loop does not stop the application from exiting.
            eventThread.IsBackground = true;
            eventThread.Start();
        }

        /// <summary>
        /// 定阅事件
        /// </summary>
        /// <param name="strEvent">事件名称</param>
        /// <param name="actionFunc">事件触发后所调用的函数</param>
        public void SubscribeEvent(string strEvent, Action<Dictionary<string, object>> actionFunc)
        {
            // The indexer overwrites any earlier handler for the same name instead of adding a
            // second one.
            _mapEventAction[strEvent] = actionFunc;
        }
        /// <summary>
        /// 发布事件
        /// </summary>
        /// <param name="eventData">事件数据</param>
        public void RaiseEvent(KREventData eventData)
        {
            try
            {
                // On this unbounded collection Add does not block. It throws only if the
                // collection has been completed or disposed, and that error is logged instead of
                // reaching the caller.
                _eventQueue.Add(eventData);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.ToString());
            }
        }
    }
}
