/*
 * Fetches a skin manifest from an http URL, downloads its http-referenced files into a per-skin
 * cache folder, then builds the SkinPack with those references rewritten to local paths.
 * TryLoadAsync gets the manifest under a 3-second limit and parses it with
 * SkinPackLoader.JsonOpts. It picks the folder via SafeCacheDir, then sends background image,
 * video, logo and every Assets value through resolveOne, which records each result in assetMap.
 * FromManifest is then given resolveLocal, which only reads that map, so all downloads must finish
 * first. Cancelling the caller's token propagates.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using PCLauncher.Models.Skin;

namespace PCLauncher.Services.Skin
{
    /// <summary>
    /// 远程皮肤 Provider：HTTPS 拉 manifest，资源落盘到 %TEMP%\PCLauncher\skins\&lt;id&gt;。
    /// 拉取或解析失败返回 null。
    /// </summary>
    public sealed class RemoteSkinProvider : ISkinProvider
    {
        private readonly string _cacheRoot;
        private readonly Models.LauncherConfig? _cfg;

        public string Name => "remote";
        public bool IsLocal => false;

        public RemoteSkinProvider(string? cacheRoot = null, Models.LauncherConfig? cfg = null)
        {
            _cacheRoot = cacheRoot ?? Path.Combine(Path.GetTempPath(), "PCLauncher", "skins");
            _cfg = cfg;
        }

        public async Task<SkinPack?> TryLoadAsync(string? idOrUrl, System.Threading.CancellationToken ct = default)
        {
            // Only inputs beginning with "http" are handled; plain ids return null.
            if (string.IsNullOrWhiteSpace(idOrUrl) || !idOrUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                return null;

            var http = HttpClientFactory.Get(_cfg);
            // The manifest request gets its own 3-second budget linked to the caller's token, so
            // either the caller or the timeout can cancel it.
            using var manifestCts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
            manifestCts.CancelAfter(TimeSpan.FromSeconds(3));

            string json;
            try
            {
                using (var resp = await http.GetAsync(idOrUrl, manifestCts.Token).ConfigureAwait(false))
                {
                    resp.EnsureSuccessStatusCode();
                    json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // Reached on network errors, on non-success statuses (EnsureSuccessStatusCode
                // throws), and on the 3-second timeout, because that cancels only the linked token
                // and fails the filter above.
                Logger.Warn($"远程皮肤拉取失败: {idOrUrl} ({ex.Message})");
                return null;
            }

            SkinPackManifest? manifest;
            try { manifest = JsonSerializer.Deserialize<SkinPackManifest>(json, SkinPackLoader.JsonOpts); }
            catch (Exception jex) { Logger.Warn("远程皮肤 JSON 解析失败: " + jex.Message); return null; }
            if (manifest == null) return null;
            // A manifest without an assets section gets an empty map, so the loop below can
            // enumerate it.
            manifest.Assets ??= new();

            // ---- 收集所有需要转换为本地路径的 raw 引用 ----
            var cache = SafeCacheDir(_cacheRoot, manifest.Id);

            // Maps each remote URL to its downloaded path, or to null when the download timed out;
            // keys compare case-insensitively, so URLs differing only in case share one entry.
            var assetMap = new System.Collections.Generic.Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            async Task<string?> resolveOne(string raw)
            {
                if (string.IsNullOrWhiteSpace(raw)) return null;
                if (!raw.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return raw;
                // A URL used twice, e.g. as both logo and an asset, hits the map and is downloaded
                // once.
                if (assetMap.TryGetValue(raw, out var cached)) return cached;
                using var assetCts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
                assetCts.CancelAfter(TimeSpan.FromSeconds(3));
                string? result;
                try
                {
                    result = await SkinPackLoader.DownloadAssetAsync(raw, cache, http, assetCts.Token).ConfigureAwait(false);
                }
                catch (System.OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (System.OperationCanceledException) { result = null; }
                // A timed-out download is stored as null too, so it is not retried and
                // resolveLocal later yields null for it rather than the URL.
                assetMap[raw] = result;
                return result;
            }
            string? resolveLocal(string raw)
            {
                if (string.IsNullOrWhiteSpace(raw)) return null;
                if (!raw.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return raw;
                if (assetMap.TryGetValue(raw, out var l)) return l; // 已缓存的绝对路径
                return raw; // 未缓存：原样返回
            }

            // ---- 背景、视频与 Logo 预下载到本地 ----
            await resolveOne(manifest.BackgroundImage).ConfigureAwait(false);
            await resolveOne(manifest.BackgroundVideo).ConfigureAwait(false);
            await resolveOne(manifest.Logo).ConfigureAwait(false);
            // 修饰图 assets
            foreach (var kv in manifest.Assets)
                await resolveOne(kv.Value).ConfigureAwait(false);

            // resolveLocal only consults assetMap, so this call sees exactly what was downloaded
            // above; an http reference never pre-downloaded passes through as its URL.
            return SkinPackLoader.FromManifest(manifest, cache, resolveLocal);
        }

        /// <summary>
        /// Builds the cache folder from the manifest id by keeping only letters, digits, '-' and
        /// '_', e.g. "../my skin!" becomes "myskin", giving cacheRoot/myskin. A blank id, or one
        /// with no allowed characters, uses "remote". The folder is created before returning.
        /// </summary>
        private static string SafeCacheDir(string cacheRoot, string? id)
        {
            // 防路径穿越：只保留字母数字、-、_ 字符
            var safe = string.IsNullOrWhiteSpace(id) ? "remote" : new string((id ?? "").Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
            if (string.IsNullOrEmpty(safe)) safe = "remote";
            // 规范化为绝对路径，再验证未逃出 cacheRoot 范围
            var root = Path.GetFullPath(cacheRoot);
            var resolved = Path.GetFullPath(Path.Combine(root, safe));
            // Accepts the path only if it equals root or starts with root plus one separator;
            // adding the separator stops a sibling such as "skins2" from matching "skins".
            if (!resolved.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(resolved, root, StringComparison.OrdinalIgnoreCase))
            {
                // 兜底：路径穿越被拦截，使用固定名称
                resolved = Path.Combine(root, "remote");
            }
            Directory.CreateDirectory(resolved);
            return resolved;
        }
    }
}
