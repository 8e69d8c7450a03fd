using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using PCLauncher.Models;
using PCLauncher.Services;
using Xunit;

namespace Launcher.Tests.Services
{
    public class PackageTests
    {
        private const string Package = "game/Game_Win_1.0.1.zip";

        [Fact]
        public async Task DownloadsWholeThenResumesWithRangeThenTakesCompleteFileOn416()
        {
            using var site = new Site();
            byte[] expected = File.ReadAllBytes(Path.Combine(site.Dir, Package));
            string sha = site.Latest("game/version.json").GetProperty("packageSha256").GetString();
            string dest = Path.Combine(site.NewDir(), "_download", "Game_Win_1.0.1.zip.partial");
            var dl = new PackageDownloader(site.Http);

            var sink = new Sink<DownloadProgress>();
            await dl.DownloadAsync(site.Url(Package), dest, sink, CancellationToken.None);
            Assert.Equal(expected, File.ReadAllBytes(dest));
            Assert.Equal(sha, dl.ComputedSha256);
            // The last progress report is 100 percent.
            Assert.Equal(100, sink.Items.Last().Percent);

            // 断点续传：只留前 1000 字节，Range 续写并把前缀也算进 SHA-256
            File.WriteAllBytes(dest, expected.Take(1000).ToArray());
            // Keeping 1000 bytes makes the downloader ask for "bytes=1000-" and hash the kept
            // prefix along with the rest, so ComputedSha256 still matches the whole package.
            await dl.DownloadAsync(site.Url(Package), dest, new Sink<DownloadProgress>(), CancellationToken.None);
            Assert.Equal(expected, File.ReadAllBytes(dest));
            Assert.Equal(sha, dl.ComputedSha256);

            // 已完整：服务器答 416，文件不动，哈希整包复算
            await dl.DownloadAsync(site.Url(Package), dest, new Sink<DownloadProgress>(), CancellationToken.None);
            Assert.Equal(expected, File.ReadAllBytes(dest));
            Assert.Equal(sha, dl.ComputedSha256);

            Assert.Equal(new string[] { null, "bytes=1000-", "bytes=" + expected.Length + "-" },
                site.Requests(Package).Select(r => r.Range).ToArray());
        }

        [Fact]
        public async Task InstallVerifiesShaMovesContentIntoRootAndKeepsBackup()
        {
            using var site = new Site();
            string sha = site.Latest("game/version.json").GetProperty("packageSha256").GetString();
            string root = site.NewDir();
            // 旧版：同名条目会进备份，启动器自己的条目不动
            Directory.CreateDirectory(Path.Combine(root, "DemoGame_Data"));
            File.WriteAllText(Path.Combine(root, "DemoGame.exe"), "old");
            // package_version.json belongs to the launcher, so it must still read "{}" after the
            // install, while game entries with the same names go to the backup.
            File.WriteAllText(Path.Combine(root, "package_version.json"), "{}");
            string zip = Path.Combine(root, "_download", "Game_Win_1.0.1.zip");
            Directory.CreateDirectory(Path.GetDirectoryName(zip));
            File.Copy(Path.Combine(site.Dir, Package), zip);

            var stages = new Sink<InstallProgress>();
            // The expected hash is given in upper case and still passes.
            await new PackageInstaller { ExpectedSha256 = sha.ToUpperInvariant(), VerifyEntryCrc = "always" }
                .InstallAsync(zip, root, stages, CancellationToken.None);

            // 包里是 DemoGame/DemoGame.exe：exe 所在目录是内容根，顶层条目移进安装根
            using (var pkg = ZipFile.OpenRead(Path.Combine(site.Dir, Package)))
            using (var exe = new MemoryStream())
            {
                pkg.GetEntry("DemoGame/DemoGame.exe").Open().CopyTo(exe);
                Assert.Equal(exe.ToArray(), File.ReadAllBytes(Path.Combine(root, "DemoGame.exe")));
            }
            Assert.True(File.Exists(Path.Combine(root, "DemoGame_Data", "app.info")));
            Assert.Equal("{}", File.ReadAllText(Path.Combine(root, "package_version.json")));
            // The package's top folder DemoGame is flattened away, and the staging folder and the
            // zip are gone after success.
            Assert.False(Directory.Exists(Path.Combine(root, "DemoGame")));
            Assert.False(Directory.Exists(Path.Combine(root, "Game_staging")));
            Assert.False(File.Exists(zip));
            // Exactly one backup folder is made, and it holds the old exe.
            string backup = Assert.Single(Directory.GetDirectories(Path.Combine(root, "backup")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(backup, "DemoGame.exe")));
            // Stages are compared through their localized names. Distinct keeps the order in which
            // each first appears, so this also checks Verify, Extract, Backup, Replace in that
            // order.
            Assert.Equal(new[] { "Stage_Verify", "Stage_Extract", "Stage_Backup", "Stage_Replace" }.Select(k => PCLauncher.Localization.I18n.Get(k)),
                stages.Items.Select(p => p.Stage).Distinct());
        }

        [Fact]
        public async Task InstallRefusesWrongShaAndEntriesOutsideTheRoot()
        {
            using var site = new Site();
            string root = site.NewDir();
            string zip = Path.Combine(root, "pkg.zip");
            File.Copy(Path.Combine(site.Dir, Package), zip);
            await Assert.ThrowsAsync<InvalidDataException>(() => new PackageInstaller { ExpectedSha256 = new string('0', 64) }
                .InstallAsync(zip, root, new Sink<InstallProgress>(), CancellationToken.None));
            // A hash mismatch throws InvalidDataException and leaves the zip in place with no
            // staging folder.
            Assert.True(File.Exists(zip));
            Assert.False(Directory.Exists(Path.Combine(root, "Game_staging")));

            string evil = Path.Combine(root, "evil.zip");
            using (var z = ZipFile.Open(evil, ZipArchiveMode.Create))
            {
                z.CreateEntry("Game/X_Data/");
                using (var w = new StreamWriter(z.CreateEntry("Game/X.exe").Open())) w.Write("x");
                // Game/X.exe next to X_Data forms a valid layout, but "../escaped.txt" would land
                // in root when installing to root/inst. The installer must throw an IOException
                // that names that entry and write nothing outside.
                using (var w = new StreamWriter(z.CreateEntry("../escaped.txt").Open())) w.Write("x");
            }
            var ex = await Assert.ThrowsAsync<IOException>(() => new PackageInstaller { ExpectedSha256 = Sha256(evil) }
                .InstallAsync(evil, Path.Combine(root, "inst"), new Sink<InstallProgress>(), CancellationToken.None));
            Assert.Contains("../escaped.txt", ex.Message);
            Assert.False(File.Exists(Path.Combine(root, "escaped.txt")));
        }

        private static string Sha256(string file)
        {
            using var sha = SHA256.Create();
            using var fs = File.OpenRead(file);
            // Lowercase hex with no dashes, the same form as the hashes from the version manifest.
            return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }
    }
}
