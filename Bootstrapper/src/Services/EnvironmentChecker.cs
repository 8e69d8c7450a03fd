/*
 * Answers questions about the target machine for the installer: whether a path's drive is ready,
 * how much space it has, and which drive to suggest for the install. It also ends launcher
 * processes running from an install folder. Every method catches its own exceptions and falls back
 * to false, zero, the default folder, or doing nothing.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Bootstrapper.Services
{
    public static class EnvironmentChecker
    {
        public static bool IsDriveReady(string path)
        {
            // A relative path is resolved against the current directory first. A path with no
            // usable root throws, and the result is false.
            try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))).IsReady; }
            catch { return false; }
        }

        /// <summary>目标所在盘的可用与总字节数；查询失败时总数为 0。</summary>
        public static (long freeBytes, long totalBytes) GetDiskSpace(string path)
        {
            try
            {
                var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path)));
                // AvailableFreeSpace honours per-user disk quotas, so it can be lower than the
                // drive's total free space.
                return (drive.AvailableFreeSpace, drive.TotalSize);
            }
            catch { return (0, 0); }
        }

        /// <summary>结束从 root 下运行的启动器进程（exeName 为空时按 "Launcher"）。</summary>
        public static void KillLauncherProcesses(string? exeName, string root)
        {
            try
            {
                string name = string.IsNullOrWhiteSpace(exeName) ? "Launcher" : exeName.Trim();
                // The trailing separator makes the prefix test match whole folder names. For root
                // D:\Game, D:\Game\Launcher.exe matches but D:\Games\Launcher.exe does not.
                string dir = Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                foreach (var p in Process.GetProcessesByName(name))
                {
                    using (p)
                    {
                        try
                        {
                            // A process whose module path cannot be read throws and is skipped, as
                            // is any process outside root.
                            if (!p.MainModule.FileName.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) continue;
                            p.Kill();
                            // Waits up to 3000 ms for each killed process, then moves on whether
                            // or not it has exited.
                            p.WaitForExit(3000);
                        }
                        catch { /* 无权访问或已退出 */ }
                    }
                }
            }
            catch { /* ignore */ }
        }

        /// <summary>剩余空间最大的非系统固定盘下的 &lt;盘&gt;\&lt;folder&gt;；没有这样的盘时用展开后的默认目录。</summary>
        public static string GetPreferredInstallDir(string channelFolder, string? defaultInstallDir)
        {
            DriveInfo? best = null;
            try
            {
                string system = Path.GetPathRoot(Environment.SystemDirectory) ?? "";
                foreach (var d in DriveInfo.GetDrives())
                {
                    try
                    {
                        // The system drive is excluded by comparing its root, such as "C:\", with
                        // DriveInfo.Name, which has the same form.
                        if (d.DriveType != DriveType.Fixed || !d.IsReady
                            || string.Equals(d.Name, system, StringComparison.OrdinalIgnoreCase)) continue;
                        if (best == null || d.AvailableFreeSpace > best.AvailableFreeSpace) best = d;
                    }
                    catch { /* 跳过不可读的盘 */ }
                }
            }
            catch { /* ignore */ }
            // Example: with D: at 50 GB free and E: at 120 GB free, the result is
            // E:\<channelFolder>. With no qualifying drive and a null default, the result is an
            // empty string.
            return best != null
                ? Path.Combine(best.Name, channelFolder)
                : Environment.ExpandEnvironmentVariables(defaultInstallDir ?? "");
        }
    }
}
