/*
 * Builds the launcher's remote-driven UI content: news, carousel banners, social/config links and
 * a background image with an optional video URL. FetchAsync downloads four JSON documents from the
 * channel's URLs and saves each text into a per-channel cache folder. It then downloads referenced
 * images into that same folder under fixed stems: bg, flash_N and cfg_N. LoadCache rebuilds a
 * snapshot offline from the same files and stems, so the naming scheme is what links the two
 * paths. Network or parse failures fall back to cached text or are logged, leaving parts of the
 * snapshot empty rather than throwing; cancellation still propagates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using PCLauncher.Models;

namespace PCLauncher.Services
{
    /// <summary>
    /// 远端数据层(News/Flash/Bg/Config JSON):
    /// - 启动时拉取公告/轮播/背景/配置 JSON + 资源图到 cache/remote_ui
    /// - 拉取失败时回退缓存
    /// </summary>
    public sealed class RemoteUiService
    {
        private readonly HttpClient _http;
        /// <summary>
        /// Per-channel cache root that every read and write in this class uses.
        /// </summary>
        private readonly string _cacheDir;
        /// <summary>
        /// Case-insensitive matching lets the JSON use keys such as Img or IMG as well as the
        /// attributed names.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNameCaseInsensitive = true
        };

        public RemoteUiService(HttpClient http, string? channelId = null)
        {
            _http = http;
            // Channels get separate subfolders so their cached content does not mix. A blank
            // channel id uses the shared remote_ui folder.
            var key = SanitizeChannelKey(channelId);
            _cacheDir = string.IsNullOrEmpty(key)
                ? Path.Combine(AppContext.BaseDirectory, "cache", "remote_ui")
                : Path.Combine(AppContext.BaseDirectory, "cache", "remote_ui", key);
            Directory.CreateDirectory(_cacheDir);
        }

        /// <summary>
        /// Null-safe check for whether any remote UI source is configured at all.
        /// </summary>
        public static bool HasRemoteUiUrls(ChannelConfig ch) =>
            ch != null
            && (!string.IsNullOrWhiteSpace(ch.NewsUrl)
                || !string.IsNullOrWhiteSpace(ch.FlashUrl)
                || !string.IsNullOrWhiteSpace(ch.BgUrl)
                || !string.IsNullOrWhiteSpace(ch.ConfigUrl));

        /// <summary>
        /// ch must not be null here, unlike the static check above.
        /// </summary>
        public bool HasNewsOrFlashUrl(ChannelConfig ch) =>
            !string.IsNullOrWhiteSpace(ch.NewsUrl) || !string.IsNullOrWhiteSpace(ch.FlashUrl);

        private static string SanitizeChannelKey(string? channelId)
        {
            if (string.IsNullOrWhiteSpace(channelId))
                return "";
            // Characters invalid in file names are replaced with '_'; for example, cn:1 becomes
            // cn_1.
            var invalid = Path.GetInvalidFileNameChars();
            var chars = channelId.Trim()
                .Select(c => invalid.Contains(c) ? '_' : c)
                .ToArray();
            return new string(chars);
        }

        public bool HasCachedBackground() => FindCached("bg") != null;

        /// <summary>
        /// Uses only cached files and makes no network calls. The background comes from a cached bg
        /// image alone, so BackgroundVideoUrl stays null.
        /// </summary>
        public RemoteUiSnapshot LoadCache(ChannelConfig ch)
        {
            var snap = new RemoteUiSnapshot
            {
                Feed = MergeFeed(TryRead("news.json"), TryRead("flash.json")),
                ConfigItems = ParseConfig(TryRead("config.json")),
                BackgroundPath = FindCached("bg")
            };
            // Cached feed JSON still holds remote image URLs, so they are swapped for the local
            // flash_N and cfg_N files where those exist.
            RemapLocalAssets(snap);
            ApplyImageSize(snap);
            return snap;
        }

        /// <summary>
        /// Each JSON is fetched one after another, and each falls back to its cached text on
        /// failure. Images are downloaded only after all text is parsed, because their local names
        /// depend on list positions.
        /// </summary>
        public async Task<RemoteUiSnapshot> FetchAsync(ChannelConfig ch, CancellationToken ct)
        {
            var snap = new RemoteUiSnapshot();

            var newsJson = await FetchAndCacheAsync(ch.NewsUrl, "news.json", ct);
            var flashJson = await FetchAndCacheAsync(ch.FlashUrl, "flash.json", ct);
            snap.Feed = MergeFeed(newsJson, flashJson);

            var configJson = await FetchAndCacheAsync(ch.ConfigUrl, "config.json", ct);
            snap.ConfigItems = ParseConfig(configJson);

            var bgJson = await FetchAndCacheAsync(ch.BgUrl, "bg.json", ct);
            var bg = ParseBg(bgJson);
            // Without a usable bg entry, BackgroundPath stays null even if an older bg image is
            // cached.
            if (bg != null && !string.IsNullOrWhiteSpace(bg.Img))
            {
                // If the image download fails, any previously cached bg image is used instead.
                snap.BackgroundPath = await DownloadFileAsync(bg.Img, "bg", ct) ?? FindCached("bg");
                snap.BackgroundVideoUrl = string.IsNullOrWhiteSpace(bg.Video) ? null : bg.Video;
            }

            await DownloadFeedImagesAsync(snap, ct);
            await DownloadConfigIconsAsync(snap, ct);
            ApplyImageSize(snap);

            return snap;
        }

        private async Task DownloadFeedImagesAsync(RemoteUiSnapshot snap, CancellationToken ct)
        {
            // Banner index i becomes the cache stem, so the first banner is saved as flash_0 plus
            // its extension.
            for (var i = 0; i < snap.Feed.Banners.Count; i++)
            {
                var url = snap.Feed.Banners[i].ImageUrl;
                // The prefix test accepts both http and https; other values, such as local paths,
                // are left as they are.
                if (string.IsNullOrWhiteSpace(url) || !url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    continue;
                // On failure the remote URL stays in place, so the UI can still try to load it
                // directly.
                var local = await DownloadFileAsync(url, $"flash_{i}", ct);
                if (!string.IsNullOrWhiteSpace(local))
                    snap.Feed.Banners[i].ImageUrl = local;
            }
        }

        private async Task DownloadConfigIconsAsync(RemoteUiSnapshot snap, CancellationToken ct)
        {
            for (var i = 0; i < snap.ConfigItems.Count; i++)
            {
                var url = snap.ConfigItems[i].Icon;
                if (string.IsNullOrWhiteSpace(url) || !url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    continue;
                var local = await DownloadFileAsync(url, $"cfg_{i}", ct);
                if (!string.IsNullOrWhiteSpace(local))
                    snap.ConfigItems[i].Icon = local;
            }
        }

        /// <summary>
        /// Matching is by position only: flash_2 is applied to whichever banner is third in the
        /// cached flash.json.
        /// </summary>
        private void RemapLocalAssets(RemoteUiSnapshot snap)
        {
            for (var i = 0; i < snap.Feed.Banners.Count; i++)
            {
                var p = FindCached($"flash_{i}");
                if (p != null) snap.Feed.Banners[i].ImageUrl = p;
            }
            for (var i = 0; i < snap.ConfigItems.Count; i++)
            {
                var p = FindCached($"cfg_{i}");
                if (p != null) snap.ConfigItems[i].Icon = p;
            }
        }

        private string? FindCached(string stem)
        {
            // The first extension found wins. DownloadFileAsync deletes the other extensions, so
            // normally only one file per stem exists.
            foreach (var ext in new[] { ".png", ".jpg", ".jpeg", ".webp", ".gif" })
            {
                var p = Path.Combine(_cacheDir, stem + ext);
                if (File.Exists(p)) return p;
            }
            return null;
        }

        // ─── 远端 JSON ───

        private AnnouncementFeed MergeFeed(string? newsJson, string? flashJson)
        {
            // News items and banners are parsed independently, so bad news JSON does not prevent
            // banners from loading.
            var feed = new AnnouncementFeed();
            ParseNewsInto(newsJson, feed);
            ParseFlashInto(flashJson, feed);
            return feed;
        }

        /// <summary>
        /// Two shapes are accepted. In an array of arrays, each inner array is a tab numbered by
        /// position. In a flat array of objects, every item goes to tab 2. For example, [[a,b],[c]]
        /// gives a in tab 0 sort 0, b in tab 0 sort 1, and c in tab 1 sort 0.
        /// </summary>
        private static void ParseNewsInto(string? newsJson, AnnouncementFeed feed)
        {
            if (string.IsNullOrWhiteSpace(newsJson)) return;
            try
            {
                using var doc = JsonDocument.Parse(newsJson);
                if (!doc.RootElement.TryGetProperty("news", out var news) || news.ValueKind != JsonValueKind.Array)
                    return;
                if (news.GetArrayLength() == 0) return;

                // The shape is decided by the first element only. A later tab that is not an array
                // makes EnumerateArray throw, which is caught below, keeping the items already
                // added.
                var first = news[0];
                if (first.ValueKind == JsonValueKind.Array)
                {
                    var tabId = 0;
                    foreach (var tab in news.EnumerateArray())
                    {
                        var sort = 0;
                        // sort++ is evaluated before the call, so a skipped entry still uses up a
                        // sort number.
                        foreach (var n in tab.EnumerateArray())
                            TryAddNewsItem(feed, n, tabId, sort++);
                        tabId++;
                    }
                }
                else if (first.ValueKind == JsonValueKind.Object)
                {
                    var sort = 0;
                    foreach (var n in news.EnumerateArray())
                        TryAddNewsItem(feed, n, tabId: 2, sort++);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("解析远程新闻失败: " + ex.Message);
            }
        }

        private static void TryAddNewsItem(AnnouncementFeed feed, JsonElement n, int tabId, int sort)
        {
            if (n.ValueKind != JsonValueKind.Object) return;
            // Entries without a string title are ignored; a non-string title makes GetString throw
            // and ends parsing for the whole document.
            var title = n.TryGetProperty("title", out var t) ? t.GetString() : null;
            if (string.IsNullOrWhiteSpace(title)) return;
            feed.Items.Add(new AnnouncementItem
            {
                TabId = tabId,
                Title = title,
                Url = n.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "",
                Date = n.TryGetProperty("publish_date", out var d) ? d.GetString() ?? "" : "",
                Sort = sort
            });
        }

        private static void ParseFlashInto(string? flashJson, AnnouncementFeed feed)
        {
            if (string.IsNullOrWhiteSpace(flashJson)) return;
            try
            {
                var doc = JsonSerializer.Deserialize<NorvefenFlashDoc>(flashJson, JsonOpts);
                // The flash list is used whenever the key is present, even if empty; banner is
                // read only when flash is missing or null.
                var list = doc?.Flash ?? doc?.Banner ?? new List<NorvefenFlashItem>();
                foreach (var item in list)
                {
                    if (item == null || string.IsNullOrWhiteSpace(item.Img)) continue;
                    feed.Banners.Add(new BannerItem
                    {
                        ImageUrl = item.Img,
                        Url = item.Url ?? ""
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("解析远程轮播失败: " + ex.Message);
            }
        }

        private static List<SocialLink> ParseConfig(string? json)
        {
            var items = new List<SocialLink>();
            if (string.IsNullOrWhiteSpace(json)) return items;
            try
            {
                var doc = JsonSerializer.Deserialize<NorvefenConfigDoc>(json, JsonOpts);
                foreach (var it in doc?.Config ?? new List<NorvefenConfigItem>())
                {
                    // Links without a URL are dropped. The icon comes from icon, else img, else an
                    // empty string.
                    if (it == null || string.IsNullOrWhiteSpace(it.Url)) continue;
                    items.Add(new SocialLink
                    {
                        Icon = !string.IsNullOrWhiteSpace(it.Icon) ? it.Icon! : (it.Img ?? ""),
                        Url = it.Url,
                        Name = ""
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("解析远程配置项失败: " + ex.Message);
            }
            return items;
        }

        private static NorvefenBgItem? ParseBg(string? json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                var doc = JsonSerializer.Deserialize<NorvefenBgDoc>(json, JsonOpts);
                // Picks the first bg entry with a non-blank image and ignores the rest.
                return doc?.Bg?.FirstOrDefault(x => x != null && !string.IsNullOrWhiteSpace(x.Img));
            }
            catch (Exception ex)
            {
                Logger.Warn("解析远程背景失败: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Sets the stage size to the background's pixel size. It stays 0 when there is no
        /// background file or decoding fails.
        /// </summary>
        private static void ApplyImageSize(RemoteUiSnapshot snap)
        {
            if (string.IsNullOrWhiteSpace(snap.BackgroundPath) || !File.Exists(snap.BackgroundPath))
                return;
            try
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                // OnLoad decodes the whole image immediately, so the cache file is not held open
                // afterwards and can be replaced by the next download.
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(snap.BackgroundPath, UriKind.Absolute);
                bmp.EndInit();
                if (bmp.PixelWidth > 0 && bmp.PixelHeight > 0)
                {
                    snap.StageWidth = bmp.PixelWidth;
                    snap.StageHeight = bmp.PixelHeight;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("读取背景尺寸失败: " + ex.Message);
            }
        }

        // ─── 缓存 ───

        private async Task<string?> FetchAndCacheAsync(string? url, string fileName, CancellationToken ct)
        {
            // A blank URL is not an error: the last cached copy is returned, or null if none
            // exists.
            if (string.IsNullOrWhiteSpace(url))
                return TryRead(fileName);
            try
            {
                ct.ThrowIfCancellationRequested();
                using var resp = await _http.GetAsync(WithCacheBuster(url), HttpCompletionOption.ResponseContentRead, ct);
                resp.EnsureSuccessStatusCode();
                var text = await resp.Content.ReadAsStringAsync();
                // Successful fetches overwrite the cache, which LoadCache then reads on the next
                // start.
                File.WriteAllText(Path.Combine(_cacheDir, fileName), text);
                return text;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Any other failure, including a non-success status, falls back to the cached
                // text.
                Logger.Warn($"拉取 {fileName} 失败，用缓存: {ex.Message}");
                return TryRead(fileName);
            }
        }

        private async Task<string?> DownloadFileAsync(string url, string stem, CancellationToken ct)
        {
            try
            {
                ct.ThrowIfCancellationRequested();
                // The extension comes from the URL path without its query; for a path ending in
                // /img/b.jpg with ?v=3, ext is .jpg.
                var ext = Path.GetExtension(new Uri(url).AbsolutePath);
                // URLs without an extension are saved as .png.
                if (string.IsNullOrWhiteSpace(ext)) ext = ".png";
                var path = Path.Combine(_cacheDir, stem + ext);
                using var resp = await _http.GetAsync(WithCacheBuster(url), HttpCompletionOption.ResponseContentRead, ct);
                resp.EnsureSuccessStatusCode();
                var bytes = await resp.Content.ReadAsByteArrayAsync();
                File.WriteAllBytes(path, bytes);
                // Copies of the same stem under other extensions are deleted, so FindCached cannot
                // pick up an older image first.
                foreach (var other in new[] { ".png", ".jpg", ".jpeg", ".webp", ".gif" })
                {
                    if (other.Equals(ext, StringComparison.OrdinalIgnoreCase)) continue;
                    var stale = Path.Combine(_cacheDir, stem + other);
                    try { if (File.Exists(stale)) File.Delete(stale); } catch { }
                }
                return path;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Logger.Warn("下载远程图失败: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Appends _t set to the current Unix seconds, using &amp; when the URL already has a
        /// query, so intermediary caches return fresh content.
        /// </summary>
        private static string WithCacheBuster(string url) =>
            url + (url.Contains("?") ? "&" : "?") + "_t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        private string? TryRead(string fileName)
        {
            var p = Path.Combine(_cacheDir, fileName);
            // Returns null rather than throwing when nothing is cached yet.
            if (!File.Exists(p)) return null;
            return File.ReadAllText(p);
        }

        // ─── 远端 JSON 模型 ───

        private sealed class NorvefenFlashDoc
        {
            /// <summary>
            /// Either key may carry the banner list; ParseFlashInto prefers flash.
            /// </summary>
            [JsonPropertyName("flash")]
            public List<NorvefenFlashItem>? Flash { get; set; }
            [JsonPropertyName("banner")]
            public List<NorvefenFlashItem>? Banner { get; set; }
        }

        private sealed class NorvefenFlashItem
        {
            [JsonPropertyName("img")]
            public string? Img { get; set; }
            [JsonPropertyName("url")]
            public string? Url { get; set; }
        }

        private sealed class NorvefenBgDoc
        {
            [JsonPropertyName("bg")]
            public List<NorvefenBgItem>? Bg { get; set; }
        }

        private sealed class NorvefenBgItem
        {
            [JsonPropertyName("img")]
            public string? Img { get; set; }
            [JsonPropertyName("video")]
            public string? Video { get; set; }
        }

        private sealed class NorvefenConfigDoc
        {
            [JsonPropertyName("config")]
            public List<NorvefenConfigItem>? Config { get; set; }
        }

        private sealed class NorvefenConfigItem
        {
            [JsonPropertyName("icon")]
            public string? Icon { get; set; }
            [JsonPropertyName("img")]
            public string? Img { get; set; }
            [JsonPropertyName("url")]
            public string? Url { get; set; }
        }
    }

    /// <summary>
    /// Result handed to the UI. Image fields hold local cache paths when downloads succeeded,
    /// otherwise remote URLs. StageWidth and StageHeight are 0 unless a background image was
    /// decoded.
    /// </summary>
    public sealed class RemoteUiSnapshot
    {
        public AnnouncementFeed Feed { get; set; } = new();
        public List<SocialLink> ConfigItems { get; set; } = new();
        public string? BackgroundPath { get; set; }
        public string? BackgroundVideoUrl { get; set; }
        public int StageWidth { get; set; }
        public int StageHeight { get; set; }
    }
}
