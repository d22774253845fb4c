/*
 * Event payload for a task's state change. It carries the new state, this library's error code, a
 * message, the platform exception HResult in CSharpErrorCode, and an open dictionary for extra
 * values. The message defaults to an empty string rather than null.
 */
using System;
using System.Collections.Generic;

namespace KRDownloader
{
    public class KRDownloadStateChangedEventArgs : EventArgs
    {
        public string TaskId {  get; }
        public KRDownloadStateChangedEventArgs(string  id)
        {
            TaskId = id;
        }
        /// <summary>
        /// 下载状态
        /// </summary>
        public KRDownloadState State { get; internal set; }
        /// <summary>
        /// 异常错误码
        /// </summary>
        public KRDownloadError ErrorCode { get; internal set; }
        /// <summary>
        /// 异常信息
        /// </summary>
        public string ErrorMessage { get; internal set; } = "";

        /// <summary>
        /// C#异常信息
        /// </summary>
        public int CSharpErrorCode { get; internal set; }

        /// <summary>
        /// 额外参数
        /// </summary>
        public Dictionary<string, object?> ExtData = new Dictionary<string, object?>();
    }
}
