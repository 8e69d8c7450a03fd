/*
 * Installs a game package from a zip into an install root in stages. It checks the whole-archive
 * SHA256 or reuses a hash computed earlier, extracts into a staging folder under the install root,
 * moves top-level install entries that the new content would overwrite into a timestamped backup
 * folder, moves the staged content into place, then prunes older backups. Extraction runs on one
 * thread or on several workers that each open their own ZipArchive and claim entries from a shared
 * cursor. Entries whose writes hit transient access errors are deferred to a slower retry pass.
 * One ExtractState object gathers byte and file counts from all workers and throttles progress
 * reports and log lines, and a failed final move triggers a rollback from the backup.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using PCLauncher.Localization;
using PCLauncher.Models;

namespace PCLauncher.Services
{
    public sealed class PackageInstaller : IPackageInstaller
    {
        /// <summary>
        /// Compared case-insensitively with the actual hash. Null or whitespace means no expected
        /// value, which InstallAsync rejects unless Sha256AdvisoryOnly is set.
        /// </summary>
        public string ExpectedSha256 { get; set; } // hex 小写
        // 由下载阶段已经读过整包算出的 SHA256（hex 小写）。有值时校验阶段直接复用，
        // 不再把整包从盘读一遍。
        public string PrecomputedSha256 { get; set; }
        /// <summary>
        /// When true, a missing or mismatching hash is only logged and installation continues. It
        /// also stops a matching hash from counting as authoritative, so "auto" CRC checking stays
        /// on.
        /// </summary>
        public bool Sha256AdvisoryOnly { get; set; }
        /// <summary>
        /// Passed unchanged to DiskConcurrencyProbe.Decide together with the install root. Only a
        /// Parallel result lets SafeExtract use more than one worker.
        /// </summary>
        public string ExtractConcurrency { get; set; } = "auto"; // auto|force|off
        // 单条目 CRC32：auto=整包 SHA256 权威校验通过时关掉，advisory 时保留。
        public string VerifyEntryCrc { get; set; } = "auto"; // auto|always|never

        // ----------- 解压进度状态（按已解压字节 + 已完成文件数双重计量）-----------
        private sealed class ExtractState
        {
            /// <summary>
            /// Workers add to this with Interlocked. A retried or abandoned entry subtracts what
            /// its failed attempt had added, so the value can briefly move backwards.
            /// </summary>
            public long DoneBytes;                 // 已写出的解压字节
            public long TotalBytes;                // sum(UncompressedSize)
            public int DoneFiles;                  // 已完成的非目录条目数
            public int TotalFiles;                 // 非目录条目数
            public int CrcChecked;                 // 实际做了 CRC 的条目数
            public int CrcSkipped;                 // 缺目录项、回退长度校验的条目数
            /// <summary>
            /// Compared by subtracting Environment.TickCount values, in milliseconds, against the
            /// 200 ms report throttle.
            /// </summary>
            public int LastReportMs;               // Environment.TickCount 节流
            public int LastLogMs;
            public long LastLogBytes;              // 上一次写日志时的字节数（用于区间速度）
            public double LastLogSec;
            public IProgress<InstallProgress> Progress;
            /// <summary>
            /// Only shown in the log line; SafeExtract sets it to the worker count it resolved.
            /// </summary>
            public int Workers = 1;
            public int NextIndex = -1;
            public readonly Stopwatch Sw = Stopwatch.StartNew();
            public string Stage = "";

            public void Add(long n) => Interlocked.Add(ref DoneBytes, n);

            /// <summary>
            /// Called from every worker after each buffer write, so the time checks sit under
            /// lock(this) and let at most one throttled report through per 200 ms. A forced call
            /// always reports and logs, but it does not move LastReportMs, so it does not delay the
            /// next throttled report.
            /// </summary>
            public void Report(bool force)
            {
                int now = Environment.TickCount;
                bool shouldLog;
                lock (this)
                {
                    if (!force && now - LastReportMs < 200) return;
                    shouldLog = force || now - LastLogMs >= 15000; // 15s 节流写日志
                    if (shouldLog) LastLogMs = now;
                    if (!force) LastReportMs = now;
                }
                long done = Interlocked.Read(ref DoneBytes);
                int files = Volatile.Read(ref DoneFiles);
                // A zero total counts as 100 percent, so an archive with no bytes or no files
                // still reports complete.
                double bytePct = TotalBytes <= 0 ? 100.0 : Math.Min(100.0, done * 100.0 / TotalBytes);
                // Combined below as 0.7 × bytes + 0.3 × files. Example: with 500 of 1000 MB
                // written and 90 of 100 files done, pct = 35 + 27 = 62.
                double filePct = TotalFiles <= 0 ? 100.0 : Math.Min(100.0, files * 100.0 / TotalFiles);
                // 加权（0.7 已写字节 + 0.3 文件数）：避免大文件长尾/小文件密集时进度条失真
                double pct = Math.Min(100.0, 0.7 * bytePct + 0.3 * filePct);
                string detail = TotalFiles > 0 ? $"{files}/{TotalFiles} 个文件" : null;
                Progress.Report(new InstallProgress { Stage = Stage, Percent = pct, Detail = detail });
                if (shouldLog)
                {
                    double secNow = Sw.Elapsed.TotalSeconds;
                    // Speed covers only the span since the previous log line. Example: 300 MB
                    // written over 15 s gives 20 MB/s. Before half a second has elapsed it reports
                    // 0.
                    double mbps = secNow > 0.5
                        ? (done - LastLogBytes) / 1048576.0 / Math.Max(0.001, secNow - LastLogSec)
                        : 0.0;
                    Logger.Info(string.Format(
                        "[解压] {0:F1}% | 文件 {1}/{2} | 已写 {3:F0}/{4:F0} MB | 区间速度 {5:F1} MB/s | 并发 {6} 路",
                        pct, files, TotalFiles, done / 1048576.0, TotalBytes / 1048576.0, mbps, Workers));
                    // These two are written outside the lock; they only feed the next log line's
                    // interval speed.
                    LastLogBytes = done;
                    LastLogSec = secNow;
                }
            }
        }

        // 杀软实时扫描拦截写入时的用户选择。
        private enum AvPromptResult { Continue, Dismissed, Exhausted }

        // 本轮会话内最多提示几次。
        private const int MaxAvPrompts = 2;
        /// <summary>
        /// Counts prompts that the user answered with Continue. Once it reaches MaxAvPrompts,
        /// further blocks get Exhausted without showing a prompt.
        /// </summary>
        private int _avPromptCount;
        private readonly object _avPromptLock = new object();
        /// <summary>
        /// Non-null while a prompt is open. Other workers that hit a block in that time wait on it
        /// instead of opening a second prompt.
        /// </summary>
        private TaskCompletionSource<AvPromptResult> _avPromptGate;

        /// <summary>
        /// Used both as each worker's ThreadLocal read buffer size and as the FileStream buffer
        /// size, so each worker holds 4 MiB of its own.
        /// </summary>
        private const int ExtractBufferSize = 4 * 1024 * 1024;
        // 解压并发上限：过多路同时写易反过来拉低吞吐（尤其 U 盘）。
        private const int MaxExtractWorkers = 4;
        // 解压文件级重试：被杀毒/索引器锁时退避重试。快路 3×1s，慢路 4×5s。
        private const int ExtractFastRetryAttempts = 3;
        /// <summary>
        /// The sleep between attempts is attempt × backoff. On the fast path that means waits of 1
        /// s and 2 s around its three attempts.
        /// </summary>
        private const int ExtractFastRetryBackoffSeconds = 1;
        private const int ExtractSlowRetryAttempts = 4;
        /// <summary>
        /// On the slow path, waits of 5, 10 and 15 s separate its four attempts.
        /// </summary>
        private const int ExtractSlowRetryBackoffSeconds = 5;
        /// <summary>
        /// Each stage reports progress and is timed for the final summary. A hash failure throws
        /// before anything on disk changes, and the install root itself is first touched in the
        /// backup stage. By then extraction has succeeded and a game executable has been found in
        /// staging.
        /// </summary>
        public async Task InstallAsync(string zipPath, string installRoot,
                                       IProgress<InstallProgress> progress, CancellationToken ct)
        {
            // 解压必须落在和目标同一文件系统内，原子替换（Directory.Move rename）才能成立。
            string stagingTop = Path.Combine(installRoot, "Game_staging");
            string backupRoot = Path.Combine(installRoot, "backup");

            // Only feeds the timing summary. If reading the size fails it stays 0, which drops
            // both the GB figure and the I/O estimate.
            long zipSize = 0;
            try { zipSize = new FileInfo(zipPath).Length; } catch { /* 测速不能影响正式路径 */ }
            var totalSw = Stopwatch.StartNew();
            var stageSw = Stopwatch.StartNew();
            double secVerify = 0, secExtract = 0, secBackup = 0, secReplace = 0;
            string extractSummary = "";

            // 1) SHA256 校验（无期望值且非 advisory 时拒绝；不匹配且非 advisory 时拒绝）
            progress.Report(new InstallProgress { Stage = I18n.Get("Stage_Verify"), Percent = 0 });

            // Becomes true only when the hash matched and advisory mode is off. ResolveVerifyCrc
            // uses it under "auto" to skip per-entry CRC.
            bool shaAuthoritative = false;
            if (string.IsNullOrWhiteSpace(ExpectedSha256))
            {
                // http 源常见 manifest 未带 SHA256：记日志并放行；非 advisory 时拒绝。
                if (!Sha256AdvisoryOnly)
                    throw new InvalidDataException(I18n.Get("Pkg_ShaMissing"));
                Logger.Warn("清单未提供 SHA256，且为 http 源，跳过校验");
            }
            else
            {
                // A reused hash skips reading the zip entirely. Because ComputeSha256Async then
                // reports nothing, a 100 percent verify report is sent below.
                bool reused = !string.IsNullOrWhiteSpace(PrecomputedSha256);
                string actual = reused ? PrecomputedSha256 : await ComputeSha256Async(zipPath, progress, ct).ConfigureAwait(false);
                if (!string.Equals(actual, ExpectedSha256, StringComparison.OrdinalIgnoreCase))
                {
                    if (Sha256AdvisoryOnly)
                        Logger.Warn("http 源 SHA256 不匹配（期望 " + ExpectedSha256 + " 实际 " + actual + "），继续安装");
                    else
                        throw new InvalidDataException(I18n.Get("Pkg_ShaFail", ExpectedSha256, actual));
                }
                else
                {
                    Logger.Info(reused
                        ? "SHA256 校验通过（复用下载阶段结果，未再读整包）"
                        : "SHA256 校验通过");
                    // 只有整包 SHA256 过了权威校验，才能不逐条目比 CRC；advisory 时两层都要。
                    shaAuthoritative = !Sha256AdvisoryOnly;
                    if (reused) progress.Report(new InstallProgress { Stage = I18n.Get("Stage_Verify"), Percent = 100 });
                }
            }
            // Near zero when the hash was reused. The summary later uses this to choose a factor
            // of 2 instead of 3 for the I/O estimate.
            secVerify = stageSw.Elapsed.TotalSeconds;

            // 2) 清掉上一轮可能残留的 staging（断电等）
            await Task.Run(() =>
            {
                // Any staging content from an earlier interrupted run is deleted recursively
                // before a fresh empty folder is created.
                if (Directory.Exists(stagingTop)) Directory.Delete(stagingTop, true);
                Directory.CreateDirectory(stagingTop);
            }, ct);

            // 3) 先解压进 staging
            stageSw.Restart();
            progress.Report(new InstallProgress { Stage = I18n.Get("Stage_Extract"), Percent = 0 });
            // Runs before extraction so the chosen mode can set the worker count. probeNote is
            // only logged at the end.
            DiskConcurrencyProbe.Mode mode = DiskConcurrencyProbe.Decide(installRoot, ExtractConcurrency, out string probeNote);
            bool verifyCrc = ResolveVerifyCrc(shaAuthoritative, out string crcNote);
            Logger.Info("[CRC] " + crcNote);
            // extractSummary is assigned inside the lambda. Any extraction exception, including a
            // path check, size or CRC failure, propagates from here before the install root is
            // touched.
            await Task.Run(() =>
                extractSummary = SafeExtract(zipPath, stagingTop, progress, ct, mode, verifyCrc), ct);
            secExtract = stageSw.Elapsed.TotalSeconds;

            // Searches staging up to depth 8. The folder holding the exe becomes contentRoot, so a
            // zip with a wrapping top folder still installs that folder's contents directly into
            // the install root.
            string stagedExe = GameExeResolver.FindUnityGameInTree(stagingTop, 8);
            if (string.IsNullOrEmpty(stagedExe) || !File.Exists(stagedExe))
                throw new FileNotFoundException(I18n.Get("Pkg_MissingExe"));
            string contentRoot = Path.GetDirectoryName(stagedExe);
            if (string.IsNullOrEmpty(contentRoot))
                throw new FileNotFoundException(I18n.Get("Pkg_MissingExe"));

            // 解压完成后立刻删分发包，避免与备份并存占满磁盘
            try
            {
                // After this the zip no longer exists, so a failure in the backup or replace stage
                // cannot extract from it again.
                if (File.Exists(zipPath)) File.Delete(zipPath);
                Logger.Info("解压完成，已删除安装包 zip");
            }
            catch (Exception ex) { Logger.Warn("删除 zip 失败(忽略): " + ex.Message); }

            // 4) 备份即将被覆盖的旧文件（安装根目录顶层，逐项移动，不碰无关文件）
            stageSw.Restart();
            progress.Report(new InstallProgress { Stage = I18n.Get("Stage_Backup"), Percent = 0 });
            string backupDir = null;
            string[] incomingNames = Array.Empty<string>();
            {
                var (bd, moved, incoming) = await Task.Run(() =>
                {
                    // The top-level names are captured before anything moves. Rollback uses them
                    // to remove exactly what this install placed in the install root.
                    string[] names = Directory.Exists(contentRoot)
                        ? Directory.GetFileSystemEntries(contentRoot).Select(Path.GetFileName).Where(n => !string.IsNullOrEmpty(n)).ToArray()
                        : Array.Empty<string>();
                    Directory.CreateDirectory(backupRoot);
                    string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    string dir = Path.Combine(backupRoot, "Game_" + stamp);
                    // Moves overlapping entries out of the install root, so from here on the
                    // install root is missing those entries until the replace stage or a rollback
                    // restores them.
                    bool did = BackupOverlapping(installRoot, contentRoot, dir);
                    // 没有需要备份的文件时不留下空目录（首次安装根本没有旧 Game，却会留下一个空 Game_<时间戳>）。
                    if (!did)
                    {
                        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
                        // A null backupDir tells rollback there is nothing to move back, and it
                        // only removes the incoming names.
                        return ((string)null, false, names);
                    }
                    return (dir, true, names);
                }, ct);
                backupDir = bd;
                incomingNames = incoming;
                if (moved) Logger.Info("备份将被覆盖的旧文件 → " + backupDir);
            }
            secBackup = stageSw.Elapsed.TotalSeconds;

            // 5) 从 staging 逐项移入安装根目录 {自动覆盖}（临盘就绪才动安装根）
            stageSw.Restart();
            try
            {
                progress.Report(new InstallProgress { Stage = I18n.Get("Stage_Replace"), Percent = 50 });
                await Task.Run(() =>
                {
                    // Moves every top-level entry of contentRoot into the install root, deleting
                    // whatever already sits under the same name. The rest of staging, such as a
                    // wrapper folder, is deleted next.
                    MoveAllEntries(contentRoot, installRoot);
                    if (Directory.Exists(stagingTop))
                    {
                        try { Directory.Delete(stagingTop, true); } catch { }
                    }
                }, ct);
                progress.Report(new InstallProgress { Stage = I18n.Get("Stage_Replace"), Percent = 100 });
                Logger.Info("原子替换完成 → " + installRoot + " (exe=" + Path.GetFileName(stagedExe) + ")");
            }
            catch (Exception ex)
            {
                // Rollback first removes the incoming names, skipping reserved ones, so the backup
                // can be moved back without name collisions.
                Logger.Error("替换失败，回滚 backup", ex);
                Exception rollbackEx = null;
                try
                {
                    await Task.Run(() =>
                    {
                        RemoveNames(installRoot, incomingNames);
                        if (backupDir != null && Directory.Exists(backupDir))
                            MoveAllEntries(backupDir, installRoot);
                    });
                    if (backupDir != null) Logger.Info("已从 backup 回滚");
                }
                catch (Exception re)
                {
                    // 回滚也坏了（极少数）：别让这条新异常替换掉原始安装失败原因，
                    // 作为 AggregateException 一并抛出，让调用方同时看到两端
                    rollbackEx = re;
                    Logger.Error("回滚失败", re);
                }
                // Wrapping both exceptions keeps the original install failure visible alongside
                // the rollback failure; otherwise it is rethrown unchanged.
                if (rollbackEx != null)
                    throw new AggregateException(ex, rollbackEx);
                throw;
            }
            secReplace = stageSw.Elapsed.TotalSeconds;

            // 6) 备份仅保留最新一份，删除更早的老备份。
            TryPruneBackups(backupRoot, keep: 1);

            totalSw.Stop();
            // Example: a 4 GB package with 30 s of verify gives "12.0 GB" of estimated I/O. With a
            // reused hash (verify at or under 0.05 s) it gives "8.0 GB".
            double gb = zipSize > 0 ? zipSize / 1073741824.0 : 0;
            string summary = $"[耗时] 包 {gb:F2} GB | 校验 {secVerify:F1}s / 解压 {secExtract:F1}s / " +
                             $"备份 {secBackup:F1}s / 替换 {secReplace:F1}s | 合计 {totalSw.Elapsed.TotalSeconds:F1}s";
            // 有包大小与耗时时才给出 I/O 总量估算
            string io = gb > 0 && totalSw.Elapsed.TotalSeconds > 0
                ? $"（含 I/O 总量 {gb * (secVerify > 0.05 ? 3 : 2):F1} GB 量级）"
                : "";
            Logger.Info(summary + io);
            Logger.Info("[耗时] 解压明细: " + extractSummary);
            Logger.Info("[耗时] 并行判定: " + probeNote);
        }

        /// <summary>让配置文件能关掉或强制逐条目 CRC32（诊断 / 已知安全的内部包）。</summary>
        private bool ResolveVerifyCrc(bool shaAuthoritative, out string note)
        {
            // Null is treated as "auto". The value is trimmed and lower-cased, and anything other
            // than "never" or "always" falls through to the auto rule below.
            switch ((VerifyEntryCrc ?? "auto").Trim().ToLowerInvariant())
            {
                case "never":
                    note = "配置 verifyEntryCrc=never，不做逐条目 CRC32";
                    return false;
                case "always":
                    note = "配置 verifyEntryCrc=always，逐条目校验 CRC32";
                    return true;
            }
            if (shaAuthoritative)
            {
                note = "整包 SHA256 已权威校验通过 → 跳过逐条目 CRC32（无额外信息，且实测 CRC 约占 0.9 GB/s CPU）";
                return false;
            }
            note = "整包 SHA256 非权威（清单缺失或 http 源 advisory）→ 用逐条目 CRC32 兜底";
            return true;
        }

        /// <summary>清理安装根目录下的全部 Game 备份。</summary>
        public static void TryDeleteAllBackups(string installRoot)
        {
            // The backup folder is kept when no game executable is found within depth 4 of the
            // install root, so there is still something to roll back to.
            if (string.IsNullOrWhiteSpace(installRoot)) return;
            // 当前游戏不存在时保留备份，以免连旧包都回滚不了。
            if (GameExeResolver.FindUnityGameInTree(installRoot, 4) == null)
            {
                Logger.Warn("跳过清理 backup：当前游戏不存在，保留旧包以免无法回滚");
                return;
            }
            // keep: 0 deletes every subfolder of backup. Files directly inside backup are
            // untouched, and the folder itself is removed only if it ends up empty, since the
            // delete below is non-recursive.
            TryPruneBackups(Path.Combine(installRoot, "backup"), keep: 0);
            try
            {
                string backupRoot = Path.Combine(installRoot, "backup");
                if (Directory.Exists(backupRoot) && !Directory.EnumerateFileSystemEntries(backupRoot).Any())
                    Directory.Delete(backupRoot, false);
            }
            catch { /* 空目录/删除失败不影响主流程 */ }
        }

        // ----------------------------- 私有工具 -----------------------------

        // 备份安装根目录中将被 contentRoot 顶层同名条目覆盖的项（保留项除外），保持原名。
        private static bool BackupOverlapping(string installRoot, string contentRoot, string backupDir)
        {
            // Returns false when either folder is missing. backupDir is created only once the
            // first overlapping name is found, so no overlap leaves nothing on disk.
            if (!Directory.Exists(installRoot) || !Directory.Exists(contentRoot)) return false;
            bool anyMoved = false;
            foreach (string entry in Directory.GetFileSystemEntries(contentRoot)) // 内层顶层全部条目
            {
                string name = Path.GetFileName(entry);
                if (GameExeResolver.IsReservedInstallName(name)) continue;   // 保留项
                string existing = Path.Combine(installRoot, name);
                if (!Directory.Exists(existing) && !File.Exists(existing)) continue; // 外层无此名，跳过
                Directory.CreateDirectory(backupDir);
                string dest = Path.Combine(backupDir, name);
                WithAccessRetry($"备份[{name}]", () =>
                {
                    // Clears a same-named item already in the backup folder so the move does not
                    // fail on a collision. Directory.Move moves files as well as directories.
                    if (Directory.Exists(dest) || File.Exists(dest))
                    {
                        if (Directory.Exists(dest)) Directory.Delete(dest, true);
                        else File.Delete(dest);
                    }
                    Directory.Move(existing, dest);
                });
                anyMoved = true;
            }
            return anyMoved;
        }

        // 把内容顶层所有条目从 from 移入 to（同盘 rename）。
        private static void MoveAllEntries(string from, string to)
        {
            // A missing source is a no-op. Existing destination items are deleted first, so items
            // in from always win. Each move is a rename, which is why staging and backup sit
            // inside the install root.
            if (!Directory.Exists(from)) return;
            Directory.CreateDirectory(to);
            foreach (string entry in Directory.GetFileSystemEntries(from))
            {
                string dest = Path.Combine(to, Path.GetFileName(entry));
                WithAccessRetry($"替换[{Path.GetFileName(entry)}]", () =>
                {
                    if (Directory.Exists(dest) || File.Exists(dest))
                    {
                        if (Directory.Exists(dest)) Directory.Delete(dest, true);
                        else File.Delete(dest);
                    }
                    Directory.Move(entry, dest);
                });
            }
        }

        // 回滚用：删除本次安装放进安装根目录的条目（保留项不动）。
        private static void RemoveNames(string installRoot, IEnumerable<string> names)
        {
            // Only names listed from contentRoot are touched, so unrelated files in the install
            // root survive a rollback.
            if (!Directory.Exists(installRoot) || names == null) return;
            foreach (string name in names)
            {
                if (string.IsNullOrEmpty(name)) continue;
                if (GameExeResolver.IsReservedInstallName(name)) continue;   // 保留项不动
                string p = Path.Combine(installRoot, name);
                WithAccessRetry($"回滚清理[{name}]", () =>
                {
                    if (Directory.Exists(p)) Directory.Delete(p, true);
                    else if (File.Exists(p)) File.Delete(p);
                });
            }
        }

        // 瞬时访问错误：访问被拒、共享冲突、锁冲突（常见于杀软/索引器占用）。
        internal static bool IsTransientIo(Exception ex) =>
            ex is UnauthorizedAccessException ||
            (ex is IOException io && (io.HResult == unchecked((int)0x80070005) /*E_ACCESSDENIED*/ ||
                                      io.HResult == unchecked((int)0x80070020) /*ERROR_SHARING_VIOLATION*/ ||
                                      io.HResult == unchecked((int)0x80070021) /*ERROR_LOCK_VIOLATION*/));

        // 文件操作遇瞬时访问错误时退避重试，给锁/杀软一点窗口，而非立刻失败。
        private static void WithAccessRetry(string what, Action action, int maxAttempts = 3)
        {
            // With the default of 3 attempts, it waits 1 s after the first failure and 2 s after
            // the second. The third failure, or any non-transient exception, propagates
            // immediately.
            for (int attempt = 1; ; attempt++)
            {
                try { action(); return; }
                catch (Exception ex) when (attempt < maxAttempts && IsTransientIo(ex))
                {
                    Logger.Warn($"[{what}] 访问被拒绝（第 {attempt}/{maxAttempts - 1} 次重试前），{attempt}s 后重试: {ex.Message}");
                    Thread.Sleep(attempt * 1000);
                }
            }
        }

        // ----------------------------- SHA256 大文件流式 -----------------------------
        // 报进度（Stage_Verify 0-100），让 verify 阶段不再冻结 UI
        private static async Task<string> ComputeSha256Async(string path, IProgress<InstallProgress> progress, CancellationToken ct)
        {
            // Reads 1 MiB at a time asynchronously and reports progress after each chunk, so a 2
            // GB file produces about 2048 verify reports.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, useAsync: true))
            using (var sha = SHA256.Create())
            {
                var buffer = new byte[1024 * 1024];
                long total = fs.Length;
                long done = 0;
                int read;
                while ((read = await fs.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                {
                    sha.TransformBlock(buffer, 0, read, null, 0);
                    done += read;
                    if (total > 0)
                        progress.Report(new InstallProgress { Stage = I18n.Get("Stage_Verify"), Percent = done * 100.0 / total });
                }
                // TransformFinalBlock 必须调用一次
                sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                // The hash is formatted as lower-case hex without dashes, the same form that
                // ExpectedSha256 and PrecomputedSha256 use.
                return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
            }
        }

        // ----------------------------- 并发解压 -----------------------------
        //
        // 条目按解压后长度从大到小排序；workers 个线程各开一个 ZipArchive，原子取号依次解出。
        // 写入被拒的条目先记下，全部跑完后由慢路逐条补写。
        //
        // workers：判定为 Parallel 时取 min(4, CPU 数)，条目数不足 workers×2 时退回 1；其余情况为 1。

        private static void EnsureDir(ConcurrentDictionary<string, bool> dirs, string dir)
        {
            // A null or empty parent, such as one for a file at the root, is skipped.
            if (string.IsNullOrEmpty(dir)) return;
            // A failed CreateDirectory is not recorded, so the next call for that folder tries
            // again. If the folder really cannot be created, the later FileStream open surfaces
            // the error.
            if (!dirs.ContainsKey(dir)) // 建好后才登记，别的线程不会在目录建成前写入
                try { Directory.CreateDirectory(dir); dirs.TryAdd(dir, true); } catch { /* 并发建已存在的目录可忽略 */ }
        }

        /// <summary>
        /// rootFull ends with a separator, so the prefix test is per folder. Example: with destFull
        /// "C:\G\Game_staging\", an entry "../x" resolves to "C:\G\x" and throws.
        /// </summary>
        private static void EnsureInside(string rootFull, string targetFull, string entryName)
        {
            if (!targetFull.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                throw new IOException(I18n.Get("Pkg_PathTraversal", entryName));
        }

        /// <summary>
        /// The first blocked worker becomes the leader and calls OnExtractBlocked. Workers blocked
        /// while that prompt is open wait synchronously on the same gate and receive the same
        /// answer.
        /// </summary>
        private AvPromptResult AskToContinueAfterAvBlock()
        {
            TaskCompletionSource<AvPromptResult> gate;
            bool isLeader;
            lock (_avPromptLock)
            {
                // Exhausted is checked before any gate is joined or created, so once the limit is
                // reached no further prompt opens.
                if (_avPromptCount >= MaxAvPrompts) return AvPromptResult.Exhausted;
                if (_avPromptGate != null) { gate = _avPromptGate; isLeader = false; }
                else
                {
                    gate = new TaskCompletionSource<AvPromptResult>(TaskCreationOptions.RunContinuationsAsynchronously);
                    _avPromptGate = gate;
                    isLeader = true;
                }
            }
            if (!isLeader)
                return gate.Task.GetAwaiter().GetResult(); // 其他线程等待同一次提示的结果
            var result = AvPromptResult.Dismissed;
            try
            {
                // A throwing callback is logged and treated as Dismissed, the same as the user
                // declining.
                if (OnExtractBlocked?.Invoke() == true)
                    result = AvPromptResult.Continue;
            }
            catch (Exception ex) { Logger.Warn("[解压] 杀毒软件拦截提示失败: " + ex.Message); }
            finally
            {
                lock (_avPromptLock)
                {
                    // Clearing the gate under the lock lets the next block open a fresh prompt,
                    // while waiters already holding this gate still get this result.
                    if (result == AvPromptResult.Continue) _avPromptCount++; // 取消不消耗本轮提示次数
                    _avPromptGate = null;
                }
                gate.TrySetResult(result);
            }
            return result;
        }

        // 解压写入被拒时调用：返回 true = 用户选择继续重试；false = 结束本次安装。
        // 未设置时写入被拒按快路/慢路退避重试处理。
        public Func<bool> OnExtractBlocked { get; set; }

        /// <summary>
        /// Lists entries once, extracts them largest first on one or more workers, retries deferred
        /// entries on a slower pass, and returns a one-line timing summary. The first failure ends
        /// extraction with an exception.
        /// </summary>
        private string SafeExtract(string zipPath, string destDir, IProgress<InstallProgress> progress, CancellationToken ct, DiskConcurrencyProbe.Mode mode, bool verifyCrc)
        {
            char destSep = Path.DirectorySeparatorChar;
            string destFull = Path.GetFullPath(destDir + destSep);
            var zipSw = Stopwatch.StartNew();

            // When CRC is off, or TryRead gives null, every file is checked by written length
            // only.
            var crcIndex = verifyCrc ? ZipCrcIndex.TryRead(zipPath) : null;

            long totalBytes = 0;
            int totalFiles = 0;
            long[] sizes;
            string[] names;
            int[] order;
            // 一次 OpenRead 列出全部条目的名称与长度；解压顺序按长度从大到小。
            using (var index = ZipFile.OpenRead(zipPath))
            {
                // Directory entries have an empty Name, so totalFiles counts files only while
                // totalBytes sums every entry.
                int entryCount = index.Entries.Count;
                names = new string[entryCount];
                sizes = new long[entryCount];
                var list = new List<int>(entryCount);
                for (int i = 0; i < entryCount; i++)
                {
                    ZipArchiveEntry e = index.Entries[i];
                    names[i] = e.FullName;
                    sizes[i] = e.Length;
                    totalBytes += e.Length;
                    if (!string.IsNullOrEmpty(e.Name)) totalFiles++;
                    list.Add(i);
                }
                // Largest first keeps big files from starting last. Example: sizes [5, 900, 40] MB
                // give the order 900, 40, 5.
                list.Sort((a, b) => sizes[b].CompareTo(sizes[a]));
                order = list.ToArray();
            }

            int workers;
            switch (mode)
            {
                case DiskConcurrencyProbe.Mode.Parallel:
                    workers = Math.Min(MaxExtractWorkers, Math.Max(1, Environment.ProcessorCount));
                    break;
                default:
                    workers = 1;
                    break;
            }
            // With too few entries, parallel work is not used. Example: 4 workers and 6 entries
            // (fewer than 8) fall back to 1 worker.
            if (workers > 1 && order.Length < workers * 2) workers = 1;

            // 进度追踪（bytes + 文件数双计量）；worker 数随日志一起上报。
            var st = new ExtractState
            {
                TotalBytes = totalBytes,
                TotalFiles = totalFiles,
                Workers    = workers,
                Progress   = progress,
                Stage      = I18n.Get("Stage_Extract"),
            };

            // Keys are full folder paths compared case-insensitively, shared by all workers so
            // each folder is created once.
            var dirs = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            // Each extracting thread gets its own buffer on first use, so workers never share one.
            var buffers = new ThreadLocal<byte[]>(() => new byte[ExtractBufferSize], true);
            var deferred = new ConcurrentBag<(int i, Exception ex)>(); // 快路未写出、待慢路补写的条目

            try
            {
                if (workers <= 1)
                {
                    using (var archive = ZipFile.OpenRead(zipPath))
                    {
                        foreach (var idx in order)
                        {
                            ct.ThrowIfCancellationRequested();
                            if (!TryExtractFile(archive, idx, ExtractFastRetryAttempts, ExtractFastRetryBackoffSeconds, out Exception deferEx))
                                deferred.Add((idx, deferEx)); // 杀毒锁：先放行后续条目，慢路最终补写
                        }
                    }
                }
                else
                {
                    // 并行路：每 worker 起一个 ZipArchive，共享 destFull、dirs 与取号游标。
                    var cursor = new[] { -1 };
                    // The cursor is a one-element array so every worker lambda shares it.
                    // Interlocked.Increment from -1 hands out 0, 1, 2, and so on, once each.
                    var tasks = new Task[workers];
                    for (int w = 0; w < workers; w++)
                        tasks[w] = Task.Factory.StartNew(() =>
                        {
                            // Each worker opens its own ZipArchive because entry streams from one
                            // archive cannot be read on several threads.
                            using (var archive = ZipFile.OpenRead(zipPath))
                            {
                                while (true)
                                {
                                    ct.ThrowIfCancellationRequested();
                                    int cur = Interlocked.Increment(ref cursor[0]);
                                    if (cur >= order.Length) break;
                                    if (!TryExtractFile(archive, order[cur], ExtractFastRetryAttempts, ExtractFastRetryBackoffSeconds, out Exception deferEx))
                                        deferred.Add((order[cur], deferEx));
                                }
                            }
                        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);

                    // WaitAll returns only after every worker stops, then the first inner
                    // exception is rethrown on its own.
                    try { Task.WaitAll(tasks); }
                    catch (AggregateException ae) { throw ae.Flatten().InnerExceptions[0]; }
                }

                // ===== 慢路：写入被拒的条目逐条补写 =====
                if (!deferred.IsEmpty)
                {
                    // ConcurrentBag order is arbitrary, so deferred entries are retried in no
                    // particular size order.
                    var retry = deferred.ToArray();
                    Logger.Warn($"[解压] {retry.Length} 个文件写入被拒（疑似杀软实时扫描锁文件），进入补写慢速重试");
                    using (var archive = ZipFile.OpenRead(zipPath))
                    {
                        var fails = new List<(int i, Exception ex)>();
                        foreach (var item in retry)
                        {
                            ct.ThrowIfCancellationRequested();
                            if (!TryExtractFile(archive, item.i, ExtractSlowRetryAttempts, ExtractSlowRetryBackoffSeconds, out Exception fail))
                                fails.Add((item.i, fail));
                        }
                        // Only the first remaining failure is thrown, after every deferred entry
                        // has had its slow attempts.
                        if (fails.Count > 0) throw fails[0].ex; // 最后一级策略：仍失败则整体失败
                    }
                }
            }
            finally
            {
                // Each thread's 4 MiB buffer is released whether extraction succeeded or threw.
                buffers.Dispose();
            }

            // A forced report bypasses the throttle, so the last progress value and log line
            // reflect the final counts.
            st.Report(true);
            zipSw.Stop();
            double secTotal = zipSw.Elapsed.TotalSeconds;

            var sum = new System.Text.StringBuilder();
            sum.Append($"并发 {st.Workers} 路（判定 {mode}）");
            sum.Append($"，文件 {totalFiles} 个");
            sum.Append($"，写出 {st.DoneBytes / 1048576.0:F0} MB");
            sum.Append($"，解压耗时 {secTotal:F1}s");
            sum.Append($"，均速 {(st.DoneBytes / 1048576.0) / Math.Max(0.001, secTotal):F0} MB/s");
            if (crcIndex == null)
                sum.Append("，未取到 zip 中央目录→本次跳过 CRC");
            else
            {
                sum.Append($"，CRC 通过 {st.CrcChecked} 条");
                if (st.CrcSkipped > 0)
                    sum.Append($"（另有 {st.CrcSkipped} 条无索引，按长度校验）");
            }
            return sum.ToString();

            // 解出单个条目：目录只建目录；文件写盘并校验长度与 CRC32。
            // 返回 false 表示写入反复被拒（lastError 为最后一次异常），留给慢路补写；
            // 路径越界、长度或 CRC 不符直接抛出。
            bool TryExtractFile(ZipArchive archive, int i, int maxAttempts, int backoffSeconds, out Exception lastError)
            {
                // A local function, so it shares names, crcIndex, st, dirs, destFull and the
                // buffers with every worker.
                lastError = null;
                ZipArchiveEntry e = archive.Entries[i];
                string name = names[i];
                if (string.IsNullOrEmpty(e.Name)) // 目录条目
                {
                    string dirTarget = Path.GetFullPath(Path.Combine(destDir, name));
                    EnsureInside(destFull, dirTarget, name);
                    EnsureDir(dirs, dirTarget);
                    return true;
                }

                string target = Path.GetFullPath(Path.Combine(destDir, name));
                EnsureInside(destFull, target, name);
                EnsureDir(dirs, Path.GetDirectoryName(target));

                var crcExpect = default(ZipCrcIndex.Info);
                // The index is looked up by full entry name. When found, the expected length also
                // comes from the index; otherwise it comes from the archive entry.
                bool hasCrc = crcIndex != null && crcIndex.TryGetValue(name, out crcExpect);
                uint crcExpectedRaw = hasCrc ? crcExpect.Crc32 : 0;
                long lenExpect = hasCrc ? crcExpect.Size : e.Length;

                uint crcActual = 0;
                long written = 0;
                byte[] buf = buffers.Value;
                // 每次尝试前撤销上一次尝试计入的进度，循环结束时 crcActual/written 即最后一次尝试的结果。
                for (int attempt = 1; ; attempt++)
                {
                    crcActual = 0;
                    // Subtracts the bytes a previous failed attempt counted; on the first attempt
                    // written is 0 and this does nothing.
                    st.Add(-written);
                    written = 0;
                    try
                    {
                        // FileMode.Create truncates any partial file left by an earlier attempt,
                        // so each retry rewrites the file from the start of the entry.
                        using (Stream entryStream = e.Open())
                        using (var fs = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None,
                            bufferSize: ExtractBufferSize, options: FileOptions.SequentialScan))
                        {
                            int n;
                            while ((n = entryStream.Read(buf, 0, buf.Length)) > 0)
                            {
                                ct.ThrowIfCancellationRequested();
                                fs.Write(buf, 0, n);
                                // The CRC is computed over exactly the bytes written to disk,
                                // chained buffer by buffer.
                                if (hasCrc) crcActual = Crc32.Update(crcActual, buf, 0, n);
                                written += n;
                                st.Add(n);
                                st.Report(false);
                            }
                        }
                        break; // 写入成功
                    }
                    catch (Exception ex) when (IsTransientIo(ex))
                    {
                        lastError = ex;
                        // 设置了拦截提示：第一次失败先等 1s 重试，之后交给用户决定。
                        if (OnExtractBlocked != null)
                        {
                            // With a prompt handler set, maxAttempts and backoffSeconds are not
                            // used: the entry retries once after 1 s, then the user's answer
                            // decides. This path never returns false.
                            st.Add(-written); written = 0; // 撤销本次尝试已计进度
                            if (attempt == 1)
                            {
                                Logger.Warn($"[解压] 写入被拒绝，1s 后重试: {target}");
                                Thread.Sleep(TimeSpan.FromSeconds(1));
                                ct.ThrowIfCancellationRequested();
                                continue;
                            }
                            switch (AskToContinueAfterAvBlock())
                            {
                                case AvPromptResult.Continue:
                                    continue;
                                case AvPromptResult.Dismissed:
                                    throw new ExtractBlockedException(true, ex); // 用户关了提示：体面结束，不弹「安装失败」
                                default: // Exhausted
                                    throw new ExtractBlockedException(false, ex); // 提示次数用尽：按真失败报错
                            }
                        }
                        // Example on the fast path: failures on attempts 1 and 2 sleep 1 s and 2
                        // s. A failure on attempt 3 defers the entry to the slow pass.
                        if (attempt >= maxAttempts)
                        {
                            st.Add(-written); // 放弃本条目：撤销已计进度
                            return false;
                        }
                        Logger.Warn($"[解压] 写入被拒绝（第 {attempt}/{maxAttempts - 1} 次重试前），{attempt * backoffSeconds}s 后重试: {target}");
                        Thread.Sleep(attempt * backoffSeconds * 1000);
                        continue;
                    }
                }

                // The length check runs whether or not CRC is checked, so files without an index
                // entry still fail on a short or long write.
                if (written != lenExpect)
                    throw new InvalidDataException(I18n.Get("Pkg_CrcFail",
                        $"{name}（长度不符：期望 {lenExpect} 实际 {written}）"));
                if (hasCrc)
                {
                    if (crcActual != crcExpectedRaw)
                        throw new InvalidDataException(I18n.Get("Pkg_CrcFail",
                            $"{name}（期望 {Crc32.ToHex(crcExpectedRaw)} 实际 {Crc32.ToHex(crcActual)}）"));
                    Interlocked.Increment(ref st.CrcChecked);
                }
                else
                    Interlocked.Increment(ref st.CrcSkipped);
                // The file count rises only after the checks pass, so a failing entry never counts
                // toward the file percentage.
                Interlocked.Increment(ref st.DoneFiles);
                return true;
            }
        }

        /// <summary>
        /// Sorts backup subfolders newest first by creation time and deletes all but the first
        /// keep. The first deletion error is logged and stops the remaining deletions.
        /// </summary>
        private static void TryPruneBackups(string backupRoot, int keep)
        {
            try
            {
                if (!Directory.Exists(backupRoot)) return;
                var dirs = new DirectoryInfo(backupRoot).GetDirectories()
                    .OrderByDescending(d => d.CreationTimeUtc).ToArray();
                foreach (var old in dirs.Skip(keep))
                {
                    old.Delete(recursive: true);
                    Logger.Info("清理过期备份: " + old.Name);
                }
            }
            catch (Exception ex) { Logger.Warn("清理备份失败: " + ex.Message); }
        }
    }
}
