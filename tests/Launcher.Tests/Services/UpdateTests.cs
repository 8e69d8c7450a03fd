/*
 * Tests the game version checker and the launcher self-updater against manifests served by Site.
 * The first test fetches the game manifest, compares its fields with the served file's latest
 * entry, checks NeedsUpdate by version code and the "?_t=" query, then expects the QA address to
 * throw. The second peeks the launcher manifest with an installed code below and equal to the
 * served one, then against a failing address, expecting HasUpdate only for the lower code.
 */
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using PCLauncher.Models;
using PCLauncher.Services;
using Xunit;

namespace Launcher.Tests.Services
{
    public class UpdateTests
    {
        [Fact]
        public async Task GameManifestIsFetchedAndComparedByVersionCode()
        {
            using var site = new Site();
            // The QA address points at none.json, a path the server answers with an error, so the
            // QA fetch below is expected to fail.
            var cfg = new LauncherConfig { VersionManifestUrl = site.Url("game/version.json"), QaVersionManifestUrl = site.Url("game/none.json") };
            var checker = new VersionChecker(site.Http, cfg.ResolveVersionManifestUrl(false));
            var m = await checker.FetchManifestAsync(CancellationToken.None);

            var latest = site.Latest("game/version.json");
            Assert.Equal("1.0.1", m.Latest.Version);
            Assert.Equal(latest.GetProperty("packageSha256").GetString(), m.Latest.PackageSha256);
            Assert.Equal(latest.GetProperty("packageSize").GetInt64(), m.Latest.PackageSize);
            // Installed code 100 needs the update and 101 does not, so an equal code counts as
            // current.
            Assert.True(checker.NeedsUpdate(100, m));
            Assert.False(checker.NeedsUpdate(101, m));
            // Single also proves the manifest was requested exactly once.
            Assert.StartsWith("?_t=", site.Requests("game/version.json").Single().Query);

            // QA 通道走自己的地址；服务器报错即失败
            await Assert.ThrowsAsync<HttpRequestException>(() =>
                new VersionChecker(site.Http, cfg.ResolveVersionManifestUrl(true)).FetchManifestAsync(CancellationToken.None));
        }

        [Fact]
        public async Task LauncherUpdateIsFoundOnlyForANewerVersionCode()
        {
            using var site = new Site();
            var cfg = new LauncherConfig { LauncherVersionManifestUrl = site.Url("launcher/launcher_version.json") };
            var updater = new LauncherSelfUpdater(site.Http);

            // Installed code 100 is below the served 110, so an update is reported along with the
            // served manifest.
            var newer = await updater.PeekAsync(cfg, new LauncherManifest { Version = "1.0.0", VersionCode = 100 }, CancellationToken.None);
            Assert.True(newer.Success);
            Assert.True(newer.HasUpdate);
            Assert.Equal(110, newer.Manifest.Latest.VersionCode);
            Assert.Equal(site.Latest("launcher/launcher_version.json").GetProperty("packageSha256").GetString(),
                newer.Manifest.Latest.PackageSha256);

            // An equal code succeeds without an update.
            var same = await updater.PeekAsync(cfg, new LauncherManifest { Version = "1.1.0", VersionCode = 110 }, CancellationToken.None);
            Assert.True(same.Success);
            Assert.False(same.HasUpdate);

            cfg.LauncherVersionManifestUrl = site.Url("launcher/none.json");
            // Unlike VersionChecker, a failed fetch here is reported through Success false and a
            // null Manifest rather than an exception.
            var failed = await updater.PeekAsync(cfg, new LauncherManifest(), CancellationToken.None);
            Assert.False(failed.Success);
            Assert.Null(failed.Manifest);
        }
    }
}
