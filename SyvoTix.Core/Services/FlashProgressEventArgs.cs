namespace SyvoTix.Core.Services
{
    /// <summary>
    /// 刷机进度参数
    /// </summary>
    public sealed class FlashProgressEventArgs
    {
        /// <summary>当前阶段名。</summary>
        public string Stage { get; set; } = "";

        /// <summary>该阶段内的补充说明。</summary>
        public string Detail { get; set; } = "";

        /// <summary>整体进度百分比 0-100。</summary>
        public double Percent { get; set; }

        /// <summary>
        /// 当前分区的块级百分比 0-100（-1 表示无分区级数据）。
        /// </summary>
        public double PartitionPercent { get; set; } = -1;

        /// <summary>当前分区的补充说明。</summary>
        public string PartitionDetail { get; set; }

        /// <summary>当前分区已写入字节数（0 表示无此数据）。</summary>
        public ulong BytesDone { get; set; }

        /// <summary>当前分区总字节数（0 表示未知）。</summary>
        public ulong TotalBytes { get; set; }

        public override string ToString()
            => $"{Stage}: {Percent:F1}% {(Detail.Length > 0 ? " - " + Detail : "")}";
    }
}
