/*
 * Starts the launcher: parses the command line, answers a self-update verify run, loads the config,
 * sets the language, enforces a single instance, picks the channel, its skin and telemetry, signs
 * in when the channel has an SDK, then shows the main window. The statics here are what the other
 * files read app-wide; SyncConfig may be called from any thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using PCLauncher.Localization;
using PCLauncher.Models;
using PCLauncher.Models.Skin;
using PCLauncher.Models.Telemetry;
using PCLauncher.Services;
using PCLauncher.Services.Sdk;
using PCLauncher.Services.Skin;
using PCLauncher.Services.Telemetry;
using PCLauncher.Views;

namespace PCLauncher
{
    public partial class App : Application
    {
        /// <summary>
        /// volatile so a config published by SyncConfig on one thread is read fresh on others.
        /// Readers always get one whole instance.
        /// </summary>
        private static volatile LauncherConfig _config;
        /// <summary>
        /// Null until OnStartup builds it, so BeginSession and EndSession do nothing before that.
        /// </summary>
        private static TelemetryCoordinator _telemetry;

        /// <summary>当前生效的配置（与 MainViewModel 持有的是同一实例）。</summary>
        public static LauncherConfig CurrentConfig => _config;
        /// <summary>发布重新加载/保存后的配置；可在任意线程调用，不碰界面。</summary>
        public static void SyncConfig(LauncherConfig cfg) => _config = cfg;

        public static CliOptions Cli { get; private set; } = new CliOptions();
        /// <summary>
        /// Null until OnStartup runs.
        /// </summary>
        public static string[] RawArgs { get; private set; }
        /// <summary>
        /// Null when the channel list is null or no channel's Id equals the config's ChannelId.
        /// </summary>
        public static ChannelConfig? CurrentChannel { get; private set; }
        /// <summary>
        /// Set only for channels whose Sdk is not None; otherwise null, and the player-command
        /// handler skips logout.
        /// </summary>
        public static LoginSession CurrentLoginSession { get; private set; }
        public static SkinPack? ActiveSkin { get; private set; }

        /// <summary>
        /// Falls back to the localized App_Title text when there is no channel or its display name
        /// is blank.
        /// </summary>
        public static string GameDisplayName =>
            string.IsNullOrWhiteSpace(CurrentChannel?.DisplayName) ? I18n.Get("App_Title") : CurrentChannel.DisplayName;

        /// <summary>弹窗的所有者：当前激活的已显示窗口，否则可见的主窗口（最小化的不算）；都没有则不设，弹窗屏幕居中。</summary>
        public static void AttachDialogOwner(Window w)
        {
            var app = Current;
            if (app == null) return;
            // A minimized window stays IsVisible but would hide the dialog with it.
            bool Shown(Window x) => x != w && x.IsVisible && x.WindowState != WindowState.Minimized;
            // An active, shown window wins. The main window is used only when no such window
            // exists.
            var owner = app.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive && Shown(x));
            if (owner == null && app.MainWindow != null && Shown(app.MainWindow))
                owner = app.MainWindow;
            if (owner != null) w.Owner = owner;
            else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        /// <summary>登录成功：开始本账号的遥测会话（心跳 + 激活）。</summary>
        public static void BeginSession(SdkUserInfo user) => _ = _telemetry?.BeginSessionAsync(user, DeviceInfo.GetResolution());

        /// <summary>登出：停止本账号的心跳。</summary>
        public static void EndSession() => _telemetry?.EndSession();

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // 登录框等先于主窗口关闭时不能退出程序；主窗口出现后改为随主窗口关闭。
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            RawArgs = e.Args;
            Cli = CliOptions.Parse(e.Args);

            var configSvc = new ConfigService(null);
            // 自更新脚本用新版带校验参数启动：本地清单版本号与期望一致才写 verify_ok，然后退出。
            if (Cli.SelfUpdateVerify)
            {
                // On a version mismatch no file is written, and the process exits all the same.
                if (configSvc.LoadLauncherManifest().VersionCode == Cli.SelfUpdateExpect)
                {
                    // The marker is _update\verify_ok under the app folder, and the directory is
                    // created if it is missing.
                    var dir = Path.Combine(configSvc.AppDir, "_update");
                    Directory.CreateDirectory(dir);
                    File.WriteAllText(Path.Combine(dir, "verify_ok"), "ok");
                }
                Shutdown();
                return;
            }

            var cfg = configSvc.LoadLauncherConfig();
            SyncConfig(cfg);
            // A blank language setting leaves I18n.Instance.Language untouched here.
            if (!string.IsNullOrWhiteSpace(cfg.Language)) I18n.Instance.Language = cfg.Language;

            // A second launcher wakes the running one and exits before any channel, skin,
            // telemetry or login setup.
            if (cfg.SingleInstanceLauncher && !SingleInstance.TryAcquire())
            {
                SingleInstance.WakeOther();
                Shutdown();
                return;
            }

            // A null CurrentChannel means no skin, no-op telemetry and no login.
            CurrentChannel = cfg.Channels?.FirstOrDefault(c => c.Id == cfg.ChannelId);
            CefBootstrap.Initialize();
            TelemetrySelfTest.RunAll();

            var skin = CurrentChannel?.Skin;
            if (!string.IsNullOrWhiteSpace(skin))
            {
                // A skin value starting with "http", https included, is fetched remotely; any
                // other value goes to the local provider.
                ISkinProvider provider = skin.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                    ? new RemoteSkinProvider(null, cfg)
                    : new LocalSkinProvider();
                // An exception while loading is only logged, and start-up continues without that
                // skin.
                try { ActiveSkin = await provider.TryLoadAsync(skin); }
                catch (Exception ex) { Logger.Warn("皮肤加载失败: " + ex.Message); }
            }

            // Only the one SdkType value tested here gets the real telemetry client; every other
            // channel, or no channel, gets NoopTelemetry.
            IChannelTelemetry telemetry = CurrentChannel?.Sdk == SdkType.Norvefen
                ? new NorvefenTelemetry(HttpClientFactory.Get(cfg), CurrentChannel, cfg)
                : new NoopTelemetry();
            _telemetry = new TelemetryCoordinator(telemetry, configSvc.GetLauncherDisplayVersion(),
                DeviceInfo.GetOrCreateUuid(), DeviceInfo.GetOsString());
            // Player commands from the telemetry client arrive through this event and are handled
            // by OnPlayerCommand.
            _telemetry.PlayerCommandReceived += OnPlayerCommand;

            // Every SDK type other than None uses the same provider class.
            if (CurrentChannel != null && CurrentChannel.Sdk != SdkType.None)
            {
                var sdk = new NorvefenSdkProvider(null, cfg);
                // Awaited before the login window opens, so Login runs against an initialised SDK.
                await sdk.InitAsync(CurrentChannel);
                CurrentLoginSession = new LoginSession(sdk);
                // 取消登录即退出
                if (!CurrentLoginSession.Login())
                {
                    Shutdown();
                    return;
                }
            }

            MainWindow = new MainWindow();
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            MainWindow.Show();
        }

        /// <summary>心跳下发的玩家指令：在后台线程到达，切回 UI 线程处理，不阻塞心跳。</summary>
        private void OnPlayerCommand(object sender, PlayerCommand cmd) => Dispatcher.BeginInvoke(new Action(() =>
        {
            switch (cmd.Kind)
            {
                case PlayerCommandKind.Dialog:
                    PromptWindow.Show(GameDisplayName, cmd.Message);
                    break;
                // Both logout kinds only sign the account out. AppLogout below also shuts the
                // launcher down.
                case PlayerCommandKind.UserLogout:
                case PlayerCommandKind.GameRoleLogout:
                    CurrentLoginSession?.Logout();
                    break;
                case PlayerCommandKind.AppLogout:
                    CurrentLoginSession?.Logout();
                    Shutdown();
                    break;
                // Any other command kind is only logged.
                default:
                    Logger.Info("心跳指令: " + cmd.Kind);
                    break;
            }
        }));

        protected override void OnExit(ExitEventArgs e)
        {
            // Null when start-up ended early, such as in the verify run or in a second instance.
            _telemetry?.Dispose();
            base.OnExit(e);
        }
    }
}
