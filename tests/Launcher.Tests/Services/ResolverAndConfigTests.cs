/*
 * Tests GameExeResolver and ConfigService against temporary folders from Site. The first test lays
 * out decoy executables, then a Unity-style game (an exe beside a folder named X_Data), and checks
 * finding it by absolute and relative path, mapping it back to an install root, and resolving a
 * browsed folder. The second checks which folder package_version.json is read from and written to.
 * The third checks that the launcher config is written encrypted yet decodes to the expected JSON.
 */
using System.IO;
using System.Text.Json;
using PCLauncher.Models;
using PCLauncher.Services;
using Xunit;

namespace Launcher.Tests.Services
{
    public class ResolverAndConfigTests
    {
        [Fact]
        public void FindsTheUnityExeAndMapsRootsBothWays()
        {
            using var site = new Site();
            string root = site.NewDir();
            var cfg = new LauncherConfig();
            // 崩溃处理程序没有 _Data，备份里的旧版不算
            File.WriteAllText(Path.Combine(root, "UnityCrashHandler64.exe"), "");
            Directory.CreateDirectory(Path.Combine(root, "backup", "Game_1", "Old_Data"));
            File.WriteAllText(Path.Combine(root, "backup", "Game_1", "Old.exe"), "");
            // Neither decoy counts: a lone exe with no matching X_Data folder, nor an exe and
            // _Data pair inside backup.
            Assert.Null(GameExeResolver.FindAbsolute(root, cfg));
            // X_Data's parent is bin, so game is root/Game/bin and the exe X.exe sits next to
            // X_Data.
            string game = Directory.CreateDirectory(Path.Combine(root, "Game", "bin", "X_Data")).Parent.FullName;
            string exe = Path.Combine(game, "X.exe");
            File.WriteAllText(exe, "");

            // A trailing separator on the search root must not change the result.
            Assert.Equal(exe, GameExeResolver.FindAbsolute(root + Path.DirectorySeparatorChar, cfg));
            // The relative result is measured from the root passed in.
            Assert.Equal(Path.Combine("Game", "bin", "X.exe"), GameExeResolver.FindRelative(root, cfg));
            // Under the default config the install root mapped from the exe is the exe's own
            // folder, root/Game/bin.
            Assert.Equal(game, GameExeResolver.InstallRootFromExe(exe, cfg));

            // 选中的目录下补 GameDir，已是 GameDir 时原样；GameDirFullPath 显示的路径再解析回同一安装根
            string gameRoot = Path.Combine(root, "Game");
            // The default config appends a Game folder to a browsed root, while a path already
            // ending in it is kept, even with a trailing separator.
            Assert.Equal(gameRoot, GameExeResolver.ResolveBrowseRoot(root, cfg));
            Assert.Equal(gameRoot, GameExeResolver.ResolveBrowseRoot(gameRoot + Path.DirectorySeparatorChar, cfg));
            Assert.Equal(gameRoot, GameExeResolver.ResolveBrowseRoot(GameExeResolver.GameDirFullPath(gameRoot, cfg), cfg));
            // Once GameDir is MyGame, root/Game is no longer the game folder, so MyGame is
            // appended to it.
            cfg.GameDir = "MyGame";
            Assert.Equal(Path.Combine(gameRoot, "MyGame"), GameExeResolver.ResolveBrowseRoot(gameRoot, cfg));

            // 无法解析的路径（Windows 上的引号、|；Mono 上的 \0）给 ""，由窗口提示
            Assert.Equal("", GameExeResolver.ResolveBrowseRoot("\"C:\\a|b\0\"", cfg));

            // backup is reserved, which matches the backup decoy being skipped above; an ordinary
            // data folder name is not.
            Assert.True(GameExeResolver.IsReservedInstallName("backup"));
            Assert.False(GameExeResolver.IsReservedInstallName("X_Data"));
        }

        [Fact]
        public void PackageVersionFallsBackToTheParentOnlyBelowTheGameFolder()
        {
            using var site = new Site();
            string parent = site.NewDir();
            var svc = new ConfigService(site.NewDir());
            File.WriteAllText(Path.Combine(parent, "package_version.json"), "{\"Version\":\"1.0.0\",\"VersionCode\":100}");

            // A root named MyGame_old falls back to the parent's file (code 100), while one named
            // Other gets code 0, so the fallback depends on the folder name relative to GameDir.
            var cfg = new LauncherConfig { GameDir = "MyGame", InstallRoot = Path.Combine(parent, "MyGame_old") };
            Assert.Equal(100, svc.LoadPackageVersion(cfg).VersionCode);
            cfg.InstallRoot = Path.Combine(parent, "Other");
            Assert.Equal(0, svc.LoadPackageVersion(cfg).VersionCode);

            // 写在安装根下，且优先于父目录
            svc.SavePackageVersion(cfg, new PackageVersionInfo { Version = "1.0.1", VersionCode = 101 });
            cfg.InstallRoot = Path.Combine(parent, "MyGame");
            // Other exists only because the save created it; renamed to MyGame, a name that would
            // fall back, it shows its own 1.0.1 wins over the parent's 1.0.0.
            Directory.Move(Path.Combine(parent, "Other"), cfg.InstallRoot);
            Assert.Equal("1.0.1", svc.LoadPackageVersion(cfg).Version);
        }

        [Fact]
        public void LauncherConfigIsSavedEncrypted()
        {
            using var site = new Site();
            var svc = new ConfigService(site.NewDir());
            // The SDK value is set so the JSON check below can show it is stored by name.
            var cfg = new LauncherConfig { ChannelId = "official", Channels = { new ChannelConfig { Id = "official", Sdk = SdkType.Norvefen } } };
            svc.SaveLauncherConfig(cfg);

            byte[] bytes = File.ReadAllBytes(svc.LauncherConfigPath);
            Assert.True(ConfigCrypto.IsEncrypted(bytes));
            // The channel id is absent from the raw bytes, so the content is not plain text.
            Assert.DoesNotContain("official", System.Text.Encoding.UTF8.GetString(bytes));
            // An unsaved window position (NaN) must not make the save throw.
            var json = JsonDocument.Parse(ConfigCrypto.DecodeToString(bytes)).RootElement;
            // The enum is written as its name string, not as a number.
            Assert.Equal("Norvefen", json.GetProperty("Channels")[0].GetProperty("Sdk").GetString());
            Assert.Equal("NaN", json.GetProperty("MainWindowLeft").GetString());
        }
    }
}
