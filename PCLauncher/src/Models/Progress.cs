/*
 * Carries progress for downloads and installs. Download percent and remaining time are derived: 50
 * of 200 MB received at 10 MB/s gives 25% and 15 seconds.
 */
namespace PCLauncher.Models
{
    /// <summary>下载进度。</summary>
    public class DownloadProgress
    {
        public long BytesReceived { get; set; }
        /// <summary>0 = 未知。</summary>
        public long TotalBytes { get; set; }
        public double BytesPerSecond { get; set; }

        /// <summary>0-100；总长未知时 0。</summary>
        public double Percent => TotalBytes > 0 ? BytesReceived * 100.0 / TotalBytes : 0;

        /// <summary>剩余秒数；总长或速度未知时 null。</summary>
        public double? EtaSeconds => TotalBytes > 0 && BytesPerSecond > 0
            ? (TotalBytes - BytesReceived) / BytesPerSecond
            : (double?)null;
    }

    /// <summary>安装进度：阶段、百分比(0-100)、明细。</summary>
    public class InstallProgress
    {
        public string Stage { get; set; } = "";
        public double Percent { get; set; }
        public string? Detail { get; set; }
    }
}
