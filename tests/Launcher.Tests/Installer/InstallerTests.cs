extern alias boot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using boot::Bootstrapper.Models;
using boot::Bootstrapper.Services;
using boot::Bootstrapper.Services.EmbeddedSetup;
using Microsoft.Win32;
using Xunit;

namespace Launcher.Tests.Installer
{
    /// <summary>
    /// The installer's jobs on the payload that the pack step embeds (stubs/installer_config.json and
    /// the NsisSetup stand-in): App's start path, then the unpacked setup run through NsisRunner.
    /// </summary>
    public class InstallerTests : IDisposable
    {
        private const string UninstallRoot = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
        private readonly string _tmp = Path.Combine(Path.GetTempPath(), "boot_" + Guid.NewGuid().ToString("N"));
        private readonly List<string> _setups = new List<string>();
        private string? _key;

        public InstallerTests() => Directory.CreateDirectory(_tmp);

        public void Dispose()
        {
            if (_key != null) Registry.CurrentUser.DeleteSubKeyTree(UninstallRoot + _key, false);
            foreach (string setup in _setups) Directory.Delete(Path.GetDirectoryName(setup), true);
            Directory.Delete(_tmp, true);
        }

        // App.OnStartup's chain: verify and parse the embedded config, then unpack the setup.
        private (InstallerConfig config, string setup) Start()
        {
            string? json = ConfigExtractor.ExtractAndVerify("installer_config.enc");
            Assert.False(string.IsNullOrEmpty(json), "no packed config: run the pack step first (README)");
            var config = InstallerConfig.FromJson(json)!;
            string? enc = EmbeddedPayload.ExtractToTemp();
            Assert.NotNull(enc);
            string setup = EncryptedPackage.ExtractToTemp(enc);
            File.Delete(enc);
            _setups.Add(setup);
            _key = config.UninstallKey;
            return (config, setup);
        }

        private Task<int> Run(NsisRunner runner, string setup, InstallerConfig config, string root) =>
            runner.RunAsync(setup, root, config.InstallSizeBytes, true, false, true, Path.Combine(_tmp, "install.log"));

        [Fact]
        public void Start_VerifiesConfigAndUnpacksSetup()
        {
            var (config, setup) = Start();
            Assert.Equal("LP_Launcher_demo", config.UninstallKey);
            Assert.Equal(1048576, config.InstallSizeBytes);
            Assert.Equal("MZ", File.ReadAllText(setup).Substring(0, 2));
            // Field names match whatever their case.
            var lower = InstallerConfig.FromJson("{\"productname\":\"P\",\"ISUNINSTALLMODE\":true,\"requiredDiskSpaceMb\":7}")!;
            Assert.Equal(("P", true, 7L), (lower.ProductName, lower.IsUninstallMode, lower.RequiredDiskSpaceMB));
        }

        [Fact]
        public async Task Install_RunsSetupIntoRoot_AndDetectFindsItInRegistry()
        {
            var (config, setup) = Start();
            string root = Path.Combine(_tmp, "Demo Games", "demo");
            // A repair: the root already holds a game as big as the install, which the bar does not count.
            Directory.CreateDirectory(Path.Combine(root, "Game"));
            File.WriteAllBytes(Path.Combine(root, "Game", "data.bin"), new byte[config.InstallSizeBytes]);
            var runner = new NsisRunner();
            var progress = new List<double>();
            runner.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(NsisRunner.Progress)) progress.Add(runner.Progress); };

            Assert.Equal(0, await Run(runner, setup, config, root));
            Assert.True(File.Exists(Path.Combine(root, config.LauncherExeName + ".exe")));
            Assert.Contains(progress, p => p > 0);
            Assert.All(progress, p => Assert.True(p < 0.5, "progress " + p));
            string log = File.ReadAllText(Path.Combine(_tmp, "install.log"));
            Assert.Contains("desktop=1, quicklaunch=0, eula=1", log);
            Assert.Contains("exit: 0", log);
            Assert.True(InstallParamWriter.TryWrite(root, setup));
            Assert.Contains("setup.exe", File.ReadAllText(Path.Combine(root, "install_param.json")));

            // The root given here holds no launcher, so only the Uninstall key can find the copy.
            var info = InstalledVersionDetector.Detect(config.UninstallKey, config.LauncherExeName, _tmp);
            Assert.True(info.Found);
            Assert.Equal((root, "1.0.0", InstalledVersionDetector.ResolveNsisUninstaller(root)),
                (info.InstallLocation, info.Version, info.UninstallExePath));
        }

        [Fact]
        public async Task Cancel_KillsSetupAndGives1001()
        {
            var (config, setup) = Start();
            var runner = new NsisRunner();
            string root = Path.Combine(_tmp, "demo");
            var run = Run(runner, setup, config, root);
            runner.Cancel();
            Assert.Equal(1001, await run);
            // Stopped before it wrote anything: a setup left running would have installed the launcher.
            Assert.False(File.Exists(Path.Combine(root, config.LauncherExeName + ".exe")));
        }

        [Fact]
        public async Task Uninstall_RemovesFilesAndKey()
        {
            var (config, setup) = Start();
            string root = Path.Combine(_tmp, "demo");
            Assert.Equal(0, await Run(new NsisRunner(), setup, config, root));
            var info = InstalledVersionDetector.Detect(config.UninstallKey, config.LauncherExeName, root);

            Assert.Equal(0, InstalledVersionDetector.RunUninstall(info, keepData: false));
            Assert.False(File.Exists(info.LauncherExePath));
            Assert.False(InstalledVersionDetector.Detect(config.UninstallKey, config.LauncherExeName, root).Found);
            using (var key = Registry.CurrentUser.OpenSubKey(UninstallRoot + config.UninstallKey))
                Assert.Null(key);
        }

        [Fact]
        public async Task ErrorPaths_GiveNullOrTheSetupsCode()
        {
            Assert.Null(ConfigExtractor.ExtractAndVerify("missing.enc"));
            // A resource that is there but not LSEC-encrypted: the plain string table.
            Assert.Null(ConfigExtractor.ExtractAndVerify("Bootstrapper.Localization.Strings.en.txt"));
            string plain = Path.Combine(_tmp, "plain.enc");
            File.WriteAllText(plain, "MZ plain");
            Assert.ThrowsAny<Exception>(() => EncryptedPackage.ExtractToTemp(plain));

            // The setup cannot create a root below a file and aborts with 2; the runner hands it on.
            var (config, setup) = Start();
            Assert.Equal(2, await Run(new NsisRunner(), setup, config, Path.Combine(plain, "demo")));
        }
    }
}
