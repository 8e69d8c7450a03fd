/*
 * Writes timestamped, levelled lines to one file per day under a log folder, and all threads share
 * a single StreamWriter guarded by one lock. Every Write goes through EnsureWriter, which reopens
 * the writer whenever the day's file name changes or the writer was closed. That is why SetLogDir
 * and Rotate only need to close it. After each line the file length is checked, and at 8 MB the
 * file is renamed to a single .1.log backup. SetLogDir probes the requested folder, falls back to
 * the AppData folder if it can't write there, and prunes week-old logs in both places. Every
 * failure is swallowed, so logging never throws to callers.
 */
using System;
using System.IO;
using System.Text;

namespace PCLauncher.Services
{
    /// <summary>
    /// 轻量文件日志（无依赖）。每天一个文件，超过 8MB 自动轮转。
    /// </summary>
    public static class Logger
    {
        private const long MaxBytes = 8L * 1024 * 1024;

        /// <summary>
        /// Owned under _lock; null means the next Write must open a file. _openPath is the path it
        /// was opened on and is cleared together with it.
        /// </summary>
        private static StreamWriter _writer;
        private static string _openPath;

        private static readonly object _lock = new object();
        /// <summary>兜底日志目录（%LocalAppData%\PCLauncher\logs）。</summary>
        private static readonly string DefaultDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PCLauncher", "logs");

        private static string _logDir = DefaultDir;
        public static string LogDir { get { return _logDir; } }

        /// <summary>设置日志目录；不可写（如装在 Program Files）则回落到默认 AppData 目录。</summary>
        public static void SetLogDir(string dir)
        {
            if (string.IsNullOrWhiteSpace(dir)) return;
            // The probe runs before the lock is taken, so its file I/O doesn't hold up other
            // threads' log writes.
            string effective = ProbeWritable(dir);
            lock (_lock)
            {
                // Closing under the lock makes the next Write reopen in the new folder through
                // EnsureWriter.
                CloseWriter();
                _logDir = effective;
            }
            // Paths are compared after full-path normalising, trimming of trailing slashes and
            // case folding, so D:\Game\logs\ and d:\game\logs count as the same folder and give no
            // warning.
            if (!string.Equals(
                    Path.GetFullPath(effective).TrimEnd('\\', '/'),
                    Path.GetFullPath(dir).TrimEnd('\\', '/'),
                    StringComparison.OrdinalIgnoreCase))
                Warn("日志目录不可写，已回落到 " + effective + "（原路径 " + dir + "）");

            Info("日志目录: " + effective);
            CleanupOldLogs(7);          // 启动时清一次：删掉 7 天前的旧日志
            CleanupDefaultDir(7);       // 默认目录(AppData\PCLauncher\logs)也顺手清
        }

        /// <summary>确认目录真的可写（创建 + 写一下探针再删），失败就回落到默认目录。</summary>
        private static string ProbeWritable(string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
                string probe = Path.Combine(dir, ".write_probe");
                File.WriteAllText(probe, "1");
                try { File.Delete(probe); } catch { /* 删探针失败无所谓 */ }
                return dir;
            }
            catch
            {
                return DefaultDir;
            }
        }

        /// <summary>删除日志目录里超过 days 天没更新的日志文件。</summary>
        public static void CleanupOldLogs(int days = 7)
        {
            CleanupDir(_logDir, days);
        }

        /// <summary>默认日志目录也清理一次；当前日志目录就是默认目录时跳过。</summary>
        private static void CleanupDefaultDir(int days)
        {
            if (string.Equals(Path.GetFullPath(_logDir).TrimEnd('\\', '/'),
                              Path.GetFullPath(DefaultDir).TrimEnd('\\', '/'),
                              StringComparison.OrdinalIgnoreCase))
                return;  // 当前就是默认目录，刚 CleanupOldLogs 清过了
            CleanupDir(DefaultDir, days);
        }

        private static void CleanupDir(string dir, int days)
        {
            try
            {
                if (!Directory.Exists(dir)) return;
                var cutoff = DateTime.Now.AddDays(-days);
                // The pattern also matches the launcher_<day>.1.log backups made by Rotate, so
                // those age out too. With days = 7, a file last written more than 7×24 hours ago
                // is deleted.
                foreach (string file in Directory.EnumerateFiles(dir, "launcher_*.log"))
                {
                    if (File.GetLastWriteTime(file) < cutoff)
                    {
                        try { File.Delete(file); } catch { }
                    }
                }
            }
            catch { /* 清理失败不影响启动 */ }
        }

        public static void Info(string msg)  { Write("INFO",  msg); }
        public static void Warn(string msg)  { Write("WARN",  msg); }
        public static void Error(string msg, Exception ex = null)
        {
            // The exception's type, message and stack trace follow the message, with the trace
            // starting on its own line.
            string line = ex == null ? msg : msg + " :: " + ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace;
            Write("ERROR", line);
        }

        private static void Write(string level, string msg)
        {
            try
            {
                lock (_lock)
                {
                    EnsureWriter();
                    if (_writer == null) return;   // 目录都创建不出来就算了，绝不能因此抛异常污染上层
                    string line = string.Format("[{0:HH:mm:ss.fff}] [{1}] {2}{3}",
                        DateTime.Now, level, msg, Environment.NewLine);
                    _writer.Write(line);
                    // Flushing every line keeps the file current for readers sharing it, and lets
                    // the length check below see the true size.
                    _writer.Flush();
                    if (_writer.BaseStream.Length >= MaxBytes) Rotate();
                }
            }
            catch { /* 日志失败绝不影响主流程 */ }
        }

        /// <summary>取当天日志 writer；目录丢了/跨天了就重建。缓存的是目录里「外部可丢」的句柄，
        /// 必须每次校验，否则目录被删后写入永久静默失效。</summary>
        private static void EnsureWriter()
        {
            Directory.CreateDirectory(_logDir);
            // The day is part of the name, so after midnight the comparison below fails and a new
            // file is opened.
            string path = Path.Combine(_logDir, "launcher_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            if (_writer != null && string.Equals(_openPath, path, StringComparison.OrdinalIgnoreCase))
                return;                       // 仍然是当天且文件还开着
            CloseWriter();
            // FileShare.ReadWrite + 总是追加：避免旧日志丢失
            _writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false));
            _openPath = path;
        }

        private static void Rotate()
        {
            string old = _openPath;
            CloseWriter();                    // 先关句柄再改名
            if (string.IsNullOrEmpty(old) || !File.Exists(old)) return;
            // ChangeExtension with null drops .log, so launcher_X.log becomes launcher_X.1.log.
            // The next Write then reopens launcher_X.log as a new empty file.
            string bak = Path.ChangeExtension(old, null) + ".1.log";
            try
            {
                if (File.Exists(bak)) File.Delete(bak);   // 只保留一个轮转副本
            }
            catch { return; }                              // 删不掉就别改名，继续写原文件
            try { File.Move(old, bak); } catch { /* 改名失败就下次继续写原文件 */ }
        }

        private static void CloseWriter()
        {
            try { _writer?.Dispose(); } catch { }
            _writer = null;
            _openPath = null;
        }
    }
}
