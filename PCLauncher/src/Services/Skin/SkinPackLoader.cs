/*
 * Builds SkinPack objects from manifest files and downloads remote skin assets into a cache
 * folder. LoadFromDirectory parses manifest.json and hands FromManifest an identity resolver, so
 * FromManifest is where relative paths get rooted in the skin directory. DownloadAssetAsync is a
 * separate step that returns a local file path. Failures are logged and returned as null, while
 * cancellation is rethrown.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PCLauncher.Models.Skin;

namespace PCLauncher.Services.Skin
{
    /// <summary>皮肤清单解析与资源落盘。</summary>
    public static class SkinPackLoader
    {
        /// <summary>
        /// These public options accept property names in any case and tolerate comments and
        /// trailing commas in the JSON.
        /// </summary>
        public static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        /// <summary>读 dir/manifest.json；缺失或解析失败返回 null。</summary>
        public static SkinPack? LoadFromDirectory(string dir)
        {
            try
            {
                var m = JsonSerializer.Deserialize<SkinPackManifest>(File.ReadAllText(Path.Combine(dir, "manifest.json")), JsonOpts);
                // A manifest that deserializes to null gives null; the identity lambda leaves each
                // path as written for FromManifest to resolve.
                return m == null ? null : FromManifest(m, dir, raw => raw);
            }
            catch (Exception ex)
            {
                Logger.Warn("本地皮肤加载失败: " + dir + " (" + ex.Message + ")");
                return null;
            }
        }

        /// <summary>下载到 cacheDir/&lt;URL 文件名&gt;，返回本地路径；失败返回 null，取消照常抛出。</summary>
        public static async Task<string?> DownloadAssetAsync(string url, string cacheDir, HttpClient http, CancellationToken ct)
        {
            try
            {
                var name = Path.GetFileName(new Uri(url).AbsolutePath);
                using var resp = await http.GetAsync(url, ct).ConfigureAwait(false);
                resp.EnsureSuccessStatusCode();
                var path = Path.Combine(cacheDir, name);
                // The whole body is buffered in memory before it is written; if cacheDir does not
                // exist the write throws and the method returns null.
                File.WriteAllBytes(path, await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false));
                return path;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Logger.Warn("皮肤资源下载失败: " + url + " (" + ex.Message + ")");
                return null;
            }
        }

        /// <summary>清单 → SkinPack：各路径经 resolveLocal 转换，相对路径落在 dir 下。</summary>
        public static SkinPack FromManifest(SkinPackManifest m, string dir, Func<string, string?> resolveLocal)
        {
            string? Local(string raw)
            {
                // A null raw path reaches the resolver as an empty string, and a null or blank
                // resolver result means the pack has no such asset.
                var p = resolveLocal(raw ?? "");
                if (string.IsNullOrWhiteSpace(p)) return null;
                // Results starting with http in any case, or rooted paths, are kept as they are;
                // anything else is joined to dir, e.g. bg.jpg with dir C:\Skins\red becomes
                // C:\Skins\red\bg.jpg.
                return p.StartsWith("http", StringComparison.OrdinalIgnoreCase) || Path.IsPathRooted(p) ? p : Path.Combine(dir, p);
            }
            return new SkinPack
            {
                Id = string.IsNullOrWhiteSpace(m.Id) ? Path.GetFileName(dir) : m.Id!,
                DisplayName = m.DisplayName ?? "",
                Directory = dir,
                BackgroundImagePath = Local(m.BackgroundImage),
                BackgroundVideoPath = Local(m.BackgroundVideo),
                LogoImagePath = Local(m.Logo)
            };
        }
    }
}
