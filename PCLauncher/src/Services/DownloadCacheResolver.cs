/*
 * Chooses the folder a package download should go to, using another fixed drive only when the
 * install drive writes slowly. Resolve checks, in order, for a file to resume, then a configured
 * folder, then the install drive's speed, and then the other drives. Speeds come from
 * DiskConcurrencyProbe.GetSerialWriteMBps, so each drive is probed at most once per 90-day cache
 * period. Candidates are screened by free space with a 10% margin and by a real write test. The
 * choice comes back as a Decision carrying a readable reason.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PCLauncher.Services
{
    /// <summary>
    /// 下载缓存盘选择：安装盘顺序写较慢（机械盘）时，把下载写到别的固定盘
    /// （空间足够、可写、顺序写够快的盘中最快者），避免下载与解压抢同一块盘。
    /// 任何候选不合格时回退下载到安装盘。
    /// </summary>
    internal static class DownloadCacheResolver
    {
        /// <summary>缓存目录根名：候选盘上固定为 &lt;盘&gt;:\PCLauncher_cache\&lt;channelKey&gt;\。</summary>
        private const string CacheRootName = "PCLauncher_cache";

        /// <summary>候选盘顺序写最低门槛 60 MB/s。</summary>
        private const double MinCandidateMBps = 60.0;

        /// <summary>
        /// 选下载目录。顺序：① 任一盘已有下载文件（.zip 或 .partial）→ 直接沿用那个盘（续传）；
        /// ② 探测安装盘顺序写 — ≥300 MB/s（SSD）或未知 → 下载在安装盘；
        /// ③ 机械盘 → 其它固定盘中空间≥1.1×包大小、可写、速度≥60 MB/s 的盘中最快者；
        /// ④ 无合格候选 → 安装盘兜底。
        /// 测速结果来自 DiskConcurrencyProbe 的落盘缓存（90 天 TTL）。<paramref name="forcedDir"/> 非空 = 配置
        /// downloadCacheDir=&lt;path&gt; 强制指定（盘不存在/不可写/空间不足 → 回退自动选择）。
        /// </summary>
        public static Decision Resolve(string installRoot, string channelKey, long packageSize,
            string? forcedDir, string keepPartialName, string keepZipName)
        {
            // Install-drive downloads always go to _download under the install root, while other
            // drives use PCLauncher_cache\channelKey at their root.
            var rootDownload = Path.Combine(installRoot, "_download");
            // For a UNC install root this is null; the speed probe then returns null too, so the
            // download stays under the install root.
            var installDrive = DriveRoot(installRoot);

            // ① 已有下载文件 → 沿用（续传）
            var existing = FindResumable(rootDownload, channelKey, keepPartialName, keepZipName, packageSize);
            if (existing != null)
            {
                // A resumable file on the install drive counts as no cache disk, even when it sits
                // under PCLauncher_cache there; a file on any other drive does count.
                var existingDrive = DriveRoot(existing);
                var isCache = existingDrive != null && !string.Equals(existingDrive, installDrive, StringComparison.OrdinalIgnoreCase);
                return new Decision
                {
                    DownloadDir = Path.GetDirectoryName(existing)!,
                    UseCacheDisk = isCache,
                    Reason = $"发现已有下载文件 {existing}，沿用该盘续传",
                };
            }

            // Resuming is checked first, so an existing file is reused even when the size is
            // unknown; without a size no space test is possible, so the install drive is used.
            if (packageSize <= 0)
            {
                return new Decision { DownloadDir = rootDownload, UseCacheDisk = false,
                    Reason = "包大小未知，跳过缓存盘选择，下载到安装盘" };
            }
            var need = packageSize;

            // 配置强制指定
            if (!string.IsNullOrWhiteSpace(forcedDir))
            {
                // Slashes are normalised and %LOCALAPPDATA% expanded before channelKey is
                // appended, so C:/dl becomes C:\dl\channelKey.
                var forced = Path.Combine(ExpandPath(forcedDir.Trim()), channelKey);
                var forcedD = DriveRoot(forced);
                // The forced folder needs 1.1 times the package size free and must pass the write
                // test; IsWritable removes the folder again if it created it.
                if (forcedD != null && HasEnoughSpace(forcedD, need) && IsWritable(forced))
                    return new Decision { DownloadDir = forced,
                        UseCacheDisk = !string.Equals(forcedD, installDrive, StringComparison.OrdinalIgnoreCase),
                        Reason = $"配置 downloadCacheDir 强制指定：{forced}" };
                Logger.Warn($"[缓存盘] 配置的 downloadCacheDir={forcedDir} 不可用（空间不足/不可写/盘不存在），回退自动选择");
            }

            // ② 安装盘顺序写（带 90 天 TTL 的探测缓存）
            var installMBps = DiskConcurrencyProbe.GetSerialWriteMBps(installRoot);
            // 门槛与解压侧相同（300 MB/s）：达到即视为 SSD，下载在安装盘
            var installIsSsdFast = (installMBps ?? 0) >= DiskConcurrencyProbe.ParallelMinWriteMBps;
            // An unknown speed is treated like a fast drive, so no cache disk is chosen; a drive
            // measured at 120 MB/s falls below 300 and moves on to the candidate search.
            if (!installMBps.HasValue || installIsSsdFast)
            {
                return new Decision { DownloadDir = rootDownload, UseCacheDisk = false,
                    Reason = installMBps.HasValue
                        ? $"安装盘 {installDrive} 顺序写 {installMBps:F0} MB/s（SSD），无需缓存盘"
                        : $"安装盘 {installDrive} 探测失败，按现状下载到安装盘" };
            }

            // ③ 机械盘 → 候选盘测速。规则：必须是就绪的固定盘（Fixed）；不得是安装盘；
            // 剩余空间 ≥ 包大小*1.1、可写、实测顺序写 ≥ 60 MB/s → 取最快者。
            var candidates = new List<(string DownloadDir, double MBps)>();
            // A failure inside one drive's checks is logged and skips only that drive.
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
                    var letter = drive.Name;                                       // "D:\"
                    // drive.Name looks like D:\; trimming the backslash matches the D: form of
                    // installDrive.
                    if (string.Equals(letter.TrimEnd('\\'), installDrive, StringComparison.OrdinalIgnoreCase)) continue;
                    var candidateDir = Path.Combine(letter, CacheRootName, channelKey);
                    // Space is checked before the write test, so a drive short of space is never
                    // written to or probed.
                    if (!HasEnoughSpace(letter, need)) continue;                   // 必须空间 ≥ 包大小*1.1
                    if (!IsWritable(candidateDir)) continue;                       // 必须可写（真测 Create/Delete）
                    // Unless a fresh cached figure exists, this runs a full probe that writes 128
                    // MB to the candidate drive.
                    var mb = DiskConcurrencyProbe.GetSerialWriteMBps(candidateDir);
                    if (mb.HasValue && mb.Value >= MinCandidateMBps)
                        candidates.Add((candidateDir, mb.Value));                  // 速度 ≥ 60 MB/s 进候选
                    else
                        Logger.Info($"[缓存盘] 候选 {letter.TrimEnd('\\')} 不可用（速度 {(mb.HasValue ? $"{mb.Value:F0}" : "探测失败")} MB/s，低于 {MinCandidateMBps:F0}）");
                }
                catch (Exception ex) { Logger.Warn($"[缓存盘] 候选盘 {drive.Name} 检查失败: {ex.Message}"); }
            }

            // With no candidates, FirstOrDefault yields a default tuple whose DownloadDir is null;
            // among equal speeds the first drive enumerated wins, because the ordering is stable.
            var best = candidates.OrderByDescending(c => c.MBps).FirstOrDefault();
            if (best.DownloadDir != null)
            {
                return new Decision { DownloadDir = best.DownloadDir, UseCacheDisk = true,
                    Reason = $"安装盘 {installDrive} 顺序写 {installMBps:F0} MB/s（机械盘），" +
                             $"缓存选 {best.DownloadDir}（{best.MBps:F0} MB/s，{candidates.Count} 个候选）" };
            }

            // ④ 无合格候选 → 安装盘（现状）
            return new Decision { DownloadDir = rootDownload, UseCacheDisk = false,
                Reason = $"无合格缓存盘（安装盘 {installDrive} 机械盘 {installMBps:F0} MB/s），回退下载到安装盘" };
        }

        /// <summary>在安装盘下载目录与各固定盘的缓存目录里找已有的 zip / partial：
        /// 所在盘剩余空间足以补完（或包大小未知）→ 返回该文件绝对路径供续传；
        /// 空间不足 → 删除该文件，继续找下一个。</summary>
        private static string? FindResumable(string installDir, string channelKey, string partialName,
            string zipName, long packageSize)
        {
            // The first usable file wins, so a file in the install drive's _download beats any
            // copy on a cache drive.
            foreach (var dir in EnumerateCandidateDirs(installDir, channelKey))
            {
                // zip 优先于 partial
                foreach (var candidateName in new[] { zipName, partialName })
                {
                    var p = Path.Combine(dir, candidateName);
                    if (!File.Exists(p)) continue;
                    try
                    {
                        var pd = DriveRoot(p); if (pd == null) continue;
                        if (packageSize <= 0) return p; // 包大小未知 → 不判断空间，直接沿用
                        var have = new FileInfo(p).Length;
                        // Only the missing bytes need room: a 10 GB package with 4 GB already
                        // present needs 6 GB × 1.1 = 6.6 GB free; a file at or above the package
                        // size needs zero.
                        var wantMore = Math.Max(0L, packageSize - have);
                        if (HasEnoughSpace(pd, wantMore)) return p;
                        // 空间不足 → 删除残留文件
                        Logger.Warn($"[缓存盘] {p} 所在盘剩余空间不足以补完（需 {wantMore / (1024 * 1024)} MB），删除残留");
                        // After a deletion, the partial name in the same folder is still checked,
                        // then the next folder.
                        File.Delete(p);
                    }
                    catch (Exception ex) { Logger.Warn($"[缓存盘] 检查已有下载文件失败: {p} — {ex.Message}"); }
                }
            }
            return null;
        }

        /// <summary>候选：安装盘下载目录 + 各就绪固定盘上这个 channel 的 PCLauncher_cache 目录。</summary>
        private static IEnumerable<string> EnumerateCandidateDirs(string installDir, string channelKey)
        {
            yield return installDir;
            foreach (var d in DriveInfo.GetDrives())
            {
                // A drive whose type or readiness cannot be read is skipped instead of ending the
                // enumeration.
                bool ready = false; try { ready = d.DriveType == DriveType.Fixed && d.IsReady; } catch { /* 不可读 */ }
                if (ready) yield return Path.Combine(d.Name, CacheRootName, channelKey);
            }
        }

        /// <summary>剩余空间 ≥ need * 1.1；无法识别盘符时返回 false。</summary>
        private static bool HasEnoughSpace(string dirOrRoot, long need)
        {
            try
            {
                var root = DriveRoot(dirOrRoot);
                if (root == null) return false;
                // For example, a need of 2 GB requires at least 2.2 GB available to the current
                // user.
                return new DriveInfo(root).AvailableFreeSpace >= (long)(need * 1.1);
            }
            catch { return false; }
        }

        /// <summary>可写性直测（不查只读属性）：建 .write_test_&lt;8hex&gt; 1 MB → 删 → 返回成功。
        /// 目录本身不存在也测（要先 CreateDirectory，测完删掉自己建的目录）。</summary>
        private static bool IsWritable(string dir)
        {
            // existed decides cleanup: only a folder this call created is removed afterwards.
            var existed = Directory.Exists(dir);
            try
            {
                Directory.CreateDirectory(dir);
                var probe = Path.Combine(dir, ".write_test_" + Guid.NewGuid().ToString("N").Substring(0, 8));
                var buf = new byte[1 << 20];
                // A real 1 MB file is written, so a refused write surfaces here and not halfway
                // through the download.
                File.WriteAllBytes(probe, buf);
                File.Delete(probe);
                // Only the leaf folder is removed; parents created along the way, such as
                // PCLauncher_cache, remain.
                if (!existed) { try { Directory.Delete(dir, false); } catch { /* 只有自己建的空目录可清；非空不碰 */ } }
                return true;
            }
            catch (Exception ex)
            {
                // Deletion is recursive here because a failure may have left the test file behind.
                if (!existed) { try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { /* 清理失败正常 */ } }
                Logger.Info($"[缓存盘] {dir} 不可写: {ex.Message}");
                return false;
            }
        }

        /// <summary>目录 → 盘符根（"D:\..." → "D:"）。<b>UNC 一律返回 null</b>（缓存选择遇未知/网络路径
        /// → 不用缓存盘，下载回安装盘）。</summary>
        private static string? DriveRoot(string dir)
        {
            try
            {
                var full = Path.GetFullPath(dir);
                if (full.StartsWith(@"\\", StringComparison.Ordinal)) return null;   // UNC
                var root = Path.GetPathRoot(full);
                if (string.IsNullOrEmpty(root) || root.Length < 2 || root[1] != ':') return null;
                // For a drive path this gives the same D: form that DiskConcurrencyProbe uses, so
                // both classes key drives alike.
                return root.TrimEnd('\\').ToUpperInvariant();
            }
            catch { return null; }
        }

        /// <summary>替换 %LOCALAPPDATA%；反斜杠和正斜杠都能吃。</summary>
        private static string ExpandPath(string raw)
        {
            var s = raw.Replace('/', Path.DirectorySeparatorChar);
            var idx = s.IndexOf("%LOCALAPPDATA%", StringComparison.OrdinalIgnoreCase);
            // 14 is the length of %LOCALAPPDATA%; only the first occurrence is replaced, and other
            // environment variables stay as typed.
            if (idx >= 0) s = s.Substring(0, idx) + Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + s.Substring(idx + 14);
            return s;
        }

        public sealed class Decision
        {
            /// <summary>本次下载目录的绝对路径。</summary>
            public string DownloadDir { get; init; } = "";
            /// <summary>是否是「缓存盘」（≠安装盘）。</summary>
            public bool UseCacheDisk { get; init; }
            /// <summary>
            /// Every return path in Resolve sets this to name the rule that picked the folder.
            /// </summary>
            public string Reason { get; init; } = "";
        }
    }
}
