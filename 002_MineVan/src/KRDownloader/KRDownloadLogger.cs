/*
 * Routes tagged log messages at four levels through one process-wide callback, which by default
 * writes a console line with the local time, managed thread id, level, tag and message. The
 * callback is created lazily on first use and can be replaced at any time with SetLogCallback, and
 * both paths take the same lock.
 */
using System;
using System.Threading;

namespace KRDownloader
{
    public class KRDefaultLogger : IKRLogCallback
    {
        public void Log(KR_LOG_LEVEL level, string tag, string message)
        {
            Console.WriteLine(DateTime.Now.ToString() + " " + Thread.CurrentThread.ManagedThreadId.ToString() + " " + level.ToString() + " [" + tag + "]  " + message);
        }
    }
    public class KRDownloadLogger
    {
        static IKRLogCallback? s_callback;
        private static object _lockObject = new object();
        public static void I(string tag, string message)
        {
            Log(KR_LOG_LEVEL.INFO, tag, message);
        }
        public static void D(string tag, string message)
        {
            Log(KR_LOG_LEVEL.DEBUG, tag, message);
        }
        public static void W(string tag, string message)
        {
            Log(KR_LOG_LEVEL.WARN, tag, message);
        }
        public static void E(string tag, string message)
        {
            Log(KR_LOG_LEVEL.ERROR, tag, message);
        }
        /// <summary>
        /// 调用日志
        /// </summary>
        /// <param name="level"></param>
        /// <param name="tag"></param>
        /// <param name="message"></param>
        private static void Log(KR_LOG_LEVEL level, string tag, string message)
        {
            // The callback runs while the lock is held, so messages from different threads are
            // written one at a time and a callback swap never lands in the middle of a message.
            lock (_lockObject)
            {
                if (s_callback == null)
                {
                    s_callback = new KRDefaultLogger();
                }
                s_callback.Log(level, tag, message);
            }
        }
        public static void SetLogCallback(IKRLogCallback callback)
        {
            lock (_lockObject)
            {
                s_callback = callback;
            }
        }
    }
}
