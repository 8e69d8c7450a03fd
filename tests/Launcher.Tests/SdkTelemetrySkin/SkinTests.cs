using System.IO;
using System.Threading.Tasks;
using Launcher.Tests.Services;
using PCLauncher.Services.Skin;
using Xunit;

namespace Launcher.Tests.SdkTelemetrySkin
{
    // SkinChrome.Resolve reads App.ActiveSkin (a WPF Application), so it cannot run under Mono.
    public class SkinTests : IClassFixture<Site>
    {
        private readonly Site _s;
        public SkinTests(Site s) { _s = s; }

        [Fact]
        public async Task LocalSkinLoadsManifestFromSkinsFolder()
        {
            string app = _s.NewDir(), dir = Path.Combine(app, "Skins", "summer");
            Directory.CreateDirectory(dir);
            // This skin folder has no manifest.json, so it is left out of ListSkinIds and loads as
            // null.
            Directory.CreateDirectory(Path.Combine(app, "Skins", "empty"));
            File.WriteAllText(Path.Combine(dir, "manifest.json"),
                "{\"id\":\"summer\",\"displayName\":\"Summer\",\"backgroundImage\":\"bg.png\",\"logo\":\"logo.png\"}");

            var p = new LocalSkinProvider(app);
            var skin = await p.TryLoadAsync("summer");
            Assert.Equal(("summer", "Summer", dir), (skin!.Id, skin.DisplayName, skin.Directory));
            // Image names in the manifest are resolved against the skin's own folder.
            Assert.Equal(Path.Combine(dir, "bg.png"), skin.BackgroundImagePath);
            Assert.Equal(Path.Combine(dir, "logo.png"), skin.LogoImagePath);
            // The manifest names no background video, so that path stays null.
            Assert.Null(skin.BackgroundVideoPath);
            Assert.Equal(new[] { "summer" }, p.ListSkinIds());
            Assert.Null(await p.TryLoadAsync("empty"));
        }

        [Fact]
        public async Task RemoteSkinDownloadsManifestAndAssets()
        {
            string site = Directory.CreateDirectory(Path.Combine(_s.Dir, "skins", "r1")).FullName;
            File.WriteAllBytes(Path.Combine(site, "bg.png"), new byte[] { 1, 2, 3 });
            File.WriteAllBytes(Path.Combine(site, "btn_enter.png"), new byte[] { 4, 5 });
            string url = _s.Server.BaseUrl + "skins/r1/";
            File.WriteAllText(Path.Combine(site, "manifest.json"),
                "{\"id\":\"r1\",\"displayName\":\"Remote\",\"backgroundImage\":\"" + url + "bg.png\",\"logo\":\"" + url +
                "missing.png\",\"assets\":{\"enter\":\"" + url + "btn_enter.png\"}}");
            string cache = _s.NewDir();

            var skin = await new RemoteSkinProvider(cache).TryLoadAsync(url + "manifest.json");
            // Downloaded files go under a subfolder of the cache named after the manifest id.
            Assert.Equal(("r1", "Remote", Path.Combine(cache, "r1")), (skin!.Id, skin.DisplayName, skin.Directory));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(skin.BackgroundImagePath!));
            Assert.Equal(new byte[] { 4, 5 }, File.ReadAllBytes(Path.Combine(skin.Directory, "btn_enter.png")));
            Assert.Null(skin.LogoImagePath);
        }
    }
}
