/*
 * Checks that one fetch by the remote UI service against a local test server copies the channel's
 * news, flash, config and background JSON unchanged into a per-channel cache folder, stores the
 * images those documents point to under cache names, and sends every request with a "?_t=" query.
 * The cache folder is deleted in the finally block whether the checks pass or fail.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PCLauncher.Models;
using PCLauncher.Services;
using Xunit;

namespace Launcher.Tests.Services
{
    public class RemoteUiTests
    {
        [Fact]
        public async Task FetchCachesNewsFlashConfigBackgroundAndTheirImages()
        {
            using var site = new Site();
            // The channel Id is random, so the cache path built from it is unique to this run and
            // deleting it cannot touch another test's cache.
            var ch = new ChannelConfig
            {
                Id = "t" + Guid.NewGuid().ToString("N"),
                NewsUrl = site.Url("ui/news.json"), FlashUrl = site.Url("ui/flash.json"),
                ConfigUrl = site.Url("ui/config.json"), BgUrl = site.Url("ui/bg.json"),
            };
            string cache = Path.Combine(AppContext.BaseDirectory, "cache", "remote_ui", ch.Id);
            try
            {
                // Any other exception, or a missing file that is not PresentationCore, still fails
                // the test; the swallowed case happens after the files are written, so the checks
                // below still apply.
                try { await new RemoteUiService(site.Http, ch.Id).FetchAsync(ch, CancellationToken.None); }
                // Mono 没有 WPF：FetchAsync 最后用 BitmapImage 量背景尺寸，载入 PresentationCore 即失败（LoadCache 同理）
                catch (FileNotFoundException e) when (e.Message.Contains("PresentationCore")) { }

                foreach (string f in new[] { "news.json", "flash.json", "config.json", "bg.json" })
                    Assert.Equal(File.ReadAllText(Path.Combine(site.Dir, "ui", f)), File.ReadAllText(Path.Combine(cache, f)));
                // Images are cached under role-and-index names, not served names: the background
                // as bg, flash entries as flash_0 and flash_1 in order, and the first config image
                // as cfg_0, each compared byte for byte.
                foreach (var (cached, served) in new[] { ("bg", "bg"), ("flash_0", "banner1"), ("flash_1", "banner2"), ("cfg_0", "icon_web") })
                    Assert.Equal(File.ReadAllBytes(Path.Combine(site.Dir, "ui", "img", served + ".png")), File.ReadAllBytes(Path.Combine(cache, cached + ".png")));
                // Every recorded request, JSON and image alike, must carry the "?_t=" query.
                Assert.All(site.Server.Requests, r => Assert.StartsWith("?_t=", r.Query));
            }
            finally { try { Directory.Delete(cache, true); } catch { } }
        }
    }
}
