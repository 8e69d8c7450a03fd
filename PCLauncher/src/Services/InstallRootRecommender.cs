/*
 * Picks a drive for a new install and returns its root, a "<drive>:\Games\<channel>" path, the
 * measured write speed and the free space, or null when nothing fits. It counts the ready fixed
 * drives first, so the system drive stays a candidate only when it is the only such drive. It then
 * drops the drive that holds the root to be removed, probes each remaining drive's serial write
 * speed, and keeps only the fast drives if there are any. From what is left it takes the drive
 * with the most free space, and any exception is logged and gives null.
 */
using System;
using System.IO;
using System.Linq;

namespace PCLauncher.Services
{
    /// <summary>
    /// 推荐安装位置：
    ///  - 候选 = 固定磁盘且可用、不是系统盘(无第二块盘时系统盘兜底)、不是本游戏待删旧根所在盘
    ///  - 优先 SSD（顺序写 MB/s 实测 ≥300）；没有任何 SSD 才退而求候选里最好的盘(大概率 HDD)
    ///  - 同一档里挑剩余空间最大的
    ///  - 路径统一为 &lt;盘&gt;:\Games\&lt;渠道名&gt;\
    /// </summary>
    internal static class InstallRootRecommender
    {
        public const string GamesFolderName = "Games";

        public sealed class Recommendation
        {
            public string DriveRoot { get; init; } = ""; // "D:\"
            public string FullPath  { get; init; } = ""; // "D:\Games\<渠道名>"
            public bool   IsSsd     { get; init; }
            public double MBps      { get; init; }
            public long   FreeBytes { get; init; }
        }

        /// <summary>
        /// channelFolder = 渠道目录名（为空时用 "Game"）。
        /// excludeRoot = 本游戏待删除的旧根目录(可为空)，其盘符排除在候选之外。
        /// </summary>
        public static Recommendation? Recommend(string? excludeRoot, string? channelFolder)
        {
            try
            {
                string? excludeLetter = DriveLetter(excludeRoot);
                string  sysLetter     = DriveLetter(Environment.SystemDirectory) ?? "C";

                // ---- 1) 候选盘：固定+可用，剔除系统盘(单盘机留下唯一一块作兜底)、本游戏待删旧根所在盘 ----
                var candidates = new System.Collections.Generic.List<(DriveInfo drive, double? seq, bool isSsd)>();
                // usable counts every ready fixed drive, the excluded one included; so on a
                // machine with only C: and D:, where D: holds the old root, C: is dropped as the
                // system drive, D: as excluded, and Recommend returns null.
                int usable = 0;
                foreach (var d in DriveInfo.GetDrives())
                {
                    // A drive whose DriveType or IsReady throws is simply not counted, the same
                    // way the filter below skips it.
                    try { if (d.DriveType == DriveType.Fixed && d.IsReady) usable++; } catch { }
                }
                foreach (var d in DriveInfo.GetDrives())
                {
                    bool ok;
                    try { ok = d.DriveType == DriveType.Fixed && d.IsReady; } catch { ok = false; }
                    if (!ok) continue;
                    var letter = DriveLetter(d.Name);
                    if (letter == null) continue;
                    if (string.Equals(letter, sysLetter, StringComparison.OrdinalIgnoreCase) && usable > 1)
                        continue; // 系统盘：只有一块盘时作兜底保留，否则排除
                    if (excludeLetter != null && string.Equals(letter, excludeLetter, StringComparison.OrdinalIgnoreCase))
                        continue; // 本游戏旧版将被删除，不推荐回它所在的盘
                    double? mb = DiskConcurrencyProbe.GetSerialWriteMBps(d.Name);
                    // The 300 MB/s line decides the tier: for example, a probe of 450 puts the
                    // drive in the SSD tier, while 180, or a failed probe that gives null, leaves
                    // it out.
                    bool isSsd = mb != null && mb.Value >= DiskConcurrencyProbe.ParallelMinWriteMBps;
                    candidates.Add((d, mb, isSsd));
                }
                if (candidates.Count == 0) return null;

                // ---- 2) 优先 SSD：有 SSD 就只在 SSD 里挑；一块 SSD 都没有才用候选里全体 ----
                var pool = candidates.Where(c => c.isSsd).ToList();
                // When no drive reaches 300, every candidate competes, including drives whose
                // probe returned null, which are reported with MBps 0.
                if (pool.Count == 0)
                    pool = candidates;

                // ---- 3) 同一档里选剩余空间最大的 ----
                var best = pool.Select(c => (c.drive, c.seq, c.isSsd, free: FreeBytes(c.drive)))
                               .OrderByDescending(c => c.free).First();

                // best, chosen just above, is the pool entry with the most AvailableFreeSpace; a
                // drive whose free space can't be read counts as 0 and so loses, and ties keep
                // GetDrives order because OrderByDescending is stable.
                var rec = new Recommendation
                {
                    DriveRoot = best.drive.Name,
                    FullPath  = Path.Combine(best.drive.Name, GamesFolderName,
                                    string.IsNullOrWhiteSpace(channelFolder) ? "Game" : channelFolder!.Trim()),
                    IsSsd     = best.isSsd,
                    MBps      = best.seq ?? 0,
                    FreeBytes = best.free
                };
                // GB is integer division by 1024³, so 53,687,091,200 free bytes logs as 50 GB; any
                // pick outside the SSD tier is labelled HDD whatever its measured speed.
                Logger.Info($"[推荐位置] {rec.FullPath}（{(rec.IsSsd ? "SSD " + rec.MBps.ToString("F0") + " MB/s" : "HDD")}，剩余 {rec.FreeBytes / (1024 * 1024 * 1024)} GB，{candidates.Count} 个候选）");
                return rec;
            }
            catch (Exception ex)
            {
                Logger.Warn($"[推荐位置] 计算失败: {ex.Message}");
                return null;
            }
        }

        private static long FreeBytes(DriveInfo d)
        {
            try { return d.AvailableFreeSpace; } catch { return 0; }
        }

        // "D:\Games\x" / path -> "D"；解析失败返回 null
        private static string? DriveLetter(string? path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return null;
                // GetFullPath resolves relative input against the current directory first; for
                // example, "d:\Games\x" has root "d:\" and gives "D", while a UNC root such as
                // "\\server\share" has no ':' at index 1 and gives null.
                var root = Path.GetPathRoot(Path.GetFullPath(path));
                if (string.IsNullOrEmpty(root) || root.Length < 2 || root[1] != ':') return null;
                return char.ToUpperInvariant(root[0]).ToString();
            }
            catch { return null; }
        }
    }
}
