using System.Collections.Generic;

namespace MineVan.KRWebView.EventAggregator
{
    /// <summary>
    /// 事件数据
    /// </summary>
    public class KREventData
    {
        /// <summary>
        /// 获取或设置事件名称
        /// </summary>
        public string EventName { get; set; } = string.Empty;

        /// <summary>
        /// 获取或设置参数
        /// </summary>
        public Dictionary<string, object>? Params { get; set; }
    }
}
