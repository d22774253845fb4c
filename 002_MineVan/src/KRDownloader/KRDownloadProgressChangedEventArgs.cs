/*
 * Event payloads for download progress and for MD5 verification progress, each tied to a task id.
 * The byte counts have internal setters, so only this library fills them in; listeners read the
 * counts and a percentage derived from them.
 */
using System;

namespace KRDownloader
{
    public class KRDownloadMd5CheckProgressChangedEventArgs : EventArgs
    {
        public String TaskId { get; }
        public KRDownloadMd5CheckProgressChangedEventArgs(string  id)
        {
            TaskId = id;
        }
        /// <summary>
        /// 总大小
        /// </summary>
        public long TotalBytes { get; internal set; }
        /// <summary>
        /// 已经检验过Md5的大小
        /// </summary>
        public long CompletedBytesSize {get; internal set; }

        public double ProgressPercentage
        {
            get
            {
                // Yields 0 to 100 from the byte counts, so 512 of 2048 bytes checked gives 25.0; a
                // zero total returns 0 instead of dividing by zero.
                if (TotalBytes != 0)
                {
                    return CompletedBytesSize * 100.0 / TotalBytes;
                }
                else
                {
                    return 0;
                }
            }
        }
    }
    public class KRDownloadProgressChangedEventArgs : EventArgs
    {
        public String TaskId { get; }
        public KRDownloadProgressChangedEventArgs(string  id)
        {
            TaskId = id;
        }
        /// <summary>
        /// 校验下载文件大小
        /// </summary>
        public long TotalBytesToReceive { get; internal set; }
        /// <summary>
        /// 已下载大小（包含上次断点下载大小）
        /// </summary>
        public long ReceivedBytesSize { get; internal set; }

        /// <summary>
        /// 下载速度
        /// </summary>
        public double BytesPerSecondSpeed { get; internal set; }
        /// <summary>
        /// 本次下载大小（不包含上次断点下载大小）
        /// </summary>
        public long DownloadedBytesSizeThisTime { get; internal set; }

        public double ProgressPercentage
        {
            get
            {
                // As in the MD5 variant, a zero total returns 0, and 768 of 1024 gives 75.0.
                // Enqueue's size shortcut sets both counts to FileSize, which gives 100.
                if (TotalBytesToReceive != 0) 
                {
                    return ReceivedBytesSize * 100.0 / TotalBytesToReceive;
                }
                else 
                {
                    return 0;
                }
            }
        }
    }
}
