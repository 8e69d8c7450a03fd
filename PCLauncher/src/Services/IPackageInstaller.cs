/*
 * Contract for verifying a downloaded zip and unpacking it into an install root, with progress
 * reporting and cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PCLauncher.Models;

namespace PCLauncher.Services
{
    /// <summary>把游戏包校验、解压并替换进安装根目录。</summary>
    public interface IPackageInstaller
    {
        Task InstallAsync(string zipPath, string installRoot, IProgress<InstallProgress> progress, CancellationToken ct);
    }
}
