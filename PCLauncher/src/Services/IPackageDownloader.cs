/*
 * Contract for a resumable download to a file, with progress reporting and cancellation. It also
 * exposes the SHA-256 computed during the download.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PCLauncher.Models;

namespace PCLauncher.Services
{
    /// <summary>断点续传下载器。</summary>
    public interface IPackageDownloader
    {
        /// <summary>最近一次下载顺带算出的 SHA-256（小写十六进制，可为 null）。</summary>
        string ComputedSha256 { get; }

        Task DownloadAsync(string url, string destPath, IProgress<DownloadProgress> progress,
            CancellationToken ct, long expectedTotalBytes = 0);
    }
}
