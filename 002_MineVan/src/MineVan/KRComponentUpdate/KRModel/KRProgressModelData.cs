namespace MineVan.KRComponentUpdate.KRModel
{
    /// <summary>
    /// Snapshot for KRMainViewModel.Update. An empty Stage keeps the previous stage, and a negative
    /// Speed leaves Speed and RemainTime unchanged.
    /// </summary>
    class KRProgressModelData: KRModelData
    {
        public string Stage { get; set; }

        /// <summary>
        /// 总大小，字节为单位
        /// </summary>
        public long Total { get; set; }

        /// <summary>
        /// 当前下载大小，字节为单位
        /// </summary>
        public long Current { get; set; }

        /// <summary>
        /// 下载速度，字节/秒为单位
        /// </summary>
        public long Speed { get; set; }
    }
}
