/*
 * Downloads the remote game version manifest and decides whether the installed build is older.
 * FetchManifestAsync appends a _t query parameter and requires both a success status and a
 * non-blank latest.version, throwing if either is missing. NeedsUpdate compares only the integer
 * version codes.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PCLauncher.Models;

namespace PCLauncher.Services
{
    /// <summary>拉取游戏版本清单 {"latest":{...}}，并与本地版本号比较。</summary>
    public sealed class VersionChecker
    {
        private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

        private readonly HttpClient _http;
        private readonly string _manifestUrl;

        public VersionChecker(HttpClient http, string manifestUrl)
        {
            _http = http;
            _manifestUrl = manifestUrl;
        }

        /// <summary>失败抛异常；取消/超时抛 OperationCanceledException。</summary>
        public async Task<RemoteVersionManifest> FetchManifestAsync(CancellationToken ct)
        {
            // 加时间戳绕过 CDN 缓存
            string url = _manifestUrl + (_manifestUrl.Contains("?") ? "&" : "?") + "_t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The URL gets _t set to the current Unix seconds, added with ? or, if a query already
            // exists, with &.
            using var resp = await _http.GetAsync(url, ct).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            var m = JsonSerializer.Deserialize<RemoteVersionManifest>(json, JsonOpts);
            // A blank version string rejects the manifest, even though NeedsUpdate reads
            // VersionCode rather than Version.
            if (m?.Latest == null || string.IsNullOrWhiteSpace(m.Latest.Version))
                throw new InvalidDataException("版本清单缺少 latest.version");
            return m;
        }

        /// <summary>远端 versionCode 大于本地即需要更新。</summary>
        public bool NeedsUpdate(int localVersionCode, RemoteVersionManifest remote) =>
            remote.Latest.VersionCode > localVersionCode;
    }
}
