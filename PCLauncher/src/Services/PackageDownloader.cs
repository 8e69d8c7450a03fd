/*
 * Streams an HTTP file to disk, resuming from any partial file already at the destination.
 * DownloadAsync settles the request first. It sends a Range from the existing length; on 416 it
 * either accepts the local file as complete or deletes it and asks again without Range, and a 200
 * reply to a ranged request restarts from zero. WriteDownloadAsync then copies the body in 1 MB
 * blocks, feeding each block into an optional SHA-256, pacing reads against a live speed limit,
 * asking FreeSpaceGuard about disk space and throttling progress reports. ComputedSha256 is reset
 * on each call, so it reflects only the most recent one.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using PCLauncher.Models;

namespace PCLauncher.Services
{
    /// <summary>
    /// 带进度回调、可取消、支持断点续传的下载器。
    /// 续传：本地已有部分文件则发 Range: bytes=existing-，返回 206 则续写；返回 200（服务器不支持）则重下；
    /// 返回 416 时若本地长度等于远端总长则视为完整跳过，否则删掉残留从头重下。
    /// </summary>
    public sealed class PackageDownloader : IPackageDownloader
    {
        /// <summary>
        /// Used for every request; the instance is passed in, and this class never disposes it.
        /// </summary>
        private readonly HttpClient _http;
        private const int BufferSize = 1024 * 1024; // 1MB 缓冲

        /// <summary>
        /// 是否在下载流里顺便算一遍 SHA-256（默认开）。
        /// 关闭时不算，<see cref="ComputedSha256"/> 保持 null。
        /// </summary>
        public bool ComputeSha256 { get; set; } = true;

        /// <summary>
        /// 最近一次 <see cref="DownloadAsync"/> 算出的 SHA-256（小写十六进制 64 位）。
        /// 每次开始 Download 复位为 null；null 表示本次没算出来（关了开关 / 续传但前缀读取失败 /
        /// 本地已完整但复算失败 / 抛异常结束）。调用方一律当 null 处理、回落到自己整包重算。
        /// </summary>
        public string ComputedSha256 { get; private set; }

        /// <summary>下载限速（字节/秒，0=不限）；<see cref="ResolveMaxBytesPerSecond"/> 非空时以它为准。</summary>
        public long MaxBytesPerSecond { get; set; }

        /// <summary>每次读块后动态取限速值的回调（可空），用于限速热生效。</summary>
        public Func<long> ResolveMaxBytesPerSecond { get; set; }

        /// <summary>磁盘余量检查回调（可空）：参数为已下载字节数，返回 false 时中止下载。</summary>
        public Func<long, bool> FreeSpaceGuard { get; set; }

        public PackageDownloader(HttpClient http) { _http = http; }

        public async Task DownloadAsync(string url, string destPath,
            IProgress<DownloadProgress> progress, CancellationToken ct,
            long expectedTotalBytes = 0)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destPath));
            ComputedSha256 = null;      // 复位：这次可能拿不到 / 关了开关
            // existing：磁盘已有文件长度（供 Range header 用）
            long existing = 0;
            if (File.Exists(destPath))
            {
                // The on-disk length is the resume offset: a 600-byte partial file sends Range:
                // bytes=600-.
                existing = new FileInfo(destPath).Length;
                Logger.Info(string.Format("发现未完成下载 {0} 字节，尝试断点续传", existing));
            }

            HttpResponseMessage resp = null;
            try
            {
                // The loop runs at most twice. The first pass sends Range; a second pass, without
                // Range, follows only after a 416 whose local file didn't match the remote size,
                // and by then existing is 0, so the 416 branch can't be taken again.
                while (true)
                {
                    // Disposes the 416 response from the previous pass before sending again.
                    resp?.Dispose();
                    using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        // 仅当磁盘有部分残留时才发 Range header；首次下载不带 Range
                        if (existing > 0)
                        {
                            req.Headers.Range = new RangeHeaderValue(existing, null);
                        }
                        // ResponseHeadersRead returns as soon as the headers arrive, so the body
                        // is streamed rather than buffered in memory.
                        resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                        if (existing > 0 && resp.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
                        {
                            // 416：本地残留长度不小于远端总长。
                            // Content-Range: bytes */{total} 给出远端总长，取不到时退回 ContentLength / 期望长度。
                            long? total = resp.Content.Headers.ContentRange?.Length
                                       ?? resp.Content.Headers.ContentLength
                                       ?? (expectedTotalBytes > 0 ? expectedTotalBytes : (long?)null);
                            if (total is long tot && tot > 0 && existing == tot)
                            {
                                // 本地文件长度已等于远端 → 视为完整跳过；开了开关就整包复算一次 SHA256 供安装阶段复用。
                                Logger.Info(string.Format("断点续传 416 但本地已完整（{0} 字节），跳过重下", existing));
                                if (ComputeSha256)
                                {
                                    try
                                    {
                                        ComputedSha256 = await HashFileAsync(destPath, ct);
                                        Logger.Info("本地包整包复算 SHA256=" + ComputedSha256 + "（安装阶段直接复用）");
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Warn("本地包复算 SHA256 失败（安装阶段会整包重算）: " + ex.Message);
                                    }
                                }
                                // progress is called without a null check here and below, so
                                // callers must pass one.
                                progress.Report(new DownloadProgress { BytesReceived = existing, TotalBytes = tot, BytesPerSecond = 0 });
                                return;
                            }
                            Logger.Warn(string.Format("断点续传 416（本地 {0} 字节超出远端），从头重新下载", existing));
                            try { File.Delete(destPath); }
                            catch (Exception del) { Logger.Warn("删除残留失败: " + del.Message); }
                            existing = 0;   // 下一轮不带 Range 重发
                            continue;
                        }
                        break;
                    }
                }

                // Only 206 means the server honoured the Range; any other reply is written from
                // byte 0.
                bool append = (resp.StatusCode == System.Net.HttpStatusCode.PartialContent);
                if (!append && existing > 0)
                {
                    Logger.Warn("服务器不支持断点续传，从头重新下载");
                    existing = 0;
                }
                // Checked after the 206 decision, so error codes other than a handled 416 throw
                // HttpRequestException before WriteDownloadAsync opens the file.
                resp.EnsureSuccessStatusCode();

                await WriteDownloadAsync(resp, destPath, existing, append, progress, ct, expectedTotalBytes);
            }
            finally
            {
                resp?.Dispose();
            }
        }

        private async Task WriteDownloadAsync(HttpResponseMessage resp, string destPath,
            long existing, bool append,
            IProgress<DownloadProgress> progress, CancellationToken ct,
            long expectedTotalBytes)
        {
            // For a 206, Content-Length covers only the rest, so the existing prefix is added: 400
            // remaining plus 600 on disk gives 1000. Without a length the caller's expected size
            // is used, and if both are missing, progress reports a total of 0 until the end.
            long totalBytes = (resp.Content.Headers.ContentLength ?? 0) + (append ? existing : 0);
            if (totalBytes <= 0 && expectedTotalBytes > 0) totalBytes = expectedTotalBytes;

            using (Stream netStream = await resp.Content.ReadAsStreamAsync())
            using (FileStream fileStream = new FileStream(destPath,
                append ? FileMode.Append : FileMode.Create,
                FileAccess.Write, FileShare.Read, BufferSize, useAsync: true))
            {
                SHA256 sha = null;
                try
                {
                    if (ComputeSha256)
                    {
                        sha = SHA256.Create();
                        // 续传路径：先把磁盘已有 [0, existing) 字节喂给 sha，再续做网络增量，
                        // 这样最终 ComputedSha256 仍是整个文件的 SHA256。
                        if (append && existing > 0)
                        {
                            // Any failure here only turns hashing off for this call; the download
                            // itself continues.
                            try { await FeedHashFromFileAsync(destPath, existing, sha, ct).ConfigureAwait(false); }
                            catch (Exception unexpected)
                            {
                                // 续传但前缀读取失败 → 本次不算 hash，不影响下载本身。
                                Logger.Warn("续传前缀读取失败，本次不做在线校验（安装阶段会整包重算）: " + unexpected.Message);
                                sha.Dispose();
                                sha = null;
                            }
                        }
                    }
                    byte[] buffer = new byte[BufferSize];
                    // Counting from the prefix lets progress and FreeSpaceGuard see the whole file
                    // size, not just this session's bytes.
                    long received = existing;
                    System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();

                    // 进度节流：每 200ms 报一次
                    long lastBytes = received;
                    TimeSpan lastReport = TimeSpan.Zero;
                    // 磁盘余量校验：每 5s 一次
                    TimeSpan lastSpaceCheck = TimeSpan.Zero;

                    // 限速（0=不限）：每次 Read 后用「累计字节 vs 已过时长 × 限速」判超额，超额即 Delay 补差；
                    // 限速值变化时重置节拍。
                    long lastLimit = -1;                 // -1=尚未初始化；0=不限；>0=当前限速值
                    System.Diagnostics.Stopwatch throttleSw = null;
                    long bytesSinceThrottle = 0;

                    while (true)
                    {
                        int read;
                        try
                        {
                            // 无数据停滞超时：两次 Read 之间 30s 没有新数据即判停滞。
                            using (var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                            {
                                // The linked source fires either on the caller's token or after 30
                                // s without a completed read. The filter below tells the two
                                // apart, so a real cancel stays an OperationCanceledException and
                                // a stall becomes an IOException.
                                readCts.CancelAfter(TimeSpan.FromSeconds(30));
                                read = await netStream.ReadAsync(buffer, 0, buffer.Length, readCts.Token);
                            }
                        }
                        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                        {
                            throw new IOException("下载停滞超时（30s 无数据）");
                        }
                        // A zero read means the server closed the body, which is the normal end.
                        if (read <= 0) break;

                        await fileStream.WriteAsync(buffer, 0, read, ct);
                        received += read;
                        // 每块读完后顺手喂给 sha
                        sha?.TransformBlock(buffer, 0, read, null, 0);

                        // 限速热生效：每轮读新的限速值
                        long limit = ResolveMaxBytesPerSecond?.Invoke() ?? MaxBytesPerSecond;
                        if (limit <= 0)
                        {
                            // 不限 → 清掉节拍，下次切回限速时从新的读块计时开始
                            throttleSw = null;
                            lastLimit = 0;
                        }
                        else
                        {
                            // A new or changed limit restarts the pacing window, so bytes sent
                            // under the old limit don't count against the new one.
                            if (throttleSw == null || lastLimit != limit)
                            {
                                throttleSw = System.Diagnostics.Stopwatch.StartNew();
                                bytesSinceThrottle = 0;
                                lastLimit = limit;
                            }
                            bytesSinceThrottle += read;
                            long elapsedAllowed = (long)(throttleSw.Elapsed.TotalSeconds * limit);
                            // One second's worth of bytes may run ahead of schedule before a
                            // sleep. Example: limit 1,000,000 B/s, 0.5 s elapsed and 3,000,000
                            // bytes read give an allowance of 500,000. Since 3,000,000 >
                            // 1,500,000, it sleeps (3,000,000 − 500,000) × 1000 / 1,000,000 = 2500
                            // ms.
                            if (bytesSinceThrottle > elapsedAllowed + limit)
                            {
                                int sleepMs = (int)((bytesSinceThrottle - elapsedAllowed) * 1000.0 / limit);
                                if (sleepMs > 0) await Task.Delay(sleepMs, ct);
                            }
                        }

                        // 磁盘余量校验：每 5s 一次，按已下载字节数询问 FreeSpaceGuard。
                        if (FreeSpaceGuard != null && (sw.Elapsed - lastSpaceCheck) > TimeSpan.FromSeconds(5))
                        {
                            lastSpaceCheck = sw.Elapsed;
                            // The exception is an IOException, and nothing here deletes the
                            // partial file, so it stays on disk for a later resume.
                            if (!FreeSpaceGuard(received))
                                throw new DownloadSpaceShortageException("缓存盘剩余空间不足");
                        }

                        if ((sw.Elapsed - lastReport) > TimeSpan.FromMilliseconds(200))
                        {
                            // Speed is the bytes since the last report divided by the time since
                            // it: 300,000 bytes in 0.25 s reports 1,200,000 B/s.
                            double elapsed = (sw.Elapsed - lastReport).TotalSeconds;
                            double delta = received - lastBytes;
                            double speed = elapsed > 0 ? delta / elapsed : 0;
                            progress.Report(new DownloadProgress
                            {
                                BytesReceived = received,
                                TotalBytes = totalBytes,
                                BytesPerSecond = speed,
                            });
                            lastReport = sw.Elapsed;
                            lastBytes = received;
                        }
                    }
                    // 收尾：算出最终 hash，转小写十六进制写到 ComputedSha256
                    if (sha != null)
                    {
                        // Finalising with an empty block completes the hash over every byte fed
                        // in, prefix included.
                        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                        ComputedSha256 = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
                        Logger.Info("下载阶段已顺带算出 SHA256=" + ComputedSha256 + "，安装阶段无需再整包重读");
                    }
                    // When no size was ever known, the final report uses the byte count as the
                    // total, so completion always shows as full.
                    progress.Report(new DownloadProgress
                    {
                        BytesReceived = received,
                        TotalBytes = totalBytes > 0 ? totalBytes : received,
                        BytesPerSecond = 0,
                    });
                    Logger.Info(string.Format("下载完成: {0} ({1} 字节)", destPath, received));
                }
                finally
                {
                    // 无论成功/异常/取消都把已写入的缓冲刷到文件，并释放 sha
                    try { fileStream.Flush(); } catch { }
                    sha?.Dispose();
                }
            }
        }

        /// <summary>续传路径辅助：把磁盘 [0, bytes) 读出来喂给 sha，用于计算「整段 SHA256」（而非仅新段）。</summary>
        private static async Task FeedHashFromFileAsync(string path, long bytes, HashAlgorithm sha, CancellationToken ct)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, useAsync: true))
            {
                byte[] buf = new byte[BufferSize];
                long remaining = bytes;
                while (remaining > 0)
                {
                    // Each read is capped at the remaining count, so exactly bytes bytes are
                    // hashed even if the file is longer.
                    int want = (int)Math.Min(buf.Length, remaining);
                    int r = await fs.ReadAsync(buf, 0, want, ct).ConfigureAwait(false);
                    // A file shorter than bytes throws, and the caller then drops hashing for this
                    // download.
                    if (r <= 0) throw new IOException(string.Format("续传文件长度不足（期望 {0} 字节）", bytes));
                    sha.TransformBlock(buf, 0, r, null, 0);
                    remaining -= r;
                }
            }
        }

        /// <summary>整包计算文件的 SHA256（小写十六进制）。</summary>
        private static async Task<string> HashFileAsync(string path, CancellationToken ct)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, useAsync: true))
            using (SHA256 sha = SHA256.Create())
            {
                byte[] buf = new byte[BufferSize];
                int r;
                while ((r = await fs.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false)) > 0)
                {
                    sha.TransformBlock(buf, 0, r, null, 0);
                }
                sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
            }
        }
    }

    /// <summary>
    /// Derives from IOException, so handlers written for IOException also receive it.
    /// </summary>
    public sealed class DownloadSpaceShortageException : IOException
    {
        public DownloadSpaceShortageException(string message) : base(message) { }
    }

    public sealed class ExtractBlockedException : IOException
    {
        public bool UserDismissed { get; }

        /// <summary>
        /// The message is chosen from userDismissed; inner carries the underlying failure when one
        /// is given.
        /// </summary>
        public ExtractBlockedException(bool userDismissed, Exception inner = null)
            : base(userDismissed ? "玩家关闭杀毒软件拦截提示" : "解压文件仍被杀毒软件拦截", inner)
        {
            UserDismissed = userDismissed;
        }
    }
}
