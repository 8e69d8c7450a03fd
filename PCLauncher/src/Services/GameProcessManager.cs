/*
 * Tracks game processes that the launcher started, passing each one's pid to a static event when
 * it exits. It also counts running processes with a given name whose executable lies under an
 * install root.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace PCLauncher.Services
{
    /// <summary>跟踪启动器拉起的游戏进程，并按名字统计安装目录下正在运行的游戏。</summary>
    public static class GameProcessManager
    {
        /// <summary>登记过的游戏进程退出（参数为 pid）；在后台线程触发。</summary>
        public static event Action<int> GameExited;

        public static void Register(Process process)
        {
            if (process == null) return;
            // The pid is captured before subscribing, so the handler can report it without reading
            // the exited Process.
            int pid = process.Id;
            // Without EnableRaisingEvents the Exited event never fires.
            process.EnableRaisingEvents = true;
            process.Exited += (_, __) =>
            {
                Logger.Info($"游戏进程退出 pid={pid}");
                GameExited?.Invoke(pid);
            };
        }

        /// <summary>名为 exeNameNoExt 且主程序位于 installRoot 下的进程数；读不到路径的不计。</summary>
        public static int CountByNameUnderRoot(string exeNameNoExt, string installRoot)
        {
            if (string.IsNullOrWhiteSpace(exeNameNoExt) || string.IsNullOrWhiteSpace(installRoot)) return 0;
            // The trailing separator stops root D:\Game from matching D:\Game2\X.exe, while
            // D:\Game\Bin\X.exe still matches.
            string root = Path.GetFullPath(installRoot).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            int count = 0;
            // Each Process returned here is disposed in finally, whether or not it was counted.
            foreach (var p in Process.GetProcessesByName(exeNameNoExt))
            {
                try
                {
                    // Reading MainModule can throw for elevated or other-session processes; such
                    // processes are silently left out of the count.
                    string file = p.MainModule?.FileName;
                    if (file != null && Path.GetFullPath(file).StartsWith(root, StringComparison.OrdinalIgnoreCase)) count++;
                }
                catch { }
                finally { p.Dispose(); }
            }
            return count;
        }
    }
}
