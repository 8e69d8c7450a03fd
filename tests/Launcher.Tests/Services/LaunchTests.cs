/*
 * Starts a demo game laid out like a Unity build through GameExeResolver and GameLauncher, then
 * reads what the game wrote to its Player.log. GameProcessManager's static GameExited event is
 * used to wait for each run to end. The log shows the arguments and login data the game received.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using PCLauncher.Models;
using PCLauncher.Services;
using PCLauncher.Services.Sdk;
using Xunit;

namespace Launcher.Tests.Services
{
    public class LaunchTests
    {
        [Fact]
        public async Task StartsTheGameWithLoginFileAndUnitySwitchesAndReportsItsExit()
        {
            using var site = new Site();
            // Unity 布局：Game\DemoGame.exe 旁有 DemoGame_Data
            string root = site.NewDir();
            // Creating the _Data folder and taking its parent gives the game folder, and
            // DemoGame.exe from the test output is copied next to it.
            string gameDir = Directory.CreateDirectory(Path.Combine(root, "Game", "DemoGame_Data")).Parent.FullName;
            File.Copy(Path.Combine(AppContext.BaseDirectory, "DemoGame.exe"), Path.Combine(gameDir, "DemoGame.exe"));
            var cfg = new LauncherConfig { InstallRoot = root };
            string rel = GameExeResolver.FindRelative(root, cfg);
            // The resolved path is relative to the install root.
            Assert.Equal(Path.Combine("Game", "DemoGame.exe"), rel);

            var user = new SdkUserInfo { UserId = "10086", Timestamp = 1700000000, Extra = new() { ["uid"] = "10086" } };
            string log = await RunAsync(() => new GameLauncher().StartGame(root, rel, "-logFile -", 1280, 720, false, "vulkan",
                user, "norvefen", "7", "9", "20048"), gameDir);
            // Width 1280, height 720, windowed mode (fullscreen 0) and "vulkan" become Unity
            // switches after the extra args "-logFile -".
            Assert.Contains("args: -logFile - -screen-width 1280 -screen-height 720 -screen-fullscreen 0 -force-vulkan", log);
            Assert.Contains("\"sdk\":\"norvefen\",\"channel\":\"7\",\"ad\":\"9\",\"ts\":1700000000", log);
            Assert.Contains("\"uid\":\"10086\"", log);
            Assert.Contains("\"AppId\": \"20048\"", File.ReadAllText(Path.Combine(root, "game_runtime_config.json")));

            // 没有登录用户：上一局的登录文件被删掉，自动图形 API 不加参数
            log = await RunAsync(() => new GameLauncher().StartGame(root, rel, "", 1920, 1080, true, "auto",
                null, "none", null, null, null), gameDir);
            // With no extra args the switches come first, and the line break right after the
            // fullscreen switch shows that "auto" adds no API switch.
            Assert.Contains("args: -screen-width 1920 -screen-height 1080 -screen-fullscreen 1" + Environment.NewLine, log);
            Assert.Contains("login: none", log);
        }

        /// <summary>Starts the game, registers it and waits for GameExited with its pid; returns its Player.log.</summary>
        private static async Task<string> RunAsync(Func<System.Diagnostics.Process> start, string gameDir)
        {
            // The handler compares against pid, which stays -1 until the process has started, so
            // exits of other games are ignored.
            var exited = new TaskCompletionSource<int>();
            int pid = -1;
            Action<int> onExit = p => { if (p == pid) exited.TrySetResult(p); };
            GameProcessManager.GameExited += onExit;
            try
            {
                var process = start();
                pid = process.Id;
                GameProcessManager.Register(process);
                // Fails if no exit for this pid is reported within 30 s.
                Assert.Same(exited.Task, await Task.WhenAny(exited.Task, Task.Delay(30000)));
                return File.ReadAllText(Path.Combine(gameDir, "DemoGame_Data", "Player.log"));
            }
            finally { GameProcessManager.GameExited -= onExit; }
        }
    }
}
