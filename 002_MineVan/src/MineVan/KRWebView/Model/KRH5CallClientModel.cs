namespace MineVan.KRWebView.Model
{
    /// <summary>
    /// H5接口调用客户端Model
    /// </summary>
    public class KRH5CallClientModel
    {
        /// <summary>
        /// 获取或设置事件id
        /// </summary>
        public string EventId { get; set; } = string.Empty;

        /// <summary>
        /// 获取或设置H5版本cb index
        /// </summary>
        public long CbId { get; set; } = -1;

        /// <summary>
        /// 获取或设置参数
        /// </summary>
        public string Params { get; set; } = string.Empty;
    }
}
