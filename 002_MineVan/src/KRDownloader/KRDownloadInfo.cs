using System.Collections.Generic;

namespace KRDownloader
{
    /// <summary>
    /// Plain data holder for one file to download; the constructor copies its arguments as given
    /// and checks none of them.
    /// </summary>
    public class KRDownloadInfo
    {
        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="url">指定文件资源地址</param>
        /// <param name="filePath">制定文件下载文件地址</param>
        /// <param name="fileSize">指定文件总大小</param>
        /// <param name="md5">制定文件MD5值</param>
        /// <param name="basePath">指定文件保存路径，可不填，默认为exe当前目录</param>
        public KRDownloadInfo(string url, string filePath, long fileSize, string Md5, string? basePath = null)
        {
            Url = url;
            FilePath = filePath;
            FileSize = fileSize;
            this.Md5 = Md5;
            // BasePath stays null when not given, and ChunkInfoList stays null until something
            // fills it.
            BasePath = basePath;
        }
        /// <summary>
        /// 指定文件资源地址
        /// </summary>
        public string Url { get; set; }
        /// <summary>
        /// 制定文件下载文件地址
        /// </summary>
        public string FilePath { get; set; }
        /// <summary>
        /// 指定文件总大小
        /// </summary>
        public long FileSize { get; set; }
        /// <summary>
        /// 制定文件MD5值
        /// </summary>
        public string Md5 { get; set; }
        /// <summary>
        /// 指定文件保存路径，可不填，默认为exe当前目录
        /// </summary>
        public string? BasePath { get; set; }
        /// <summary>
        /// 分块下载的的分块信息列表
        /// </summary>
        public List<KRChunkInfo>? ChunkInfoList;
    }
}
