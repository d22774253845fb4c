/*
 * Describes one byte range of a chunked download, with an optional MD5. Start and End are both
 * inclusive, so 0..99 has a Length of 100.
 */
namespace KRDownloader
{
    /// <summary>
    /// 分块下载描述信息
    /// 方便存储信息持久化
    /// </summary>
    public class KRChunkInfo
    {
        public KRChunkInfo(long Start, long End, string? Md5)
        {
            this.Start = Start;
            this.End = End;
            this.Md5 = Md5;
        }

        public long Start { get; set; }
        public long End { get; set; }
        public long Length => End - Start + 1;
        public string? Md5 { get; set; }
    }
}
