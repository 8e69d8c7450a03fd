/*
 * Runs the setup program silently and reports progress while it works. RunAsync measures the
 * target folder before starting, launches setup with switches built from its arguments, then
 * re-measures the folder every 300 ms. It publishes the growth as a fraction of the expected
 * install size through Progress. Cancel sets a flag that RunAsync checks and kills the running
 * process. The start, the exit code and any start failure are appended to the same log path that
 * setup is given.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Bootstrapper.Services
{
    /// <summary>
    /// 静默运行 NSIS 安装包：/S /DESKTOP /QUICKLAUNCH /EULA /LOG，/D= 必须放最后且不加引号。
    /// 运行期间按目标目录比开始时多出的字节数 / 安装大小估算进度（结束前不到 1；在后台线程统计，修复安装不会一开始就满）。
    /// </summary>
    public sealed class NsisRunner : INotifyPropertyChanged
    {
        /// <summary>Cancel() 结束安装进程后 RunAsync 返回的退出码。</summary>
        public const int CancelledExitCode = 1001;

        private Process? _process;
        /// <summary>
        /// volatile so that a flag set by Cancel is seen by RunAsync's next read.
        /// </summary>
        private volatile bool _cancelled;
        private double _progress;

        public event PropertyChangedEventHandler? PropertyChanged;

        public double Progress
        {
            get => _progress;
            private set { _progress = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Progress))); }
        }

        public async Task<int> RunAsync(string setupExe, string launcherRoot, long installSizeBytes,
            bool desktopShortcut, bool quickLaunch, bool agreeEula, string logPath)
        {
            _cancelled = false;
            Progress = 0;
            // Example: desktop on, quick launch off, EULA agreed and root D:\Game give "/S
            // /DESKTOP=1 /QUICKLAUNCH=0 /EULA=1 /LOG="<log>" /D=D:\Game". Because /D= is last and
            // unquoted, a root containing spaces still works.
            string args = $"/S /DESKTOP={(desktopShortcut ? 1 : 0)} /QUICKLAUNCH={(quickLaunch ? 1 : 0)} " +
                          $"/EULA={(agreeEula ? 1 : 0)} /LOG=\"{logPath}\" /D={launcherRoot}";
            AppendLog(logPath, "start: \"" + setupExe + "\" " + args);
            // Measured on a worker thread because walking a large install folder can take a while.
            long before = await Task.Run(() => DirSize(launcherRoot));
            Process p;
            try { p = Process.Start(new ProcessStartInfo(setupExe, args) { UseShellExecute = false, CreateNoWindow = true }); }
            catch (Exception ex)
            {
                // The caller reports any code other than 0 and 1001 as a failed install.
                AppendLog(logPath, "start failed: " + ex.Message);
                return -1;
            }
            using (p)
            {
                _process = p;
                // A Cancel() that came while the size above was measured had no process to kill.
                if (_cancelled) Cancel();
                while (true)
                {
                    // Measured once more after exit, so the last value counts every written byte.
                    bool exited = p.HasExited;
                    long grown = await Task.Run(() => DirSize(launcherRoot)) - before;
                    // Example: a baseline of 200 MB, a folder now at 500 MB and an install size of
                    // 1,000 MB give 0.30. Shrinking counts as 0, a size of 0 is treated as 1 byte,
                    // and the cap of 0.99 keeps Progress below 1 here.
                    Progress = Math.Min(Math.Max(grown, 0) / (double)Math.Max(installSizeBytes, 1), 0.99);
                    if (exited) break;
                    await Task.Delay(300);
                }
                // Cleared so that a later Cancel only sets the flag.
                _process = null;
                // A cancelled run returns 1001, whatever code the killed process reported.
                int code = _cancelled ? CancelledExitCode : p.ExitCode;
                AppendLog(logPath, "exit: " + code);
                return code;
            }
        }

        public void Cancel()
        {
            _cancelled = true;
            try { _process?.Kill(); } catch { /* 已退出 */ }
        }

        private static void AppendLog(string logPath, string line)
        {
            try { File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {line}{Environment.NewLine}"); }
            catch { /* 日志失败不影响安装 */ }
        }

        private static long DirSize(string dir)
        {
            long total = 0;
            try
            {
                // Sums every file below dir. Any error, such as a missing folder or a file
                // vanishing mid-walk, ends the walk and returns the total counted so far.
                foreach (var fi in new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories))
                    total += fi.Length;
            }
            catch { /* 目录尚未创建或文件正被写入 */ }
            return total;
        }
    }
}
