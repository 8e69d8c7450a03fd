/*
 * Measures how fast a local drive writes and turns that figure into a single- or multi-threaded
 * extraction choice, caching one record per drive letter in a JSON file under local application
 * data. Decide and GetSerialWriteMBps follow the same path: map the directory to a drive key with
 * RootOf, load the cache, and reuse a record younger than 90 days. Otherwise they run Probe, store
 * the new record and save the whole file. Probe writes real files in a temporary folder at the
 * drive root through Measure and WriteOne, then deletes the folder. Both entry points share the
 * one cache file, so a probe made for one serves the other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace PCLauncher.Services;

/// <summary>
/// 磁盘并发探测。解压前先在目标盘上实测写入吞吐：
/// 顺序写 64 MB（含 FlushFileBuffers）≥ 300 MB/s → parallel，否则 → single。
/// 并发 4 路吞吐与并发/顺序比只作诊断记录，不参与判定。结果按盘符缓存 90 天。
/// </summary>
internal static class DiskConcurrencyProbe
{
    internal enum Mode { Single, Parallel }

    // ------------------------------------------------------------ 判据
    // 只看绝对吞吐：顺序写（64 MB，最后做 fsync/FlushFileBuffers）≥ 300 MB/s → parallel。
    internal const double ParallelMinWriteMBps = 300.0;
    /// <summary>
    /// The serial phase is 64 writes of the 1 MB chunk into one file, flushed before timing stops;
    /// the threshold above is also what DownloadCacheResolver uses to call an install drive fast.
    /// </summary>
    private const int SerialSampleBytes = 67108864;     // 64 MB
    // 并发测量：4 流，每流 16 MB
    private const int ParallelStreams = 4;
    /// <summary>
    /// Four streams of 16 MB total 64 MB, the same amount as the serial sample, so both rates cover
    /// equal data.
    /// </summary>
    private const int ParallelStreamBytes = 16 * 1024 * 1024;
    // 探测点是目标目录所在的本地盘；每盘结果缓存（版本 2）。
    private const int CacheVersion = 2; // 版本不符的旧缓存自动失效重测
    /// <summary>
    /// Age is taken from the record's UTC ProbedAt with a strict less-than, so a record exactly 90
    /// days old counts as expired.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromDays(90);
    private static readonly string CachePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PCLauncher", "disk_probe.json");

    /// <summary>
    /// 返回本次解压应使用的并发模式。<paramref name="setting"/> 来自 manifest：
    /// "single" / "parallel" / 其它（含 "auto" 或缺省）。
    /// 强制值完全跳过探测（不落缓存、不耗 I/O）。
    /// </summary>
    public static Mode Decide(string targetDir, string setting, out string note)
    {
        // A null or blank setting becomes empty and falls through to auto; the match ignores case
        // and surrounding spaces, so " Parallel " forces parallel.
        var forced = (setting ?? "").Trim().ToLowerInvariant();
        if (forced == "single") { note = "配置 extractConcurrency=single，强制单线程解压"; return Mode.Single; }
        if (forced == "parallel") { note = "配置 extractConcurrency=parallel，强制并行解压（跳过磁盘探测）"; return Mode.Parallel; }

        // A null root covers blank paths, UNC paths and paths without a drive letter; such targets
        // are never probed.
        var root = RootOf(targetDir);
        if (root == null)
        {
            note = "无法识别目标盘符（或为网络路径），按单线程解压";
            return Mode.Single;
        }

        // The cache is reread from disk on every call, so a record written by GetSerialWriteMBps
        // is visible here.
        var cache = LoadCache();
        // A stored Mode is used as is and not rechecked against the current threshold, so changing
        // ParallelMinWriteMBps only affects drives probed afterwards.
        if (cache.Drives.TryGetValue(root, out var rec) && DateTimeOffset.UtcNow - rec.ProbedAt < CacheTtl)
        {
            var cachedMode = ToMode(rec.Mode);
            note = $"{root} 命中探测缓存（{rec.ProbedAt:yyyy-MM-dd}）：顺序写 {rec.SerialMBps:F0} MB/s、" +
                   $"并发 {rec.ParallelMBps:F0} MB/s（比 {rec.Ratio:F2}）→ {cachedMode}";
            Logger.Info($"[磁盘探测] {note}");
            return cachedMode;
        }

        try
        {
            // Any failure in Probe, such as a missing drive root or a refused write, lands in the
            // catch and yields Single; nothing is cached then, so the next call probes again.
            var fresh = Probe(targetDir);
            cache.Drives[root] = fresh;
            // SaveCache swallows its own errors, so a cache that cannot be written still leaves
            // this call's result in effect.
            SaveCache(cache);
            var mode = ToMode(fresh.Mode);
            note = $"{root} 实测：顺序写 {fresh.SerialMBps:F0} MB/s（判定阈值 ≥ {ParallelMinWriteMBps:F0} MB/s）" +
                   $"；参考并发 4 路 {fresh.ParallelMBps:F0} MB/s（比 {fresh.Ratio:F2}，仅诊断）" +
                   $" → {mode}";
            Logger.Info($"[磁盘探测] {note}");
            return mode;
        }
        catch (Exception ex)
        {
            note = $"磁盘探测失败，按单线程解压：{ex.GetType().Name} {ex.Message}";
            Logger.Warn($"[磁盘探测] {note}");
            return Mode.Single;
        }
    }

    /// <summary>
    /// 读目标目录所在盘的**最近一次顺序写实测 MB/s**（缓存 90 天 TTL，过期自动重测），
    /// 给下载缓存盘选择（<see cref="DownloadCacheResolver"/>）用——和解压决策共用同一份探测缓存。
    /// 探测失败返回 null（调用方回退到"不用缓存盘"）。
    /// </summary>
    internal static double? GetSerialWriteMBps(string dir)
    {
        var root = RootOf(dir);
        if (root == null) return null;

        var cache = LoadCache();
        // Only the serial figure is returned here; the cached Mode is ignored.
        if (cache.Drives.TryGetValue(root, out var rec) && DateTimeOffset.UtcNow - rec.ProbedAt < CacheTtl)
            return rec.SerialMBps;

        try
        {
            // Probe still measures both phases, so the stored record is complete for later Decide
            // calls on the same drive.
            var fresh = Probe(dir);
            cache.Drives[root] = fresh;
            SaveCache(cache);
            Logger.Info($"[磁盘探测] {root} 实测：顺序写 {fresh.SerialMBps:F0} MB/s、并发 4 路 {fresh.ParallelMBps:F0} MB/s");
            return fresh.SerialMBps;
        }
        catch (Exception ex)
        {
            Logger.Warn($"[磁盘探测] {root} 探测失败: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Any value other than parallel, including null or an unexpected string, maps to Single.
    /// </summary>
    private static Mode ToMode(string s) =>
        string.Equals(s, "parallel", StringComparison.OrdinalIgnoreCase) ? Mode.Parallel : Mode.Single;

    // ------------------------------------------------------------ 实测（写真文件，排除 OS 缓存幻象）

    private static DriveRec Probe(string targetDir)
    {
        var root = RootOf(targetDir);
        // 探测目录是目标盘根目录，且必须已存在；调用方已排除网络路径。
        var probeDir = string.IsNullOrEmpty(root) ? targetDir : root + "\\";
        if (!Directory.Exists(probeDir)) throw new DirectoryNotFoundException(probeDir);

        // The random 8-character suffix keeps two probes on the same drive from sharing a folder.
        var sub = Path.Combine(probeDir, "_diskspeed_" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(sub);
        // This stopwatch spans both phases and ends up in UsedMilliseconds.
        var sw = Stopwatch.StartNew();
        try
        {
            // One 1 MB buffer is shared by every write in both phases; it is only read, so the
            // concurrent streams can share it.
            var chunk = new byte[1 << 20];
            // The fixed seed gives the same incompressible content on every run.
            new Random(20260922).NextBytes(chunk);     // 随机数据，压缩盘也得真写

            // 顺序写 64 MB：带 FlushFileBuffers，计入 fsync 成本
            var serial = Measure(sub, "s", streams: 1, bytesPerStream: SerialSampleBytes, chunk);
            // 并发 4 路，每流 16 MB
            var parallel = Measure(sub, "p", ParallelStreams, bytesPerStream: ParallelStreamBytes, chunk);

            // The ratio is stored as 0 when the serial rate is 1 MB/s or lower; otherwise, for
            // example, 400 MB/s serial and 600 MB/s parallel give 1.5.
            var ratio = serial > 1.0 ? parallel / serial : 0;
            // Only the serial rate decides: 299.9 MB/s gives single even if the parallel rate is
            // far higher.
            var mode = serial >= ParallelMinWriteMBps ? "parallel" : "single";
            return new DriveRec
            {
                Mode = mode,
                SerialMBps = Math.Round(serial, 1),
                ParallelMBps = Math.Round(parallel, 1),
                Ratio = Math.Round(ratio, 3),
                ProbedAt = DateTimeOffset.UtcNow,
                UsedMilliseconds = (long)sw.Elapsed.TotalMilliseconds,
            };
        }
        finally
        {
            // Deletion runs whether or not measuring threw, and its own errors are dropped so they
            // cannot replace the probe's result or exception.
            try { Directory.Delete(sub, true); } catch { }
        }
    }

    /// <summary>写 streams 个文件（每文件 bytesPerStream 字节）：FileStream + Flush(true)=FlushFileBuffers；返回 MB/s。</summary>
    private static double Measure(string dir, string tag, int streams, long bytesPerStream, byte[] chunk)
    {
        // Bytes per stream are rounded down to whole chunks, with at least one: 16 MB over 1 MB
        // chunks gives 16 writes, and a size below one chunk still writes one.
        var timesPerStream = (int)Math.Max(1, bytesPerStream / chunk.Length);
        // totalBytes counts what is actually written, not the requested size, so rounding cannot
        // skew the rate.
        var totalBytes = (long)timesPerStream * chunk.Length * streams;
        var tasks = new Task[streams];
        var sw = Stopwatch.StartNew();
        for (var i = 0; i < streams; i++)
        {
            var path = Path.Combine(dir, $"{tag}{i}.bin");
            // LongRunning gives each stream its own thread, so the four parallel streams overlap
            // instead of waiting for pool threads.
            tasks[i] = Task.Factory.StartNew(() => WriteOne(path, chunk, timesPerStream),
                CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }
        // A failed write is rethrown as an AggregateException, which propagates through Probe to
        // the callers' catch blocks.
        Task.WaitAll(tasks);
        sw.Stop();
        // The rate is in MiB per second, and the floor on elapsed time prevents division by zero;
        // 64 MiB in 0.2 s gives 320 MB/s.
        return totalBytes / (1024.0 * 1024.0) / Math.Max(sw.Elapsed.TotalSeconds, 0.000001);
    }

    private static void WriteOne(string path, byte[] chunk, int times)
    {
        // 1 MB 缓冲、SequentialScan
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write,
            FileShare.None, bufferSize: 1 << 20, FileOptions.SequentialScan);
        // The FileStream buffer matches the 1 MB chunk size, so each pass hands one whole chunk to
        // the file.
        for (var i = 0; i < times; i++) fs.Write(chunk, 0, chunk.Length);
        fs.Flush(true); // FlushFileBuffers：系统缓存刷到介质，测的是真盘
    }

    // ------------------------------------------------------------ 缓存

    /// <summary>
    /// Drives 表键 = 目标目录所在**盘符根**（如 "D:"），每盘独立探测、独立缓存。
    /// 版本不符的缓存文件整体作废。
    /// </summary>
    internal sealed class CacheFile
    {
        [System.Text.Json.Serialization.JsonPropertyName("version")]
        public int Version { get; set; } = CacheVersion;
        [System.Text.Json.Serialization.JsonPropertyName("drives")]
        public Dictionary<string, DriveRec> Drives { get; set; } = new();
    }

    /// <summary>
    /// One probe result per drive; Mode is stored as lowercase text and read back through ToMode.
    /// </summary>
    internal sealed class DriveRec
    {
        [System.Text.Json.Serialization.JsonPropertyName("mode")]
        public string Mode { get; set; } = "single";
        [System.Text.Json.Serialization.JsonPropertyName("serialMBps")]
        public double SerialMBps { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("parallelMBps")]
        public double ParallelMBps { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("ratio")]
        public double Ratio { get; set; }
        /// <summary>
        /// ProbedAt is in UTC and drives the 90-day expiry in both entry points.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("probedAt")]
        public DateTimeOffset ProbedAt { get; set; }
        // 探测总耗时（毫秒）
        [System.Text.Json.Serialization.JsonPropertyName("usedMs")]
        public long UsedMilliseconds { get; set; }
    }

    private static CacheFile LoadCache()
    {
        try
        {
            if (!File.Exists(CachePath)) return new CacheFile();
            var cache = System.Text.Json.JsonSerializer.Deserialize<CacheFile>(File.ReadAllText(CachePath));
            // A missing file, unreadable JSON, a null drives table or another version all yield an
            // empty cache, which forces a fresh probe on every drive.
            return cache?.Drives != null && cache.Version == CacheVersion ? cache : new CacheFile();
        }
        catch (Exception ex)
        {
            Logger.Warn($"读取磁盘探测缓存失败，重新探测: {ex.Message}");
            return new CacheFile();
        }
    }

    private static void SaveCache(CacheFile cache)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
            var opts = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
            // The whole table is written as indented JSON, replacing the previous file contents.
            File.WriteAllText(CachePath, System.Text.Json.JsonSerializer.Serialize(cache, opts));
        }
        catch (Exception ex)
        {
            Logger.Warn($"写入磁盘探测缓存失败（不影响本次安装）: {ex.Message}");
        }
    }

    /// <summary>
    /// 取目标目录的驱动器盘符根，如 "D:\work\PCLauncher" → "D:"；拿来做探测缓存的键。
    /// UNC/无法确定返回 null（探测点绝不触达网络路径）。
    /// </summary>
    private static string? RootOf(string dir)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(dir)) return null;
            var full = Path.GetFullPath(dir);
            if (full.StartsWith(@"\\", StringComparison.Ordinal)) return null; // UNC 不碰
            var root = Path.GetPathRoot(full);                                 // "D:\"
            // Anything without a letter-colon root yields null, as does any exception from a
            // malformed path.
            if (string.IsNullOrEmpty(root) || root.Length < 2 || root[1] != ':') return null;
            // A relative path is first resolved against the current directory; D:\work\PCLauncher
            // gives root D:\ and key D:.
            return root.Substring(0, 2).ToUpperInvariant();
        }
        catch { return null; }
    }
}
