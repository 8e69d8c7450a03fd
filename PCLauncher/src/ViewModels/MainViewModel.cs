/*
 * Drives the launcher's main window. The constructor loads the configuration and the installed
 * package record, and the remote manifest from CheckUpdateAsync is then turned into a
 * LauncherState. Every button text, visibility flag and command CanExecute is derived from that
 * state. A primary action runs the chain check update → disk-space and cache-drive checks →
 * download to a .partial file → install → launch. Pause cancels only the download token, and
 * resume re-enters the same chain. After launch the state becomes Playing, and a 1.5 s timer,
 * backed up by a process-exit event, restores the window once the game process is gone. News,
 * banners, background and stage size come first from the skin, local files or a cached remote
 * snapshot, and a remote UI snapshot fetched in the background is laid over them later.
 */
using PCLauncher.Localization;
using PCLauncher.Models;
using PCLauncher.Services;
using PCLauncher.Services.Sdk;
using PCLauncher.Services.Skin;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace PCLauncher.ViewModels
{
    public sealed class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Indexed by an announcement's TabId in RebuildNewsTabs; ids outside 0..2 fall back to the
        /// info key, so TabId 1 gets "MainWindow_Announcement" while TabId 7 gets
        /// "MainWindow_Info".
        /// </summary>
        private static readonly string[] NewsTabTitleKeys =
        {
            "MainWindow_News",
            "MainWindow_Announcement",
            "MainWindow_Info"
        };

        /// <summary>
        /// Loads and saves both the launcher configuration and the per-install package version
        /// record; every path change reloads _local through it.
        /// </summary>
        private readonly ConfigService _configSvc;
        /// <summary>
        /// Cancelled only by CancelOngoing, so the background remote UI fetch survives the
        /// per-operation tokens that GetToken keeps replacing.
        /// </summary>
        private readonly CancellationTokenSource _lifetimeCts = new CancellationTokenSource();
        /// <summary>
        /// Replaced by OpenSettings when proxy settings change; services built after that point get
        /// the new client because they read this field at construction.
        /// </summary>
        private HttpClient _http;
        private LauncherConfig _cfg;
        /// <summary>
        /// Installed package record; VersionCode 0 or below means no baseline version was written,
        /// which together with an existing game exe counts as an unversioned install.
        /// </summary>
        private PackageVersionInfo _local;
        /// <summary>
        /// Last successfully fetched manifest; stays null until CheckUpdateAsync succeeds once,
        /// which is why most getters read it through null-conditional access.
        /// </summary>
        private RemoteVersionManifest _remote;
        /// <summary>
        /// Token source for checks, prerequisite installs and self-update; GetToken swaps it on
        /// every call.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Kept apart from _cts so pausing cancels only the package download and leaves other
        /// operations alone; recreated for every download run.
        /// </summary>
        private CancellationTokenSource _downloadCts;
        /// <summary>
        /// Task of the running download pipeline, awaited by WaitDownloadIdleAsync so pause or
        /// abandon can wait for the pipeline to unwind before touching files or state.
        /// </summary>
        private System.Threading.Tasks.Task _downloadRun;
        /// <summary>
        /// Pause is carried out by cancelling the download token; this flag lets the pipeline's
        /// cancellation handler tell a pause apart from a real cancellation.
        /// </summary>
        private bool _isPaused;
        private readonly ObservableCollection<ResolutionOption> _resolutions = new ObservableCollection<ResolutionOption>();
        private ResolutionOption _selectedResolution;
        private bool _fullscreen;
        private readonly ObservableCollection<GraphicsApiOption> _graphicsApis = new ObservableCollection<GraphicsApiOption>();
        private GraphicsApiOption _selectedGraphicsApi;
        /// <summary>
        /// Starts expanded; only the player's toggle changes it.
        /// </summary>
        private bool _isPkgInfoExpanded = true;
        public ObservableCollection<SocialLink> SocialLinks { get; } = new ObservableCollection<SocialLink>();
        public ObservableCollection<SocialLink> ConfigItems { get; } = new ObservableCollection<SocialLink>();
        public ObservableCollection<AnnouncementItem> Announcements { get; } = new ObservableCollection<AnnouncementItem>();
        public ObservableCollection<NewsTabItem> NewsTabs { get; } = new ObservableCollection<NewsTabItem>();
        public ObservableCollection<BannerItem> Banners { get; } = new ObservableCollection<BannerItem>();

        /// <summary>
        /// Missing runtimes from the last check; an empty list means nothing is missing or the
        /// check was skipped because it failed.
        /// </summary>
        private List<PrerequisiteService.Result> _prereqFailed;
        /// <summary>
        /// Together with _prereqFailed this decides whether LaunchGameAsync runs the runtime check
        /// again: it does when no check has run yet or the last one left items missing.
        /// </summary>
        private bool _prereqChecked;

        // 进入“游戏中”状态后的自动检测（游戏退出后恢复启动器窗口）
        private bool _hasGameExe;
        /// <summary>
        /// Set once a matching game process has been counted during Playing; the window is restored
        /// only after this is true and the process is gone, or after an 8 s grace without it.
        /// </summary>
        private bool _sawGameProcess;
        /// <summary>
        /// Start of the Playing phase, used for the 8 s grace in TryRestoreAfterGame.
        /// </summary>
        private DateTime _playingSinceUtc;
        /// <summary>
        /// Created lazily and reused; ticks every 1.5 s while Playing and stops when the window is
        /// restored.
        /// </summary>
        private DispatcherTimer _playWatch;
        /// <summary>
        /// One-shot 30 s timer reused across game sessions; its tick stops it before doing
        /// anything.
        /// </summary>
        private DispatcherTimer _backupCleanupWatch;
        /// <summary>
        /// Executable name without extension used to count game processes; filled by EnterPlaying
        /// and lazily by GameProcessCount.
        /// </summary>
        private string _playingExeName;
        private LauncherState _state = LauncherState.Idle;
        private string _statusText = I18n.Get("Status_ClickCheck");
        private string _localVersionText = "";
        private string _latestVersionText = "";
        private string _releaseNotes = I18n.Get("Status_NoAnnouncement");
        private double _progressValue;
        private string _progressText = "";
        private string _backgroundImagePath;
        private string _incomingBackgroundPath;
        private string _backgroundVideoPath;
        private string _logoImagePath;
        /// <summary>
        /// Packaged defaults; ApplyActiveSkin replaces both with whatever SkinChrome.Resolve
        /// returns.
        /// </summary>
        private string _btnEnterImagePath = "pack://application:,,,/Assets/btn_enter.png";
        private string _btnEnterDisabledImagePath = "pack://application:,,,/Assets/btn_enter_hui.png";
        private string _skinDisplayName = "";
        private string _windowTitle = I18n.Get("App_Title");
        private int _selectedAnnouncementTab;
        private int _selectedBannerIndex = 0;
        private bool _hasNewsModule;
        /// <summary>
        /// Default stage equals the 1312×752 design size that the chrome getters divide by, so with
        /// no background size applied every scaled value equals its design value.
        /// </summary>
        private double _stageWidth = 1312;
        private double _stageHeight = 752;
        private bool _isNewsPanelExpanded = true;

        public MainViewModel()
        {
            // Order matters here: the config must be loaded and synced and the log directory set
            // before anything logs or reads _cfg, and _http must exist before ResolveBackground
            // and InitStageSize build RemoteUiService with it.
            _configSvc = new ConfigService(null);
            _cfg = _configSvc.LoadLauncherConfig();
            App.SyncConfig(_cfg);
            Logger.SetLogDir(_cfg.ResolvedLauncherLogDir);
            _local = _configSvc.LoadPackageVersion(_cfg);
            // Probes the install root for the game exe now, so HasLocalGame is valid before any
            // command or text is evaluated.
            RefreshInstallPresence();
            _http = HttpClientFactory.Get(_cfg);

            // Commands are created before anything can assign State, because the State setter
            // calls RaiseCanExecuteChanged on all of them. PrimaryCommand stays disabled while
            // IsBusy, which includes Playing.
            PrimaryCommand = new RelayCommand(async () => await OnPrimaryAsync(), () => !IsBusy);
            CheckUpdateCommand = new RelayCommand(async () => await CheckUpdateAsync(), () => !IsBusy);
            RepairCommand = new RelayCommand(async () => await OnRepairAsync(), () => CanRepair);
            ClearCacheCommand = new RelayCommand(async () => await OnClearCacheAsync(), () => !IsBusy);
            OpenWebsiteCommand = new RelayCommand(OpenWebsite);
            OpenLogDirCommand = new RelayCommand(OpenLogDir);
            SettingsCommand = new RelayCommand(OpenSettings);
            ChangeInstallPathCommand = new RelayCommand(async () => await OnChangeInstallPathAsync(), () => CanChangeInstallPath);
            LocateGameCommand = new RelayCommand(async () => await OnLocateGameAsync(), () => CanChangeInstallPath);
            AboutCommand = new RelayCommand(OpenAbout);
            // Only enabled in Downloading; a paused download keeps State at Downloading, so this
            // command stays enabled and can resume it.
            PauseResumeCommand = new RelayCommand(async () => await OnPauseResumeAsync(), () => State == LauncherState.Downloading);

            RefreshLocalVersionText();
            // The background is resolved before ApplyActiveSkin so that the skin can see a
            // remote-cache background, which it detects by "remote_ui" in the path, and leave it
            // in place.
            BackgroundImagePath = ResolveBackground();
            ApplyActiveSkin();
            InitResolutions();
            InitGraphicsApi();
            LoadSocialLinks();
            LoadAnnouncements();
            // Tab titles are stored with their resource key, so a language switch only re-reads
            // each key.
            I18n.Instance.PropertyChanged += (_, __) => RefreshNewsTabTitles();
            OfficialWeiboQrUrl = _cfg.OfficialWeiboQrUrl;
            // Runs after the background is resolved because it reads BackgroundImagePath to size
            // the stage.
            InitStageSize();
            // Fallback exit signal; the 1.5 s poll started in EnterPlaying also detects exit on
            // its own.
            GameProcessManager.GameExited += OnGameProcessExited;
        }

        // 兜底：GameProcessManager 回传的“游戏进程退出”事件，投递到 UI 线程处理。
        // 主恢复逻辑仍由 StartPlayWatch 的 1.5 秒轮询负责（见 TryRestoreAfterGame）。
        private void OnGameProcessExited(int pid)
        {
            // The event may arrive on a non-UI thread, so nothing is posted once the dispatcher is
            // shutting down; the pid is not inspected because TryRestoreAfterGame counts processes
            // itself.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                return;
            try
            {
                // BeginInvoke queues the restore and returns at once, so the thread raising the
                // event never waits on the UI.
                dispatcher.BeginInvoke(new Action(TryRestoreAfterGame));
            }
            catch (Exception ex)
            {
                Logger.Warn("投递游戏退出回调失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Reached from both the poll timer and the exit event, and it does nothing unless State is
        /// Playing, so repeated calls after a restore are no-ops. Example: launched at t=0 and a
        /// process seen at t=3 s and gone at t=60 s gives a restore on the next poll; a process
        /// never seen gives a restore on the first poll after t=8 s.
        /// </summary>
        private void TryRestoreAfterGame()
        {
            try
            {
                if (State != LauncherState.Playing) return;
                // Any live process marks the game as seen and keeps waiting.
                if (GameProcessCount() > 0) { _sawGameProcess = true; return; }

                // 先见到游戏、后消失时恢复主界面；尚未见到游戏进程时至少等 8 秒。
                double secs = (DateTime.UtcNow - _playingSinceUtc).TotalSeconds;
                if (!_sawGameProcess && secs < 8) return;

                // The timer is stopped before the state change, so no further tick can run this
                // again.
                StopPlayWatch();
                var win = Application.Current.MainWindow;
                if (win != null)
                {
                    // Only a minimized window is restored and activated; a window the player
                    // already brought back is left as it is.
                    if (win.WindowState == WindowState.Minimized)
                    {
                        win.WindowState = WindowState.Normal;
                        win.Activate();
                        win.ShowInTaskbar = true;
                    }
                }
                StatusText = I18n.Get("Status_RestoreAfterGame");
                // Leaving Playing clears IsBusy through the State setter, which re-enables the
                // primary and other commands.
                State = LauncherState.Ready;
            }
            catch (Exception ex) { Logger.Warn("恢复启动器窗口失败: " + ex.Message); }
        }

        // ===== 游戏中状态：自动检测 =====

        private void EnterPlaying()
        {
            // An empty path yields an empty name here, and GameProcessCount then re-resolves the
            // name itself.
            _playingExeName = System.IO.Path.GetFileNameWithoutExtension(GameExeResolver.FindAbsolute(_cfg.InstallRoot, _cfg) ?? "");
            // 若游戏进程当下已在跑，记下已见到，这样只要它之后消失就能检测到退出。
            _sawGameProcess = GameProcessCount() > 0;
            // Reference time for the 8 s grace in TryRestoreAfterGame.
            _playingSinceUtc = DateTime.UtcNow;
            // Playing makes IsBusy true, so primary, check, clear-cache and path commands are
            // disabled until the game exits.
            State = LauncherState.Playing;
            StatusText = I18n.Get("Status_GameLaunched");
            StartPlayWatch();
            // Every entry into Playing restarts the 30 s countdown.
            ScheduleStaleBackupCleanup();
        }

        /// <summary>
        /// 进入游戏约 30 秒后，若游戏仍在运行，清理上次安装遗留的旧版备份目录。
        /// </summary>
        private void ScheduleStaleBackupCleanup()
        {
            // The handler is attached only once and stops the timer before acting, so each
            // schedule fires exactly once. Backups are deleted only if the game is still running
            // at that moment, and an exit within 30 s skips the deletion.
            if (_backupCleanupWatch == null)
            {
                _backupCleanupWatch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
                _backupCleanupWatch.Tick += (_, __) =>
                {
                    _backupCleanupWatch.Stop();
                    if (GameProcessCount() > 0)
                        PackageInstaller.TryDeleteAllBackups(_cfg.InstallRoot);
                };
            }
            // Stop before Start restarts the full 30 s interval when a countdown is already
            // running.
            _backupCleanupWatch.Stop();
            _backupCleanupWatch.Start();
        }

        private void StartPlayWatch()
        {
            // Built on first use; the IsEnabled check avoids restarting the interval when Playing
            // is entered again while the timer runs.
            if (_playWatch == null)
            {
                _playWatch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
                _playWatch.Tick += (_, __) => TryRestoreAfterGame();
            }
            if (!_playWatch.IsEnabled) _playWatch.Start();
        }

        private void StopPlayWatch()
        {
            _playWatch?.Stop();
        }

        /// <summary>
        /// Returns true only when the launcher is not Playing and no matching game process exists.
        /// A game found running outside Playing, for example started before the launcher, switches
        /// the launcher into Playing so the watch can restore it later. Callers abort on false.
        /// </summary>
        private bool EnsureGameNotRunning()
        {
            if (State != LauncherState.Playing && GameProcessCount() <= 0)
                return true;
            Views.PromptWindow.Show(I18n.Get("Msg_GameRunningTitle"), I18n.Get("Msg_GameRunningBody"));
            if (State != LauncherState.Playing)
                EnterPlaying();
            return false;
        }

        /// <summary>
        /// Returns the current object; OpenSettings replaces _cfg with a reloaded instance, so
        /// holders of an earlier reference see stale values.
        /// </summary>
        public LauncherConfig Cfg => _cfg;
        public string ChannelInfo => App.CurrentChannel.DisplayName;

        public LauncherState State
        {
            get => _state;
            set
            {
                // Every property and command that depends on State is raised here; a new
                // state-dependent property must be added to this list or bindings will not refresh
                // on state changes.
                if (SetProperty(ref _state, value))
                {
                    OnPropertyChanged(nameof(IsBusy));
                    OnPropertyChanged(nameof(PrimaryButtonText));
                    OnPropertyChanged(nameof(PrimaryCtaText));
                    OnPropertyChanged(nameof(ProgressVisible));
                    OnPropertyChanged(nameof(IsDownloading));
                    OnPropertyChanged(nameof(ShowProgressDetail));
                    OnPropertyChanged(nameof(ShowPkgInfo));
                    OnPropertyChanged(nameof(GameSizeText));
                    OnPropertyChanged(nameof(GameSizeLabel));
                    OnPropertyChanged(nameof(GameFreeSpaceText));
                    OnPropertyChanged(nameof(CanShowLocateLink));
                    OnPropertyChanged(nameof(CanChangeInstallPath));
                    OnPropertyChanged(nameof(CanRepair));
                    OnPropertyChanged(nameof(VersionFooterText));
                    RaiseCommands();
                }
            }
        }

        /// <summary>
        /// Playing counts as busy, and a paused download stays in Downloading, so the Can*
        /// properties below add IsPaused to reopen path and repair actions while paused.
        /// </summary>
        public bool IsBusy => State == LauncherState.Preparing || State == LauncherState.Checking ||
                              State == LauncherState.Downloading || State == LauncherState.Installing ||
                              State == LauncherState.Playing;
        public bool IsDownloading => State == LauncherState.Downloading;
        public bool ShowProgressDetail => State == LauncherState.Downloading || State == LauncherState.Installing;

        /// <summary>
        /// Preparing and Checking show the bar without the detail text that ShowProgressDetail
        /// limits to Downloading and Installing.
        /// </summary>
        public bool ProgressVisible => State == LauncherState.Downloading || State == LauncherState.Installing || State == LauncherState.Preparing
                                       || State == LauncherState.Checking;

        /// <summary>
        /// 底部改为进度条后，版本说明仅在非下载态或暂停时显示。
        /// </summary>
        public bool ShowPkgInfo => IsPkgInfoExpanded && (!ProgressVisible || IsPaused);

        /// <summary>
        /// 玩家是否展开“游戏信息”面板。
        /// </summary>
        public bool IsPkgInfoExpanded
        {
            get => _isPkgInfoExpanded;
            set
            {
                // Change notification of ShowPkgInfo is only needed when the flag actually
                // changed.
                if (!SetProperty(ref _isPkgInfoExpanded, value)) return;
                OnPropertyChanged(nameof(ShowPkgInfo));
            }
        }

        public void TogglePkgInfo() => IsPkgInfoExpanded = !IsPkgInfoExpanded;

        /// <summary>
        /// 下载暂停时可更改路径 / 修复游戏 / 显示“已安装？点此定位”。
        /// </summary>
        public bool CanChangeInstallPath => !IsBusy || IsPaused;
        /// <summary>
        /// IsPaused is not part of State, so every place that flips _isPaused raises these three
        /// properties by hand.
        /// </summary>
        public bool CanRepair => !IsBusy || IsPaused;
        public bool CanShowLocateLink => !IsBusy || IsPaused;

        public string PrimaryButtonText
        {
            // Does not look at install presence; PrimaryCtaText is the variant that says install
            // or enter depending on HasLocalGame.
            get => State switch
            {
                LauncherState.Preparing => I18n.Get("State_Preparing"),
                LauncherState.UpdateAvailable => I18n.Get("State_UpdateAvailable"),
                LauncherState.Downloading => I18n.Get("State_Downloading"),
                LauncherState.Installing => I18n.Get("State_Installing"),
                LauncherState.Checking => I18n.Get("State_Checking"),
                LauncherState.Playing => I18n.Get("Cta_Playing"),
                _ => I18n.Get("State_StartGame"),
            };
        }

        /// <summary>
        /// Cached value from RefreshInstallPresence, not a fresh disk probe; anything that changes
        /// the install root or the files must call RefreshInstallPresence first.
        /// </summary>
        private bool HasLocalGame => _hasGameExe;

        /// <summary>
        /// 有游戏主程序但未写入基线版本号的安装目录。
        /// </summary>
        private bool HasUnversionedInstall =>
            HasLocalGame && !(_local.VersionCode > 0);

        private void RefreshInstallPresence()
        {
            // A non-empty absolute exe path is the only test for an installed game; the version
            // record plays no part in it.
            _hasGameExe = !string.IsNullOrEmpty(GameExeResolver.FindAbsolute(_cfg.InstallRoot, _cfg));
            OnPropertyChanged(nameof(PrimaryCtaText));
            OnPropertyChanged(nameof(PrimaryButtonText));
            OnPropertyChanged(nameof(VersionFooterText));
        }

        /// <summary>
        /// 未安装 且 玩家未手动指定 → 选一个推荐分区作为安装路径，并持久化。
        /// </summary>
        private void ApplyRecommendedRootIfNotInstalled()
        {
            // Both paths are normalized before comparing, so "D:\Games\X\" and "d:\games\x" match
            // and nothing is saved. A path that GetFullPath rejects counts as a mismatch and gets
            // overwritten.
            try
            {
                var rec = InstallRootRecommender.Recommend(null, _cfg.ResolvedInstallFolderName);
                if (rec == null)
                {
                    Logger.Info("[推荐位置] 无合格候选，保留现有安装路径展示");
                    return;
                }
                var current = _cfg.InstallRoot;
                bool alreadyMatch = false;
                try
                {
                    if (!string.IsNullOrWhiteSpace(current))
                    {
                        alreadyMatch = string.Equals(
                            System.IO.Path.GetFullPath(rec.FullPath).TrimEnd('\\'),
                            System.IO.Path.GetFullPath(current).TrimEnd('\\'),
                            StringComparison.OrdinalIgnoreCase);
                    }
                }
                catch { alreadyMatch = false; }
                if (alreadyMatch)
                    return;

                Logger.Info($"[推荐位置] 未安装且非用户指定：安装路径 {current} → {rec.FullPath}");
                // InstallRootUserPicked is not set here, so a later run may apply another
                // recommendation; only the folder dialogs and locate set that flag.
                _cfg.InstallRoot = rec.FullPath;
                try { _configSvc.SaveUserConfig(_cfg); }
                catch (Exception ex) { Logger.Warn($"[推荐位置] 持久化推荐路径失败: {ex.Message}"); }

                // The recommended folder may already hold the game, so presence is probed again
                // before the texts refresh.
                RefreshInstallPresence();
                OnPropertyChanged(nameof(GameInstallPathText));
                OnPropertyChanged(nameof(GameFreeSpaceText));
            }
            catch (Exception ex)
            {
                Logger.Warn($"[推荐位置] 应用推荐路径失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Recomputes the state from cached data without network access. Example: no exe gives
        /// Idle, no manifest gives Idle, local 105 vs remote 106 gives UpdateAvailable, and local 0
        /// with an exe present gives Ready because unversioned installs are never offered an update
        /// here.
        /// </summary>
        private void ApplyLocalRemoteState()
        {
            RefreshInstallPresence();
            if (!HasLocalGame)
            {
                State = LauncherState.Idle;
                StatusText = I18n.Get("Status_NotInstalled");
            }
            else if (_remote == null)
            {
                State = LauncherState.Idle;
                StatusText = I18n.Get("Status_ClickCheck");
            }
            else if (HasUnversionedInstall || _local.VersionCode >= _remote.Latest.VersionCode)
            {
                State = LauncherState.Ready;
                StatusText = I18n.Get("Status_Latest");
            }
            else
            {
                State = LauncherState.UpdateAvailable;
                // A forced update only changes the wording here; LaunchGameAsync is what refuses
                // to launch before updating.
                StatusText = _remote.Latest.ForceUpdate
                    ? I18n.Get("Status_ForceUpdate", _remote.Latest.Version)
                    : I18n.Get("Status_NewVersion", _remote.Latest.Version);
            }
        }

        /// <summary>
        /// UpdateAvailable without a local game reads as an install, so a fresh machine never sees
        /// an update label.
        /// </summary>
        public string PrimaryCtaText => State switch
        {
            LauncherState.Downloading => I18n.Get("Cta_Downloading"),
            LauncherState.Installing => I18n.Get("Cta_Installing"),
            LauncherState.Preparing => I18n.Get("State_Preparing"),
            LauncherState.Checking => I18n.Get("State_Checking"),
            LauncherState.Playing => I18n.Get("Cta_Playing"),
            LauncherState.UpdateAvailable => HasLocalGame ? I18n.Get("State_UpdateAvailable") : I18n.Get("Cta_InstallGame"),
            LauncherState.Ready or LauncherState.Offline => HasLocalGame
                ? I18n.Get("Cta_EnterGame")
                : I18n.Get("Cta_InstallGame"),
            _ => HasLocalGame ? I18n.Get("State_StartGame") : I18n.Get("Cta_InstallGame")
        };

        public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }

        public string LocalVersionText
        {
            get => _localVersionText;
            // The footer depends on these texts, so it is raised with them.
            set { if (SetProperty(ref _localVersionText, value)) OnPropertyChanged(nameof(VersionFooterText)); }
        }

        public string LatestVersionText
        {
            get => _latestVersionText;
            set { if (SetProperty(ref _latestVersionText, value)) OnPropertyChanged(nameof(VersionFooterText)); }
        }

        /// <summary>
        /// 启动页右下角版本号：优先本地游戏版本；未安装时使用服务器最新版本。
        /// </summary>
        public string VersionFooterText
        {
            get
            {
                // Example: an installed "1.2.3" with code 5 shows "V1.2.3"; with nothing installed
                // and a remote "1.3.0" it shows "V1.3.0"; with neither it shows a dash. A
                // placeholder local version falls through to the remote one.
                if (HasLocalGame && _local.VersionCode > 0 && !IsPlaceholderVersion(_local.Version))
                    return "V" + _local.Version;
                var latest = _remote?.Latest?.Version;
                if (!string.IsNullOrWhiteSpace(latest))
                    return "V" + latest;
                return "—";
            }
        }

        public string ReleaseNotes
        {
            get => _releaseNotes;
            set => SetProperty(ref _releaseNotes, value);
        }

        public double ProgressValue { get => _progressValue; set => SetProperty(ref _progressValue, value); }

        /// <summary>进度条下方文字</summary>
        public string ProgressText { get => _progressText; set => SetProperty(ref _progressText, value); }

        public string BackgroundImagePath
        {
            get => _backgroundImagePath;
            set => SetProperty(ref _backgroundImagePath, value);
        }

        /// <summary>更换背景淡入层（透明度交叉，避免黑闪）</summary>
        public string IncomingBackgroundPath
        {
            // Set only by ApplyRemoteSnapshot while fading is enabled; the view fades this layer
            // in and then calls CommitBackgroundFade.
            get => _incomingBackgroundPath;
            private set => SetProperty(ref _incomingBackgroundPath, value);
        }

        /// <summary>
        /// 非首屏背景更换：新图先淡入 → 再提交为底图。
        /// </summary>
        public bool BackgroundFadeEnabled { get; set; }

        /// <summary>
        /// The incoming layer is cleared first and then promoted to the base image; an empty
        /// incoming path only clears the layer. Stage size is not changed here.
        /// </summary>
        public void CommitBackgroundFade()
        {
            var incoming = IncomingBackgroundPath;
            IncomingBackgroundPath = null;
            if (string.IsNullOrWhiteSpace(incoming))
                return;
            BackgroundImagePath = incoming;
        }

        public string BackgroundVideoPath
        {
            get => _backgroundVideoPath;
            set => SetProperty(ref _backgroundVideoPath, value);
        }

        /// <summary>
        /// Reads the field, so whoever assigns BackgroundVideoPath must also raise
        /// HasBackgroundVideo, as ResolveBackgroundVideoAsync and ApplyActiveSkin do.
        /// </summary>
        public bool HasBackgroundVideo => !string.IsNullOrEmpty(_backgroundVideoPath);

        public string LogoImagePath
        {
            get => _logoImagePath;
            set => SetProperty(ref _logoImagePath, value);
        }

        /// <summary>
        /// Same rule as HasBackgroundVideo: ApplyActiveSkin raises it after setting the logo.
        /// </summary>
        public bool HasLogo => !string.IsNullOrEmpty(_logoImagePath);

        public string BtnEnterImagePath
        {
            get => _btnEnterImagePath;
            private set => SetProperty(ref _btnEnterImagePath, value);
        }

        public string BtnEnterDisabledImagePath
        {
            get => _btnEnterDisabledImagePath;
            private set => SetProperty(ref _btnEnterDisabledImagePath, value);
        }

        public string SkinDisplayName
        {
            get => _skinDisplayName;
            set => SetProperty(ref _skinDisplayName, value);
        }

        public string WindowTitle
        {
            get => _windowTitle;
            set => SetProperty(ref _windowTitle, value);
        }

        /// <summary>
        /// Reads the live config; OpenSettings raises it after reloading.
        /// </summary>
        public string OfficialWebsiteUrl => _cfg.OfficialWebsiteUrl;

        /// <summary>
        /// 是否配置了启动器远程配置地址；配置时隐藏本地官网/客服入口。
        /// </summary>
        public bool HasRemoteConfigUrl => !string.IsNullOrWhiteSpace(App.CurrentChannel?.ConfigUrl);

        /// <summary>
        /// A configured remote config address hides the local website and customer-service entries;
        /// ShowOfficialWebsite and ShowCustomerService both build on this flag.
        /// </summary>
        public bool ShowLocalChromeLinks => !HasRemoteConfigUrl;

        /// <summary>
        /// 是否显示官网图标：未配置远程配置地址且官网地址有效时显示。
        /// </summary>
        public bool ShowOfficialWebsite => ShowLocalChromeLinks && HasConfiguredUrl(_cfg.OfficialWebsiteUrl);

        // 官网图标颜色：配置了 LauncherWebUrl 时显示金色图标，否则显示红色图标
        public bool ShowGoldOfficialSiteIcon => ShowOfficialWebsite && HasLauncherWeb;
        /// <summary>
        /// Exactly one of the gold or red icon flags can be true, and only when ShowOfficialWebsite
        /// is true.
        /// </summary>
        public bool ShowRedOfficialSiteIcon => ShowOfficialWebsite && !HasLauncherWeb;
        /// <summary>
        /// True when any configured social link has a real URL and a name containing the
        /// customer-service word or "Customer" in any case.
        /// </summary>
        public bool ShowCustomerService => ShowLocalChromeLinks
                                           && (_cfg.SocialLinks?.Any(s => s != null && HasConfiguredUrl(s.Url) && IsCustomerServiceName(s.Name)) ?? false);

        public bool HasConfigItems => ConfigItems.Count > 0;

        public int SelectedAnnouncementTab
        {
            get => _selectedAnnouncementTab;
            set
            {
                // IsSelected is re-synced even when the value did not change, because
                // RebuildNewsTabs writes the field directly and then raises this property.
                var changed = SetProperty(ref _selectedAnnouncementTab, value);
                foreach (var tab in NewsTabs)
                    tab.IsSelected = tab.Id == _selectedAnnouncementTab;
                if (changed)
                {
                    OnPropertyChanged(nameof(CurrentAnnouncements));
                    OnPropertyChanged(nameof(VisibleAnnouncements));
                    OnPropertyChanged(nameof(HasCurrentAnnouncements));
                }
            }
        }

        public int SelectedBannerIndex
        {
            get => _selectedBannerIndex;
            set
            {
                if (Banners.Count == 0)
                { SetProperty(ref _selectedBannerIndex, 0); return; }
                // Wraps in both directions: with 3 banners, 3 becomes 0 and -1 becomes ((-1 % 3) +
                // 3) % 3 = 2. With no banners the index is forced to 0.
                int normalized = ((value % Banners.Count) + Banners.Count) % Banners.Count;
                if (SetProperty(ref _selectedBannerIndex, normalized))
                {
                    OnPropertyChanged(nameof(CurrentBannerImageUrl));
                    OnPropertyChanged(nameof(BannerDots));
                }
            }
        }

        /// <summary>
        /// Lazy LINQ re-evaluated on each read, so raising the property after Announcements changes
        /// is enough for bindings.
        /// </summary>
        public IEnumerable<AnnouncementItem> CurrentAnnouncements =>
            Announcements.Where(a => a.TabId == _selectedAnnouncementTab).OrderBy(a => a.Sort);

        /// <summary>
        /// 每个 Tab 最多展示 4 条公告。
        /// </summary>
        public IEnumerable<AnnouncementItem> VisibleAnnouncements =>
            CurrentAnnouncements.Take(4);

        /// <summary>
        /// False both for an empty feed and for a selected tab with no items.
        /// </summary>
        public bool HasCurrentAnnouncements => CurrentAnnouncements.Any();
        public bool HasBanners => Banners.Count > 0;

        /// <summary>
        /// 当前渠道是否配置了 LauncherWebUrl；配置时隐藏原生公告/轮播。
        /// </summary>
        public bool HasLauncherWeb =>
            !string.IsNullOrWhiteSpace(App.CurrentChannel?.LauncherWebUrl);

        public bool HasNewsModule { get => _hasNewsModule; set => SetProperty(ref _hasNewsModule, value); }

        public double StageWidth
        {
            get => _stageWidth;
            set
            {
                // Every stage-scaled value and the window size depend on the stage, so any change
                // triggers NotifyStageChrome.
                if (SetProperty(ref _stageWidth, value))
                    NotifyStageChrome();
            }
        }

        public double StageHeight
        {
            get => _stageHeight;
            set
            {
                if (SetProperty(ref _stageHeight, value))
                    NotifyStageChrome();
            }
        }

        /// <summary>右上角浮层边距，按 1312×752 设计尺寸等比缩放。</summary>
        public Thickness OverlayMargin => new Thickness(
            Math.Max(8, StageWidth * 12.0 / 1312.0),
            Math.Max(8, StageHeight * 12.0 / 752.0),
            Math.Max(10, StageWidth * 24.0 / 1312.0),
            Math.Max(8, StageHeight * 16.0 / 752.0));

        /// <summary>主 Logo 是否显示。</summary>
        public bool ShowMainLogo => _cfg.ShowMainLogo;

        /// <summary>主 Logo 位图左上角在窗口内的偏移（设计稿 15,70）。</summary>
        public double LogoOverhangLeft
        {
            get
            {
                // Example: a 1312-wide stage gives 15 and a 2624-wide one gives 30; with the logo
                // hidden it is 0, so the window is exactly the stage.
                if (!ShowMainLogo) return 0;
                return Math.Max(0, StageWidth * 15.0 / 1312.0);
            }
        }

        public double LogoOverhangTop
        {
            get
            {
                // A 752-high stage gives 70; it scales with height only.
                if (!ShowMainLogo) return 0;
                return Math.Max(0, StageHeight * 70.0 / 752.0);
            }
        }

        /// <summary>窗口 = 启动器底图 + Logo 左、上外延。</summary>
        public double WindowWidth => StageWidth + LogoOverhangLeft;

        /// <summary>
        /// The window grows by the logo overhang so the logo can stick out above and left of the
        /// background.
        /// </summary>
        public double WindowHeight => StageHeight + LogoOverhangTop;

        /// <summary>主 Logo 绘制尺寸（设计稿 404×252，随启动器尺寸等比）。</summary>
        public double LogoWidth => Math.Max(120, StageWidth * 404.0 / 1312.0);

        /// <summary>
        /// Each size has a floor: a 376-high stage gives 252/2 = 126, while a 200-high one gives 72
        /// instead of 67.
        /// </summary>
        public double LogoHeight => Math.Max(72, StageHeight * 252.0 / 752.0);

        /// <summary>角落图标直径 44，随启动器尺寸等比缩放。</summary>
        public double ChromeIconSize => Math.Max(28, StageHeight * 44.0 / 752.0);

        /// <summary>
        /// Reassigning SizeToContent to the same value has no effect in WPF, so it is switched to
        /// Manual and back to make the window re-measure to the new stage and logo sizes.
        /// </summary>
        private void NotifyStageChrome()
        {
            OnPropertyChanged(nameof(OverlayMargin));
            OnPropertyChanged(nameof(LogoOverhangLeft));
            OnPropertyChanged(nameof(LogoOverhangTop));
            OnPropertyChanged(nameof(WindowWidth));
            OnPropertyChanged(nameof(WindowHeight));
            OnPropertyChanged(nameof(LogoWidth));
            OnPropertyChanged(nameof(LogoHeight));
            OnPropertyChanged(nameof(ChromeIconSize));
            var win = Application.Current?.MainWindow;
            if (win != null)
            {
                win.SizeToContent = SizeToContent.Manual;
                win.SizeToContent = SizeToContent.WidthAndHeight;
            }
        }

        /// <summary>
        /// Uses the clamped BannerIndex, so a stale index after a feed swap still yields a valid
        /// banner.
        /// </summary>
        public string CurrentBannerImageUrl =>
            Banners.Count == 0 ? null : Banners[BannerIndex].ImageUrl;

        /// <summary>
        /// Clamps instead of wrapping: with 3 banners an index of 5 gives 2 and a negative one
        /// gives 0.
        /// </summary>
        private int BannerIndex => _selectedBannerIndex >= 0
            ? ((_selectedBannerIndex < Banners.Count) ? _selectedBannerIndex : (Banners.Count - 1))
            : 0;

        /// <summary>
        /// New BannerDot objects are built on every read, so raising this property is what rebuilds
        /// the dots.
        /// </summary>
        public IEnumerable<BannerDot> BannerDots =>
            Banners.Select((_, i) => new BannerDot { Index = i, IsSelected = i == _selectedBannerIndex });

        /// <summary>公告底区滑出/收回。</summary>
        public bool IsNewsPanelExpanded
        {
            get => _isNewsPanelExpanded;
            set
            {
                if (SetProperty(ref _isNewsPanelExpanded, value))
                    OnPropertyChanged(nameof(NewsRailArrowText));
            }
        }

        /// <summary>
        /// Arrow text only; the panel animation is driven by IsNewsPanelExpanded.
        /// </summary>
        public string NewsRailArrowText => _isNewsPanelExpanded ? ">" : "<";

        public void ToggleNewsPanel() => IsNewsPanelExpanded = !IsNewsPanelExpanded;

        private void InitStageSize()
        {
            // 按启动器底图尺寸设置舞台大小
            TryApplyBackgroundSize(BackgroundImagePath);
            // Applies the cached remote snapshot at startup; BackgroundFadeEnabled is still false
            // then, so a cached background replaces the base image directly and sizes the stage.
            var ch = App.CurrentChannel;
            if (ch == null || !RemoteUiService.HasRemoteUiUrls(ch)) return;
            var ui = new RemoteUiService(_http, ch.Id);
            var snap = ui.LoadCache(ch);
            ApplyRemoteSnapshot(snap, fromCache: true, replaceBackground: true);
        }

        /// <summary>
        /// 远程 UI 刷新：先套用本地缓存，再后台拉取最新快照并叠加到窗口上。
        /// 未配置任何远程 UI 地址的渠道直接隐藏公告区。
        /// 刷新失败静默记日志，不阻断启动器基础能力。
        /// </summary>
        public Task EnsureRemoteUiReadyAsync()
        {
            // Returns a completed task at once; the network refresh runs detached, and errors stay
            // inside RefreshRemoteUiAsync.
            var ch = App.CurrentChannel;
            if (ch == null) return Task.CompletedTask;
            if (!RemoteUiService.HasRemoteUiUrls(ch))
            {
                UpdateNewsModuleVisibility(hasRemoteUrl: false);
                return Task.CompletedTask;
            }

            var ui = new RemoteUiService(_http, ch.Id);
            // The cache is applied first only when it holds a background, so the window shows the
            // last known look while the fetch runs.
            if (ui.HasCachedBackground())
                ApplyRemoteSnapshot(ui.LoadCache(ch), fromCache: true, replaceBackground: true);
            // The fetch is intentionally not awaited so the caller is not held up by the network.
            _ = RefreshRemoteUiAsync();
            return Task.CompletedTask;
        }

        private async Task RefreshRemoteUiAsync()
        {
            var ch = App.CurrentChannel;
            if (ch == null) return;
            if (!RemoteUiService.HasRemoteUiUrls(ch))
            {
                UpdateNewsModuleVisibility(hasRemoteUrl: false);
                return;
            }
            try
            {
                // Uses the lifetime token, so only CancelOngoing stops this fetch; cancellation is
                // silent and other errors are only logged.
                var snap = await new RemoteUiService(_http, ch.Id).FetchAsync(ch, _lifetimeCts.Token);
                // Invoke runs the apply on the UI thread whichever thread the await resumed on,
                // because it touches bound collections and properties.
                Application.Current?.Dispatcher?.Invoke(() => ApplyRemoteSnapshot(snap, fromCache: false, replaceBackground: true));
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Logger.Warn("远程 UI 刷新失败: " + ex.Message); }
        }

        /// <summary>
        /// 把一份远程快照叠加到窗口上。仅当快照包含一个组件的内容时才覆盖。
        /// </summary>
        private void ApplyRemoteSnapshot(RemoteUiSnapshot snap, bool fromCache, bool replaceBackground = true)
        {
            // A component is replaced only when the snapshot has content for it, so an empty
            // remote feed or config list keeps what was shown before.
            if (snap.Feed != null && (snap.Feed.Items.Count > 0 || snap.Feed.Banners.Count > 0))
                ApplyFeed(snap.Feed);

            if (snap.ConfigItems.Count > 0)
            {
                ConfigItems.Clear();
                foreach (var item in snap.ConfigItems)
                    ConfigItems.Add(item);
                OnPropertyChanged(nameof(HasConfigItems));
            }

            // A remote background is used only once it exists as a local file.
            if (replaceBackground && !string.IsNullOrWhiteSpace(snap.BackgroundPath) && File.Exists(snap.BackgroundPath))
            {
                // An identical path in any case changes nothing. With fading on, the new image
                // goes to the incoming layer and the stage size is left alone; otherwise it
                // replaces the base image and the stage takes the snapshot's size, or the image's
                // pixel size when the snapshot has none.
                bool sameAsCurrent = string.Equals(BackgroundImagePath, snap.BackgroundPath, StringComparison.OrdinalIgnoreCase);
                if (BackgroundFadeEnabled && !sameAsCurrent)
                    IncomingBackgroundPath = snap.BackgroundPath;
                else if (!sameAsCurrent)
                {
                    BackgroundImagePath = snap.BackgroundPath;
                    if (snap.StageWidth > 0 && snap.StageHeight > 0)
                    {
                        StageWidth = snap.StageWidth;
                        StageHeight = snap.StageHeight;
                    }
                    else
                        TryApplyBackgroundSize(snap.BackgroundPath);
                }
            }

            // 按当前渠道是否配置公告地址刷新公告区可见性。
            var ch = App.CurrentChannel;
            // Visibility is recomputed last because it depends on the announcement and banner
            // counts set above.
            bool hasRemoteUrl = ch != null && new RemoteUiService(_http, ch.Id).HasNewsOrFlashUrl(ch);
            UpdateNewsModuleVisibility(hasRemoteUrl);
        }

        private void ApplyFeed(AnnouncementFeed feed)
        {
            // Replaces rather than merges: old announcements and banners are dropped before the
            // new ones are added.
            if (feed == null) return;
            Announcements.Clear();
            Banners.Clear();
            foreach (var it in feed.Items)
                Announcements.Add(it);
            foreach (var b in feed.Banners)
            {
                // Banner image paths are rewritten in place on the feed's own objects to resolved
                // absolute paths or URLs.
                b.ImageUrl = ResolveNewsAssetPath(b.ImageUrl);
                Banners.Add(b);
            }
            // The field is written directly without notification; CurrentBannerImageUrl and
            // BannerDots are raised below instead.
            if (_selectedBannerIndex >= Banners.Count) _selectedBannerIndex = 0;
            RebuildNewsTabs();
            OnPropertyChanged(nameof(CurrentAnnouncements));
            OnPropertyChanged(nameof(VisibleAnnouncements));
            OnPropertyChanged(nameof(HasCurrentAnnouncements));
            OnPropertyChanged(nameof(HasBanners));
            OnPropertyChanged(nameof(CurrentBannerImageUrl));
            OnPropertyChanged(nameof(BannerDots));
        }

        private void RebuildNewsTabs()
        {
            // Example: items on tabs {2, 0, 2} with tab 1 selected give ids [0, 2], selection
            // moves to 0, and tab 2 gets the info title because the key table covers only 0..2.
            var tabIds = Announcements
                .Select(a => a.TabId)
                .Distinct()
                .OrderBy(x => x)
                .ToList();
            if (tabIds.Count > 0 && !tabIds.Contains(_selectedAnnouncementTab))
                _selectedAnnouncementTab = tabIds[0];

            NewsTabs.Clear();
            foreach (var tabId in tabIds)
            {
                string key = tabId >= 0 && tabId < NewsTabTitleKeys.Length
                    ? NewsTabTitleKeys[tabId]
                    : "MainWindow_Info";
                NewsTabs.Add(new NewsTabItem
                {
                    Id = tabId,
                    TitleKey = key,
                    Title = I18n.Get(key),
                    IsSelected = tabId == _selectedAnnouncementTab
                });
            }

            // Tells bindings about a selection that may have moved by direct field write above;
            // IsSelected was already set on each new tab.
            OnPropertyChanged(nameof(SelectedAnnouncementTab));
        }

        private void RefreshNewsTabTitles()
        {
            // Each tab keeps its resource key, so only Title changes on a language switch and Id
            // and selection stay.
            foreach (var tab in NewsTabs)
                tab.Title = I18n.Get(tab.TitleKey);
        }

        /// <summary>
        /// No channel or no setting counts as showing news.
        /// </summary>
        private bool ChannelShowsNews => App.CurrentChannel?.ShowNews ?? true;

        /// <summary>
        /// 公告区可见性：LauncherWeb 有 URL 或渠道关闭公告时一律隐藏；
        /// 否则有公告/轮播内容才显示，内容首次出现时自动展开。
        /// </summary>
        private void UpdateNewsModuleVisibility(bool hasRemoteUrl)
        {
            // A launcher web page or a channel with news off hides the panel even when content
            // exists.
            if (HasLauncherWeb || !ChannelShowsNews)
            {
                HasNewsModule = false;
                IsNewsPanelExpanded = false;
                return;
            }

            bool hasContent = Announcements.Count > 0 || Banners.Count > 0;
            // Auto-expand only on the hidden-to-shown transition, so a player's collapse survives
            // later refreshes that keep content.
            if (hasContent && !HasNewsModule)
                IsNewsPanelExpanded = true;

            HasNewsModule = hasContent;
            if (!HasNewsModule)
                IsNewsPanelExpanded = false;
        }

        private void TryApplyBackgroundSize(string path)
        {
            // Only local files are measured; http URLs and pack URIs keep the current stage size.
            if (string.IsNullOrWhiteSpace(path) || path.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("pack:", StringComparison.OrdinalIgnoreCase)) return;
            if (!File.Exists(path)) return;
            try
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole image at EndInit, so the file is not held open
                // afterwards.
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(path, UriKind.Absolute);
                bmp.EndInit();
                // Images of 80 px or less on a side are ignored. Example: a 1600×900 image makes
                // the stage 1600×900, and the chrome then scales by 1600/1312 across and 900/752
                // down.
                if (bmp.PixelWidth > 80 && bmp.PixelHeight > 80)
                {
                    StageWidth = bmp.PixelWidth;
                    StageHeight = bmp.PixelHeight;
                }
            }
            catch { /* 保持默认尺寸 */ }
        }

        // ===== 弹窗内容 =====
        public string OfficialWeiboQrUrl { get; private set; }

        /// <summary>
        /// Shows a dash until the manifest carries a positive size; the HEAD request in the
        /// download pipeline may fill PackageSize in on the same manifest object later.
        /// </summary>
        public string GameSizeText => _remote?.Latest?.PackageSize > 0
            ? FormatSize(_remote.Latest.PackageSize)
            : "—";

        public string GameInstallPathText
        {
            get
            {
                // Trailing separators are trimmed for display only; the config value is left as
                // is.
                string path = string.IsNullOrWhiteSpace(_cfg.InstallRoot) ? "" : _cfg.InstallRoot.TrimEnd('\\', '/');
                return string.IsNullOrWhiteSpace(path) ? "—" : path;
            }
        }

        public string GameFreeSpaceText
        {
            get
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(_cfg.InstallRoot)) return "—";
                    string root = System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(_cfg.InstallRoot));
                    if (string.IsNullOrEmpty(root)) return "—";
                    var drive = new DriveInfo(root);
                    // Integer division truncates, so 15.9 GiB free shows as "15GB".
                    return $"{drive.AvailableFreeSpace / 1024 / 1024 / 1024}GB";
                }
                catch { return "—"; }
            }
        }

        /// <summary>
        /// Checks _remote for null before reading Latest, so without a manifest the label is a
        /// dash.
        /// </summary>
        public string GameSizeLabel => _remote == null || _remote.Latest.PackageSize <= 0
            ? "—"
            : I18n.Get("Size_Standard");

        public ObservableCollection<ResolutionOption> Resolutions => _resolutions;

        public ResolutionOption SelectedResolution
        {
            get => _selectedResolution;
            set
            {
                // A change is written into the config and saved at once; null is ignored.
                // SyncResolutionFromConfig sets the field directly so a reload does not save
                // again.
                if (!SetProperty(ref _selectedResolution, value) || value == null) return;
                value.ApplyTo(_cfg);
                SaveResolutionSetting();
            }
        }

        public bool Fullscreen
        {
            get => _fullscreen;
            set
            {
                if (!SetProperty(ref _fullscreen, value)) return;
                // Written straight into the config and saved together with the resolution.
                _cfg.Fullscreen = value;
                SaveResolutionSetting();
            }
        }

        public ObservableCollection<GraphicsApiOption> GraphicsApis => _graphicsApis;

        public GraphicsApiOption SelectedGraphicsApi
        {
            get => _selectedGraphicsApi;
            set
            {
                if (!SetProperty(ref _selectedGraphicsApi, value) || value == null) return;
                // The stored value is the option key ("auto", "d3d11", "d3d12" or "vulkan"), which
                // is later passed to the game at launch.
                _cfg.GraphicsApi = value.Key;
                SaveResolutionSetting();
            }
        }

        public RelayCommand PrimaryCommand { get; }
        public RelayCommand CheckUpdateCommand { get; }
        public RelayCommand RepairCommand { get; }
        public RelayCommand ClearCacheCommand { get; }
        public RelayCommand OpenWebsiteCommand { get; }
        public RelayCommand OpenLogDirCommand { get; }
        public RelayCommand SettingsCommand { get; }
        public RelayCommand ChangeInstallPathCommand { get; }
        public RelayCommand LocateGameCommand { get; }
        public RelayCommand AboutCommand { get; }
        public RelayCommand PauseResumeCommand { get; }

        private void RaiseCommands()
        {
            // Commands without a CanExecute predicate cannot change availability; SettingsCommand is
            // the only one of them raised here.
            PrimaryCommand.RaiseCanExecuteChanged();
            CheckUpdateCommand.RaiseCanExecuteChanged();
            RepairCommand.RaiseCanExecuteChanged();
            ClearCacheCommand.RaiseCanExecuteChanged();
            SettingsCommand.RaiseCanExecuteChanged();
            ChangeInstallPathCommand.RaiseCanExecuteChanged();
            LocateGameCommand.RaiseCanExecuteChanged();
            PauseResumeCommand.RaiseCanExecuteChanged();
        }

        public bool IsPaused => _isPaused;

        public string PauseResumeText => _isPaused ? I18n.Get("MainWindow_Resume") : I18n.Get("MainWindow_Pause");

        private async Task OnPauseResumeAsync()
        {
            // Pause is carried out by cancelling the download token. The pipeline's cancellation
            // handler sees _isPaused, keeps State at Downloading and shows the paused status.
            // Resume clears the flag and starts the pipeline again without the antivirus prompt,
            // and the downloader continues from the .partial byte count.
            if (State != LauncherState.Downloading) return;

            if (!_isPaused)
            {
                if (State != LauncherState.Downloading) return;
                // The flag must be set before Cancel, so the pipeline's catch filter already sees
                // a pause when the cancellation lands.
                _isPaused = true;
                _downloadCts?.Cancel();
                StatusText = I18n.Get("Status_Paused");
                OnPropertyChanged(nameof(PauseResumeText));
                OnPropertyChanged(nameof(IsPaused));
                OnPropertyChanged(nameof(CanChangeInstallPath));
                OnPropertyChanged(nameof(CanRepair));
                OnPropertyChanged(nameof(CanShowLocateLink));
                OnPropertyChanged(nameof(ShowPkgInfo));
                RaiseCommands();
                // Waits for the pipeline to unwind so a following resume, repair or path change
                // starts from a stopped download.
                await WaitDownloadIdleAsync();
            }
            else
            {
                _isPaused = false;
                OnPropertyChanged(nameof(PauseResumeText));
                OnPropertyChanged(nameof(IsPaused));
                OnPropertyChanged(nameof(CanChangeInstallPath));
                OnPropertyChanged(nameof(CanRepair));
                OnPropertyChanged(nameof(CanShowLocateLink));
                OnPropertyChanged(nameof(ShowPkgInfo));
                RaiseCommands();
                // Not awaited, so the command returns while the resumed download runs;
                // _downloadRun tracks it for later waits.
                DownloadAndInstallAsync(false);
            }
        }

        private async Task WaitDownloadIdleAsync()
        {
            // Any exception from the run is swallowed here because the pipeline has already
            // reported it through state and status.
            var run = _downloadRun;
            if (run == null || run.IsCompleted) return;
            try { await run; } catch { /* 取消/暂停收尾 */ }
        }

        public async Task InitializeAsync()
        {
            // 清理上一轮自更新遗留的 _update 目录
            CleanStaleUpdate();

            // --skip-update：跳过环境检测与更新检查，直接就绪。
            if (App.Cli.SkipUpdate)
            {
                // Skip-update goes straight to Ready without runtime checks, self-update or a
                // manifest, so _remote stays null.
                State = LauncherState.Ready;
                StatusText = I18n.Get("Status_SkipUpdate");
                if (string.IsNullOrEmpty(BackgroundVideoPath))
                    _ = ResolveBackgroundVideoAsync();
                return;
            }
            // 修复模式（--repair）：直接进入修复流程。
            if (App.Cli.Repair)
            {
                // Repair runs its own update check and download, so the rest of the startup
                // sequence is skipped.
                await OnRepairAsync();
                return;
            }
            // 背景视频：皮肤未提供时按配置解析一次。
            if (string.IsNullOrEmpty(BackgroundVideoPath))
                _ = ResolveBackgroundVideoAsync();

            // 环境检测：运行库缺失时安装
            State = LauncherState.Preparing;
            StatusText = I18n.Get("Status_CheckingEnv");
            // The runtime check runs before the self-update check; its result is kept so
            // LaunchGameAsync can skip a second check when nothing was missing.
            _prereqFailed = await CheckPrerequisitesAsync();
            _prereqChecked = true;

            // 启动器自更新：发现新版先更新，更新已应用则退出当前进程。
            if (_cfg.AutoCheckUpdate)
            {
                // True means the new launcher was applied and Shutdown has been called, so nothing
                // else may run.
                if (await CheckLauncherSelfUpdateAsync()) return;  // 自更新已应用，进程即将退出
            }

            // Presence is probed again because the install root may have changed since
            // construction.
            RefreshInstallPresence();

            // 未安装、玩家未手动指定过路径 → 用推荐逻辑选安装分区
            if (!HasLocalGame && !_hasGameExe && !_cfg.InstallRootUserPicked)
            {
                // Only when nothing is installed and the player never picked a root; a user-chosen
                // path is never replaced by a recommendation.
                ApplyRecommendedRootIfNotInstalled();
            }

            // Leftover backups of an earlier install are removed once a game is found at the root.
            if (HasLocalGame)
                PackageInstaller.TryDeleteAllBackups(_cfg.InstallRoot);

            // A game already running, for example started earlier, moves the launcher into Playing
            // and skips the update check entirely.
            if (HasLocalGame && GameProcessCount() > 0)
            {
                EnterPlaying();
                return;
            }
            if (_cfg.AutoCheckUpdate) await CheckUpdateAsync();
            if (!HasLocalGame)
            {
                // Keeps the Error or Offline state left by CheckUpdateAsync so its failure message
                // is not overwritten by "not installed".
                if (State != LauncherState.Error && State != LauncherState.Offline)
                {
                    State = LauncherState.Idle;
                    StatusText = I18n.Get("Status_NotInstalled");
                }
                RaiseCommands();
            }
            else if (!_cfg.AutoCheckUpdate)
            {
                // 不自动联网比对版本，只刷新按钮状态
                State = LauncherState.Ready;
                // With automatic checks off no manifest is fetched; an unversioned install is
                // reported as latest, a versioned one asks the player to check.
                StatusText = _local.VersionCode > 0 ? I18n.Get("Status_ClickCheck") : I18n.Get("Status_Latest");
                RaiseCommands();
            }
        }

        /// <summary>检测并安装运行库；异常时不阻塞启动</summary>
        private async Task<List<PrerequisiteService.Result>> CheckPrerequisitesAsync()
        {
            try
            {
                // No configured runtimes means nothing is missing; an empty list is returned
                // rather than null so callers can test Count.
                if (_cfg.Prerequisites == null || _cfg.Prerequisites.Count == 0)
                    return new List<PrerequisiteService.Result>();
                var svc = new PrerequisiteService(_http);
                // Progress<string> is created here on the UI thread, so status reports land on the
                // UI thread; the token comes from GetToken, so CancelOngoing can stop it.
                return await svc.EnsureAsync(_cfg.Prerequisites, new Progress<string>(s => { StatusText = s; }), GetToken());
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Logger.Error("运行库检测异常", ex);
                return new List<PrerequisiteService.Result>();
            }
        }

        /// <summary>
        /// 启动器自更新。
        ///  - 发现新版 → 弹窗确认 → 下载并应用 → 退出当前进程
        ///  - notifyUpToDate=true（用户主动检查）时，无需更新或检查失败也弹窗提示；
        ///    否则静默跳过。绝不因自更新问题阻塞启动。
        /// 返回 true ⇒ 正在更新，调用方需中止后续启动流程。
        /// </summary>
        private async Task<bool> CheckLauncherSelfUpdateAsync(bool notifyUpToDate = false, Window owner = null)
        {
            try
            {
                var local = _configSvc.LoadLauncherManifest();
                var updater = new LauncherSelfUpdater(_http);

                // Any failure of the peek, or a launcher that is already current, returns false,
                // showing the reason only for an explicit check from the about window.
                var (ok, hasUpdate, rm, reason) = await updater.PeekAsync(_cfg, local, GetToken());
                if (!ok)
                {
                    if (notifyUpToDate)
                        Views.PromptWindow.Show(I18n.Get("Update_Title"), reason);
                    return false;
                }
                if (!hasUpdate || rm == null)
                {
                    if (notifyUpToDate)
                        Views.PromptWindow.Show(I18n.Get("Update_Title"), reason);
                    return false;
                }

                // 反循环熔断：同一 versionCode 连续失败满阈值 → 不再尝试更新
                if (LauncherSelfUpdater.IsLoopFused(rm.Latest.VersionCode))
                {
                    Logger.Error($"启动器自更新熔断：目标 versionCode={rm.Latest.VersionCode} 已连续失败");
                    if (notifyUpToDate)
                        Views.PromptWindow.Show(I18n.Get("Update_Title"), I18n.Get("SelfUpdate_Loop"));
                    return false;
                }

                // The window's run callback signals failure only by throwing, so a user cancel
                // becomes OperationCanceledException and any status other than Updated becomes
                // InvalidOperationException with the updater's reason.
                var vm = new UpdateWindowViewModel(
                    UpdateWindowViewModel.UpdateKind.Launcher,
                    local.Version,
                    rm.Latest.Version,
                    "PCLauncher",
                    rm.Latest.PackageSize,
                    rm.Latest.ForceUpdate,
                    rm.Latest.ReleaseNotes,
                    async (ct, pct, status) =>
                    {
                        var (applyStatus, applyMessage) = await updater.ApplyUpdateAsync(
                            _cfg, rm, status, ct, pct);
                        if (applyStatus == LauncherSelfUpdater.Status.UserCancelled)
                            throw new OperationCanceledException();
                        if (applyStatus != LauncherSelfUpdater.Status.Updated)
                            throw new InvalidOperationException(applyMessage);
                    },
                    promptOnly: false);
                var win = new Views.UpdateWindow(vm);
                App.AttachDialogOwner(win);
                // Modal, so startup waits here until the player accepts, declines or the update
                // finishes.
                win.ShowDialog();
                // IsDone only matters once the apply callback has completed; a declined or failed
                // update falls through and startup continues with the current launcher.
                if (vm.IsDone)
                {
                    StatusText = I18n.Get("Status_SelfUpdateDone");
                    Logger.Info("启动器自更新已应用，等待重启");
                    // The status stays visible for 600 ms before Shutdown, and the true result
                    // makes InitializeAsync stop.
                    await Task.Delay(600);
                    Application.Current.Shutdown();
                    return true;
                }
                return false; // 自更新失败，继续正常启动（用现有本地版本）
            }
            catch (Exception ex)
            {
                Logger.Error("启动器自更新异常", ex);
                if (notifyUpToDate)
                    Views.PromptWindow.Show(I18n.Get("Update_Title"), I18n.Get("SelfUpdate_Fail", ex.Message));
                return false;
            }
        }

        /// <summary>「检查更新」入口：与启动时走同一流程，并总是给出结果提示。</summary>
        public Task CheckLauncherUpdateFromAboutAsync(Window owner)
            => CheckLauncherSelfUpdateAsync(notifyUpToDate: true, owner);

        /// <summary>
        /// 背景视频：本地 App 目录下的相对/绝对路径 或 http(s) URL；后者缓存到配置缓存目录。
        /// </summary>
        private async Task ResolveBackgroundVideoAsync()
        {
            try
            {
                // No configured video leaves the image background; the method never throws,
                // because every failure is logged and ignored.
                var raw = _cfg.BackgroundAsset?.VideoUrl;
                if (string.IsNullOrWhiteSpace(raw)) return;

                string local;
                if (raw.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    // A missing cache directory falls back to the app's base directory.
                    var dir = _cfg.ResolvedCacheDir;
                    if (string.IsNullOrWhiteSpace(dir)) dir = AppContext.BaseDirectory;
                    Directory.CreateDirectory(dir);
                    // The file name comes from the URL path without its query: a path ending in
                    // /v/intro.mp4 gives intro.mp4, a path ending in a slash gives background.mp4.
                    var name = Path.GetFileName(new Uri(raw).LocalPath);
                    if (string.IsNullOrWhiteSpace(name)) name = "background.mp4";
                    local = Path.Combine(dir, name);
                    // An existing cached file is reused as is, without a size or hash check.
                    if (!File.Exists(local))
                    {
                        // The video is written to a .partial file and moved only after the
                        // download completes within the 10 min limit, so a cut-off download never
                        // sits under the final name.
                        var partial = local + ".partial";
                        using (var videoCts = new CancellationTokenSource(TimeSpan.FromMinutes(10)))
                        {
                            var downloader = new PackageDownloader(_http);
                            await downloader.DownloadAsync(raw, partial, new Progress<DownloadProgress>(_ => { }),
                                videoCts.Token);
                            if (File.Exists(local)) File.Delete(local);
                            File.Move(partial, local);
                        }
                    }
                }
                else
                {
                    // Relative values resolve under the app directory with forward slashes
                    // converted: "media/bg.mp4" becomes BaseDirectory\media\bg.mp4.
                    local = Path.Combine(AppContext.BaseDirectory, raw.Replace('/', Path.DirectorySeparatorChar));
                    if (!File.Exists(local)) return;
                }

                BackgroundVideoPath = local;
                OnPropertyChanged(nameof(HasBackgroundVideo));
            }
            catch (Exception ex)
            {
                Logger.Warn("背景视频准备失败(将使用图片): " + ex.Message);
            }
        }

        private async Task CheckUpdateAsync()
        {
            try
            {
                // The Checking state disables the primary and check commands through IsBusy until
                // one of the branches below sets the result.
                State = LauncherState.Checking;
                StatusText = I18n.Get("Status_CheckingUpdate");
                // The QA manifest is used when either the config or the command line asks for it.
                bool qa = _cfg.UseQaTrack || App.Cli.UseQaTrack;
                var checker = new VersionChecker(_http, _cfg.ResolveVersionManifestUrl(qa));
                // _remote is assigned only on success, so a failed check keeps the previous
                // manifest.
                _remote = await checker.FetchManifestAsync(GetToken());

                LatestVersionText = I18n.Get("Version_Latest", _remote.Latest.Version);
                ReleaseNotes = string.IsNullOrWhiteSpace(_remote.Latest.ReleaseNotes)
                    ? I18n.Get("Status_NoAnnouncement")
                    : _remote.Latest.ReleaseNotes;
                NotifyGameInfoChanged();
                RefreshInstallPresence();

                // An unversioned install is never flagged for update; an exe with VersionCode 0
                // ends in Ready.
                if (!HasUnversionedInstall && checker.NeedsUpdate(_local.VersionCode, _remote))
                {
                    State = LauncherState.UpdateAvailable;
                    StatusText = _remote.Latest.ForceUpdate
                        ? I18n.Get("Status_ForceUpdate", _remote.Latest.Version)
                        : I18n.Get("Status_NewVersion", _remote.Latest.Version);
                }
                else
                {
                    State = LauncherState.Ready;
                    StatusText = I18n.Get("Status_Latest");
                }
            }
            catch (OperationCanceledException)
            {
                // 超时或取消：允许离线启动时进入离线状态，否则提示检查更新失败
                Logger.Warn("检查更新中断（超时或取消）");
                // Offline is offered only when some local game exists, versioned or not; otherwise
                // the failure becomes Error and blocks launch.
                if (_cfg.AllowOfflineLaunch && (HasUnversionedInstall || _local.VersionCode > 0))
                {
                    State = LauncherState.Offline;
                    StatusText = I18n.Get("Status_Offline", _local.Version);
                }
                else
                {
                    State = LauncherState.Error;
                    StatusText = I18n.Get("Status_CheckUpdateFailed");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("检查更新失败", ex);
                if (_cfg.AllowOfflineLaunch && (HasUnversionedInstall || _local.VersionCode > 0))
                {
                    State = LauncherState.Offline;
                    StatusText = I18n.Get("Status_Offline", _local.Version);
                }
                else
                {
                    State = LauncherState.Error;
                    StatusText = I18n.Get("Status_UpdateFail", ex.Message);
                }
            }
        }

        private async Task OnPrimaryAsync()
        {
            // The State values not listed, such as Checking or Downloading, do nothing;
            // PrimaryCommand is disabled in those states anyway.
            switch (State)
            {
                case LauncherState.UpdateAvailable:
                    // A manifest is fetched first if this state was reached without one, and each
                    // branch below re-checks _remote for null.
                    if (_remote == null) await CheckUpdateAsync();
                    if (!HasLocalGame)
                    {
                        if (_remote != null) await DownloadAndInstallAsync();
                    }
                    else if (HasUnversionedInstall)
                    {
                        // An unversioned install launches instead of updating, matching how the
                        // version comparisons treat it elsewhere.
                        await LaunchGameAsync();
                    }
                    else if (PromptGameUpdate())
                    {
                        // A declined optional update still launches the game, while a declined
                        // forced update leaves the launcher where it is.
                        await DownloadAndInstallAsync();
                    }
                    else if (_remote?.Latest.ForceUpdate != true && HasLocalGame)
                    {
                        // 可选更新且玩家未更新 → 直接启动游戏
                        await LaunchGameAsync();
                    }
                    break;
                case LauncherState.Ready:
                case LauncherState.Offline:
                    await LaunchGameAsync();
                    break;
                case LauncherState.Idle:
                case LauncherState.Error:
                    // 本地已有游戏文件 → 走常规检查更新流程
                    if (!HasLocalGame)
                    {
                        if (_remote == null) await CheckUpdateAsync();
                        if (_remote != null) await DownloadAndInstallAsync();
                    }
                    else
                    {
                        await CheckUpdateAsync();
                    }
                    break;
            }
        }

        private async Task DownloadAndInstallAsync(bool promptAntivirus = true)
        {
            // The previous source is disposed and replaced, so each run, including a resume, gets
            // a fresh token that pause can cancel.
            _downloadCts?.Dispose();
            _downloadCts = new CancellationTokenSource();
            var run = DownloadAndInstallAsync(null, null, _downloadCts.Token, false, promptAntivirus);
            // Stored before the await so OnPauseResumeAsync and AbandonPausedDownloadAsync can
            // wait on this exact run.
            _downloadRun = run;
            await run;
        }

        /// <param name="promptAntivirus">
        /// 下载前是否弹出杀毒软件拦截提示；继续下载（暂停后恢复）时为 false。
        /// </param>
        private async Task DownloadAndInstallAsync(IProgress<double> pct, IProgress<string> status, CancellationToken ct,
            bool suppressDialogs = false, bool promptAntivirus = true)
        {
            // Main pipeline: checks, download with retries, rename, install, record version.
            // suppressDialogs makes failures rethrow and skips dialogs; pct and status mirror
            // progress and messages to an optional caller.
            if (!EnsureGameNotRunning()) return;
            // A missing manifest triggers one check; if it still fails the pipeline ends quietly
            // with the state CheckUpdateAsync set.
            if (_remote == null) { await CheckUpdateAsync(); if (_remote == null) return; }
            // latest is the manifest's own object, so the HEAD result below also shows up in
            // GameSizeText and later runs.
            var latest = _remote.Latest;
            string finalZip = null;
            bool installStarted = false;

            try
            {
                // 清单未给出包大小时，先用 HEAD 请求取包大小
                if (latest.PackageSize <= 0 && !string.IsNullOrWhiteSpace(latest.PackageUrl))
                {
                    try
                    {
                        // A HEAD failure is only logged and PackageSize stays 0, so the disk check
                        // then needs only the reserve and the cached-zip reuse below cannot
                        // trigger.
                        using var head = new HttpRequestMessage(HttpMethod.Head, latest.PackageUrl);
                        using var r = await _http.SendAsync(head, ct);
                        long? cl = r.Content.Headers.ContentLength;
                        if (cl is > 0) latest.PackageSize = cl.Value;
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("HEAD 包大小失败: " + ex.Message);
                    }
                }

                // No usable root after the folder prompt ends the pipeline in Idle with the path
                // hint.
                if (!EnsureGameRootReady())
                {
                    string hint = I18n.Get("Msg_InstallPathRequired");
                    State = LauncherState.Idle;
                    StatusText = hint;
                    status?.Report(hint);
                    return;
                }
                // The root is saved even when unchanged, so a recommended root becomes persistent
                // once a download starts.
                PersistInstallRoot();

                // 缓存盘决策：用户指定 → 盘符；否则按包大小决定要不要外置
                string packageName = "Game_Win_" + latest.Version + ".zip";
                // Chooses the download folder. For version "1.4.0" the files are
                // Game_Win_1.4.0.zip and Game_Win_1.4.0.zip.partial there.
                var decision = DownloadCacheResolver.Resolve(
                    _cfg.InstallRoot, _cfg.ResolvedInstallFolderName,
                    latest.PackageSize, _cfg.DownloadCacheDir, packageName + ".partial", packageName);
                Logger.Info("[缓存盘] " + decision.Reason);

                // 先做磁盘空间检查
                if (!CheckDiskSpace(latest.PackageSize, decision.UseCacheDisk, out var spaceMsg))
                {
                    // A failed check on the install drive sets Error and returns before any folder
                    // is created.
                    State = LauncherState.Error;
                    StatusText = spaceMsg;
                    status?.Report(spaceMsg);
                    if (!suppressDialogs)
                        Views.PromptWindow.Show(I18n.Get("Msg_DiskSpaceTitle"), spaceMsg);
                    return;
                }
                // 使用了缓存盘时，额外检查缓存盘是否装得下包体
                if (decision.UseCacheDisk)
                {
                    // The drive root is trimmed and "\" appended again below, so "E:\" and "E:"
                    // both end up as "E:\" for DriveInfo.
                    string cacheRoot = System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(decision.DownloadDir)).TrimEnd('\\');
                    try
                    {
                        var drv = new DriveInfo(cacheRoot + "\\");
                        // The cache drive must hold the package plus 10%: a 10 GB package needs 11
                        // GB free there.
                        long need = (long)(latest.PackageSize * 1.1); // 多留 10%
                        if (drv.AvailableFreeSpace < need)
                        {
                            spaceMsg = I18n.Get("Status_DiskSpaceBody",
                                FormatSize(need), cacheRoot, FormatSize(drv.AvailableFreeSpace));
                            State = LauncherState.Error;
                            StatusText = spaceMsg;
                            status?.Report(spaceMsg);
                            if (!suppressDialogs)
                                Views.PromptWindow.Show(I18n.Get("Msg_DiskSpaceTitle"), spaceMsg);
                            return;
                        }
                    }
                    catch (Exception ex) { Logger.Warn($"[缓存盘] 缓存盘空间检查跳过: {ex.Message}"); }
                }

                string downloadDir = decision.DownloadDir;
                // The same names that CleanupStaleDownloads keeps, so a paused or finished
                // download of this version survives cleanup and is resumed or reused.
                string partial = System.IO.Path.Combine(downloadDir, "Game_Win_" + latest.Version + ".zip.partial");
                finalZip = System.IO.Path.Combine(downloadDir, "Game_Win_" + latest.Version + ".zip");
                // 下载前提示玩家杀毒软件可能拦截写文件
                if (promptAntivirus && !suppressDialogs &&
                    !Views.PromptWindow.Confirm(I18n.Get("Msg_AvBlockedTitle"), I18n.Get("Msg_AvBlockedBody")))
                {
                    // Declining the antivirus prompt aborts before any folder is created and
                    // leaves the state unchanged.
                    Logger.Info("[安装] 玩家关闭杀毒软件提示，未开始下载");
                    return;
                }
                Directory.CreateDirectory(_cfg.InstallRoot);
                Directory.CreateDirectory(downloadDir);
                // Files of other versions are removed from the root's _download folder and, with a
                // cache drive, from the cache folder as well.
                CleanupStaleDownloads(System.IO.Path.Combine(_cfg.InstallRoot, "_download"), latest.Version);
                if (decision.UseCacheDisk) CleanupStaleDownloads(downloadDir, latest.Version);

                // State becomes Downloading only now; every earlier return leaves the previous
                // state or sets Error.
                State = LauncherState.Downloading;
                // The limit is read through the field on each call, so a change made in settings
                // during a download applies at once: 512 KB/s gives 524288 bytes per second, and 0
                // turns the limit off.
                var dl = new PackageDownloader(_http)
                {
                    // 运行期读取当前限速配置（0=关闭）
                    ResolveMaxBytesPerSecond = () => _cfg.DownloadLimitKBps * 1024L,
                };

                // 缓存盘模式：下载过程中监控缓存盘剩余空间，不够装下剩余部分就中止
                string cacheDriveRoot = null;
                if (decision.UseCacheDisk)
                {
                    cacheDriveRoot = System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(decision.DownloadDir)).TrimEnd('\\');
                    StatusText = I18n.Get("Status_CacheUsing", decision.DownloadDir);
                    status?.Report(StatusText);

                    var pkgSize = latest.PackageSize;
                    // Example: a 10,000 MB package with 4,000 MB received leaves 6,000 MB, so at
                    // least 6,300 MB must stay free on the cache drive or the shortage exception
                    // stops the download. That exception is never retried, and any other error
                    // inside the guard lets the download continue.
                    dl.FreeSpaceGuard = (long received) =>
                    {
                        try
                        {
                            var drv = new DriveInfo(cacheDriveRoot + "\\");
                            long avail = drv.AvailableFreeSpace;
                            long remaining = Math.Max(0L, pkgSize - received);
                            long safety = (long)(remaining * 1.05);
                            if (avail < safety)
                                throw new DownloadSpaceShortageException(
                                    I18n.Get("Msg_CacheDiskFull", cacheDriveRoot, FormatSize(avail)));
                            return true;
                        }
                        catch (DownloadSpaceShortageException) { throw; }
                        catch { return true; }   // 监控本身出错就不卡下载
                    };
                }

                // Created on the UI thread, so these callbacks update bound properties on the UI
                // thread.
                var dlProgress = new Progress<DownloadProgress>(p =>
                {
                    ProgressValue = p.Percent;
                    pct?.Report(p.Percent);
                    ProgressText = I18n.Get("Progress_Downloading", p.Percent.ToString("F1"), FormatSize(p.BytesReceived), FormatSize(p.TotalBytes), FormatSpeed(p.BytesPerSecond));
                    StatusText = I18n.Get("Status_DownloadingEta", FormatEta(p.EtaSeconds));
                    status?.Report(ProgressText);
                });

                // 完整包已在盘上且大小与清单一致 → 直接复用，跳过下载；
                // 大小对不上则删掉重下。
                bool useCachedZip = false;
                // Reuse needs a known package size that matches exactly; with size 0 an existing
                // zip counts as a mismatch and is deleted.
                if (File.Exists(finalZip))
                {
                    long localLen;
                    // A zip whose length cannot be read gets -1, which matches no size and also
                    // skips the delete branch.
                    try { localLen = new FileInfo(finalZip).Length; }
                    catch { localLen = -1; }
                    if (latest.PackageSize > 0 && localLen == latest.PackageSize)
                    {
                        useCachedZip = true;
                        // 完整包已就绪，删除残留的 .partial
                        try { if (File.Exists(partial)) File.Delete(partial); } catch { }
                        Logger.Info($"[下载] 发现已下载完整包 {finalZip}（{localLen / 1048576} MB），跳过下载直接安装");
                        StatusText = I18n.Get("Status_UseCachedPackage");
                        status?.Report(StatusText);
                    }
                    else if (localLen >= 0)
                    {
                        Logger.Warn($"[下载] 残留完整包大小不符（{localLen} != {latest.PackageSize}），删除后重新下载");
                        try { File.Delete(finalZip); }
                        catch (Exception ex) { Logger.Warn("删除残留完整包失败: " + ex.Message); }
                    }
                }

                // Cancellation by the download token is rethrown at once. Retryable errors wait 2
                // s and try again, up to DownloadMaxAttempts. A failure on the last attempt fails
                // the filter and propagates. Example: an IOException on attempt 1, then success on
                // attempt 2, leaves the loop through break.
                if (!useCachedZip)
                {
                    // 下载失败自动重试；断点续传靠 .partial 字节数 + Range 头。
                    // 取消不重试，直接向上抛给暂停/放弃路径。
                    for (int attempt = 1; attempt <= DownloadMaxAttempts; attempt++)
                    {
                        try
                        {
                            await dl.DownloadAsync(latest.PackageUrl, partial, dlProgress, ct, latest.PackageSize);
                            break;
                        }
                        catch (OperationCanceledException) when (ct.IsCancellationRequested)
                        {
                            throw;
                        }
                        catch (Exception ex) when (IsRetryableDownload(ex) && attempt < DownloadMaxAttempts)
                        {
                            Logger.Warn($"下载失败(第{attempt}/{DownloadMaxAttempts}次)，2 秒后重试: {ex.GetType().Name} {ex.Message}");
                            StatusText = I18n.Get("Status_DownloadRetry", attempt, DownloadMaxAttempts);
                            // The wait observes the token, so pausing during the 2 s delay stops
                            // at once.
                            await Task.Delay(TimeSpan.FromSeconds(2), ct);
                        }
                    }
                }
                CancellationToken installToken = ct;
                // A pause that came in after the download had already finished is undone here; the
                // install then runs with no token, so it can no longer be interrupted by pause.
                if (_isPaused)
                {
                    // 下载已完成但期间点了暂停：取消暂停状态，继续安装
                    _isPaused = false;
                    OnPropertyChanged(nameof(PauseResumeText));
                    OnPropertyChanged(nameof(IsPaused));
                    RaiseCommands();
                    installToken = CancellationToken.None;
                }
                else if (ct.IsCancellationRequested)
                {
                    // A real cancellation after the download, with no pause set, stops before the
                    // .partial file is renamed.
                    throw new OperationCanceledException(ct);
                }

                if (!useCachedZip)
                {
                    // An existing final zip is replaced before the rename, because File.Move fails
                    // when the target exists.
                    if (File.Exists(finalZip)) File.Delete(finalZip);
                    File.Move(partial, finalZip);
                }

                // From here the progress bar reports install stages instead of download bytes.
                State = LauncherState.Installing;
                var installer = new PackageInstaller
                {
                    ExpectedSha256 = latest.PackageSha256,
                    // 流式计算的 SHA-256 直接复用，避免解压前再全量重读压缩包
                    PrecomputedSha256 = dl.ComputedSha256,
                    ExtractConcurrency = _cfg.ExtractConcurrency,
                    VerifyEntryCrc = _cfg.VerifyEntryCrc,
                };
                // 无论地址走 HTTP 还是 HTTPS，SHA-256 校验失败都是硬失败。
                installer.Sha256AdvisoryOnly = false;
                // 杀毒软件拦截解压写文件 → 提示玩家处理后再继续
                installer.OnExtractBlocked = () => Views.PromptWindow.Confirm(
                    I18n.Get("Msg_AvExtractBlockedTitle"), I18n.Get("Msg_AvExtractBlockedBody"));
                var installProgress = new Progress<InstallProgress>(p =>
                {
                    ProgressValue = p.Percent;
                    pct?.Report(p.Percent);
                    // 进度明细非空时附加在末尾
                    string extra = string.IsNullOrEmpty(p.Detail) ? "" : $"（{p.Detail}）";
                    ProgressText = $"{p.Stage} {p.Percent:F0}%{extra}";
                    StatusText = $"正在{p.Stage}… {p.Percent:F0}%{extra}";
                    status?.Report(ProgressText);
                });

                // From this point a failure keeps the zip for a retry, unless the error marks the
                // package as corrupt.
                installStarted = true;
                await installer.InstallAsync(finalZip, _cfg.InstallRoot, installProgress, installToken);

                // 只有真正安装完成才更新本地版本号 + SHA-256 校验值
                _local = new PackageVersionInfo
                {
                    Version = latest.Version,
                    VersionCode = latest.VersionCode,
                    PackageSha256 = latest.PackageSha256,
                    InstalledAt = DateTimeOffset.UtcNow,
                };
                // The version record is written only after the install returns without error, so
                // an interrupted install still reports the old version.
                _configSvc.SavePackageVersion(_cfg, _local);
                RefreshLocalVersionText();
                RefreshInstallPresence();
                // 安装成功后删掉下载包省盘；删除失败不影响已安装状态
                try { File.Delete(finalZip); } catch (Exception ex) { Logger.Warn("删除安装包残留失败（不影响使用，下次启动会再清）: " + ex.Message); }

                // Ready re-enables the primary command; ProgressText is cleared so the bar no
                // longer shows the last install stage.
                State = LauncherState.Ready;
                StatusText = I18n.Get("Status_UpdateComplete");
                ProgressText = "";

                if (_cfg.AutoLaunchAfterUpdate)
                    await LaunchGameAsync();
            }
            catch (OperationCanceledException) when (_isPaused || ct.IsCancellationRequested)
            {
                // Only cancellations during a pause or from this run's token land here; other
                // cancellations, such as an HTTP timeout on the last attempt, reach the general
                // handler. A pause keeps State at Downloading so the pause command stays enabled
                // for resume.
                if (_isPaused)
                {
                    State = LauncherState.Downloading;
                    StatusText = I18n.Get("Status_Paused");
                    status?.Report(StatusText);
                }
                else
                {
                    // A real cancellation returns to UpdateAvailable when a game exists and to
                    // Idle otherwise; callers that suppress dialogs get the exception rethrown.
                    StatusText = I18n.Get("Status_DownloadCancelled");
                    State = HasLocalGame ? LauncherState.UpdateAvailable : LauncherState.Idle;
                    status?.Report(StatusText);
                    if (suppressDialogs) throw;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("下载/安装失败", ex);

                // 安装被杀毒软件拦截
                if (ex is ExtractBlockedException blockedEx)
                {
                    // 解压尚未开始时清掉完整包
                    if (!installStarted)
                    {
                        // A zip never handed to the installer is removed, so a later run downloads
                        // a fresh copy.
                        try { if (!string.IsNullOrEmpty(finalZip) && File.Exists(finalZip)) File.Delete(finalZip); }
                        catch { /* 清理失败不影响再次下载 */ }
                    }

                    // Sets UpdateAvailable only when a game exists and the manifest is newer, and
                    // Error otherwise.
                    RestoreInstallRetryState();
                    if (blockedEx.UserDismissed)
                    {
                        // 玩家主动中断安装
                        StatusText = I18n.Get("Status_AvInstallStopped");
                        status?.Report(StatusText);
                    }
                    else
                    {
                        // 仍被杀毒软件拦截：弹窗引导玩家处理
                        StatusText = I18n.Get("Msg_AvInstallIncompleteBody");
                        status?.Report(StatusText);
                        if (!suppressDialogs)
                            Views.PromptWindow.Show(I18n.Get("Msg_AvInstallIncompleteTitle"), I18n.Get("Msg_AvInstallIncompleteBody"));
                    }
                    if (suppressDialogs) throw;
                    return;
                }

                // The zip is deleted when installing never began or the package content was
                // invalid; an install that failed for another reason keeps it for reuse by size
                // match.
                if (!installStarted || ex is InvalidDataException)
                {
                    // 安装未开始或包内容损坏时删除完整包，下次重新下载
                    if (!string.IsNullOrEmpty(finalZip) && File.Exists(finalZip))
                    {
                        try { File.Delete(finalZip); } catch { /* 清理失败不影响再次下载 */ }
                    }
                }
                State = LauncherState.Error;
                StatusText = I18n.Get("Status_InstallFail", ex.Message);
                status?.Report(StatusText);
                if (!suppressDialogs)
                    Views.PromptWindow.Show(I18n.Get("Msg_ErrorTitle"), I18n.Get("Msg_UpdateFailBody", ex.Message));
                // Callers that suppress dialogs receive the original exception after state and
                // status are set.
                if (suppressDialogs) throw;
            }
        }

        private void RestoreInstallRetryState()
        {
            // Example: no game gives Error; local 105 with remote 106 gives UpdateAvailable; local
            // equal to or newer than remote gives Error.
            if (!HasLocalGame)
            {
                State = LauncherState.Error;
                return;
            }
            if (_remote != null && _local.VersionCode < _remote.Latest.VersionCode)
            {
                State = LauncherState.UpdateAvailable;
                return;
            }
            State = LauncherState.Error;
        }

        /// <summary>
        /// 游戏更新提示窗口（强制更新/可选更新，显示新旧版本号与更新说明）。
        /// 返回 true 表示玩家确认下载；false 表示取消/关闭。
        /// </summary>
        private bool PromptGameUpdate()
        {
            // The window only collects consent; its run callback does nothing, and the caller
            // starts the download when Accepted is true.
            if (_remote == null) return false;
            var notes = string.IsNullOrWhiteSpace(_remote.Latest.ReleaseNotes)
                ? I18n.Get("Status_NoAnnouncement")
                : _remote.Latest.ReleaseNotes;
            var vm = new UpdateWindowViewModel(
                UpdateWindowViewModel.UpdateKind.Game,
                _local.Version,
                _remote.Latest.Version,
                App.CurrentChannel?.DisplayName ?? _cfg.ChannelId,
                _remote.Latest.PackageSize,
                _remote.Latest.ForceUpdate,
                notes,
                (_, _, _) => Task.CompletedTask, // 游戏更新的实际下载由调用方触发
                promptOnly: true);
            var win = new Views.UpdateWindow(vm);
            App.AttachDialogOwner(win);
            win.ShowDialog();
            return vm.Accepted;
        }

        private async Task LaunchGameAsync()
        {
            // 启动前先检查一次更新（--skip-update 时跳过）
            if (!App.Cli.SkipUpdate)
            {
                // Every launch re-checks the manifest unless skip-update is set; Error stops the
                // launch, while Offline continues.
                await CheckUpdateAsync();
                if (State == LauncherState.Error) return;
            }

            // 强制更新 → 必须先更新
            if (_remote?.Latest.ForceUpdate == true && !HasUnversionedInstall && _local.VersionCode < _remote.Latest.VersionCode)
            {
                // A forced update blocks launching; declining it returns with the state left at
                // UpdateAvailable.
                State = LauncherState.UpdateAvailable;
                if (PromptGameUpdate())
                    await DownloadAndInstallAsync();
                return;
            }

            // MaxInstances 0 or less disables the limit; otherwise running instances are counted
            // by exe name under the install root.
            if (_cfg.MaxInstances > 0 && GameProcessCount() >= _cfg.MaxInstances)
            {
                Views.PromptWindow.Show(I18n.Get("Msg_InstanceLimitTitle"), I18n.Get("Msg_InstanceLimitBody", _cfg.MaxInstances));
                return;
            }

            // 未检测过或上次有缺失时，启动前重新检测运行库
            if (!_prereqChecked || (_prereqFailed != null && _prereqFailed.Count > 0))
            {
                // The runtime check runs again when it never ran or the last one left items
                // missing, so an installed runtime can clear the block.
                State = LauncherState.Preparing;
                StatusText = I18n.Get("Status_CheckingEnv");
                _prereqFailed = await CheckPrerequisitesAsync();
                _prereqChecked = true;
            }
            if (_prereqFailed != null && _prereqFailed.Count > 0)
            {
                // Names of the missing runtimes are joined into a single message.
                string names = string.Join("、", _prereqFailed.Select(r => r.Def.Name));
                Views.PromptWindow.Show(I18n.Get("Msg_PrereqMissingTitle"), I18n.Get("Msg_PrereqMissingBody", names));
                // Ready keeps the primary command enabled so the player can retry after installing
                // the runtimes.
                State = LauncherState.Ready; // 保持可重试
                return;
            }

            try
            {
                var launcher = new GameLauncher();
                // The relative exe path is resolved again here; none found shows the locate prompt
                // and keeps the launcher Ready.
                var exeRel = GameExeResolver.FindRelative(_cfg.InstallRoot, _cfg);
                if (string.IsNullOrEmpty(exeRel))
                {
                    ShowLocateNoExe();
                    State = LauncherState.Ready;
                    return;
                }

                // 把当前 SDK 登录拿到的用户信息传给游戏
                var user = App.CurrentLoginSession?.CurrentUser;
                // The SDK type is passed as the lowercased enum name, with "none" when no channel
                // is set.
                string sdkType = (App.CurrentChannel?.Sdk ?? Models.SdkType.None).ToString().ToLowerInvariant();
                // 渠道的 AgentId、广告标识、AppId 一并传给游戏
                var channelCfg = App.CurrentChannel;
                var process = launcher.StartGame(_cfg.InstallRoot, exeRel, _cfg.LaunchArgs,
                    _cfg.ScreenWidth, _cfg.ScreenHeight, _cfg.Fullscreen, _cfg.GraphicsApi, user, sdkType,
                    channelCfg?.AgentId, channelCfg?.ResolvedAdId, channelCfg?.AppId);
                // Registering the process is what lets GameProcessManager raise GameExited for it.
                GameProcessManager.Register(process);

                // 启动游戏后不退出启动器，改为「游戏中」状态并最小化
                EnterPlaying();
                var win = Application.Current.MainWindow;
                // Minimizing after EnterPlaying is what TryRestoreAfterGame later undoes.
                if (win != null) win.WindowState = WindowState.Minimized;
            }
            catch (Exception ex)
            {
                Logger.Error("启动游戏失败", ex);
                Views.PromptWindow.Show(I18n.Get("Msg_ErrorTitle"), I18n.Get("Msg_LaunchFailBody", ex.Message));
            }
        }

        private async Task OnRepairAsync()
        {
            if (!EnsureGameNotRunning()) return;
            // An active download blocks repair; a paused one must be abandoned first, after a
            // confirmation that shows the bytes already on disk against the package size.
            if (IsDownloading && !IsPaused)
            {
                Views.PromptWindow.Show(I18n.Get("Msg_RepairTitle"), I18n.Get("Msg_RepairWhileDownloading"));
                return;
            }
            if (IsPaused)
            {
                long dlTempBytes = GetDownloadTempBytes(_cfg.InstallRoot);
                long remoteTotal = _remote?.Latest.PackageSize ?? 0;
                string remoteText = remoteTotal > 0 ? FormatSize(remoteTotal) : "—";
                if (!Views.PromptWindow.Confirm(I18n.Get("Msg_RepairTitle"),
                        I18n.Get("Msg_RepairAbandonDownload", FormatSize(dlTempBytes), remoteText)))
                    return;
                // This leaves State at Downloading; the update check below sets the real state.
                await AbandonPausedDownloadAsync(_cfg.InstallRoot);
            }
            else if (!Views.PromptWindow.Confirm(I18n.Get("Msg_RepairTitle"), I18n.Get("Msg_RepairBody")))
            {
                return;
            }

            try
            {
                // 删除安装暂存区与下载残留
                string stagingDir = Path.Combine(_cfg.InstallRoot, "Game_staging");   // 安装暂存区(旧名兼容)
                // Both folders under the install root are deleted recursively; the game files
                // themselves are kept.
                string downloadCache = Path.Combine(_cfg.InstallRoot, "_download");
                if (Directory.Exists(stagingDir)) Directory.Delete(stagingDir, true);
                if (Directory.Exists(downloadCache)) Directory.Delete(downloadCache, true);

                // 清掉本地版本号，强制走一次下载
                _local = PackageVersionInfo.NotInstalled;
                // The version record is reset only in memory. With the exe still present the
                // install now counts as unversioned, so CheckUpdateAsync reports Ready, and the
                // branch below still forces a full download.
                RefreshLocalVersionText();
                OnPropertyChanged(nameof(VersionFooterText));
                await CheckUpdateAsync();
                // Error and Offline are left alone because the manifest could not be fetched.
                if (State == LauncherState.Ready
                    || State == LauncherState.UpdateAvailable || State == LauncherState.Idle)
                {
                    State = LauncherState.UpdateAvailable;
                    await DownloadAndInstallAsync();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("修复游戏失败", ex);
                State = LauncherState.Error;
                StatusText = I18n.Get("Status_RepairFail", ex.Message);
            }
        }

        /// <summary>
        /// 磁盘空间检查。useCacheDisk = true 时按 1.2x 包大小 + 预留判断，否则按 2x 包大小 + 预留。
        /// </summary>
        private bool CheckDiskSpace(long packageSize, bool useCacheDisk, out string message)
        {
            try
            {
                // Example: an 8 GB package with 2048 MB reserve needs 9.6 + 2 = 11.6 GB when a
                // cache drive holds the download, and 16 + 2 = 18 GB when the zip and the install
                // share this drive.
                string driveRoot = System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(_cfg.InstallRoot));
                var drive = new DriveInfo(driveRoot);
                // A missing or not-ready drive fails with a drive message instead of a space
                // message.
                if (!drive.IsReady)
                {
                    message = I18n.Get("Msg_GameDriveMissing", driveRoot.TrimEnd('\\'));
                    return false;
                }

                // Integer arithmetic: packageSize * 12 / 10 truncates, and the reserve converts MB
                // to bytes in long to avoid int overflow.
                long required = (useCacheDisk ? packageSize * 12 / 10 : packageSize * 2)
                                + _cfg.ReservedDiskSpaceMB * 1024L * 1024L;
                if (drive.AvailableFreeSpace < required)
                {
                    message = I18n.Get("Status_DiskSpaceBody",
                        FormatSize(required), driveRoot, FormatSize(drive.AvailableFreeSpace));
                    return false;
                }
                message = "";
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn("磁盘空间检查跳过: " + ex.Message);
                message = "";
                // A failed check lets the install go on; only a definite shortage blocks it.
                return true;
            }
        }

        private bool EnsureGameRootReady()
        {
            // Returns at once when a root is set and its drive is ready. Otherwise it explains the
            // problem and opens a folder browser; cancelling or picking a not-ready drive returns
            // false.
            if (!string.IsNullOrWhiteSpace(_cfg.InstallRoot) &&
                GameExeResolver.IsDriveReady(_cfg.InstallRoot))
                return true;

            string driveLetter = "";
            // The "D:\" default only builds the drive letter for the message when no root is set.
            try { driveLetter = System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(_cfg.InstallRoot ?? "D:\\")) ?? ""; }
            catch { driveLetter = _cfg.InstallRoot ?? ""; }
            Views.PromptWindow.Show(I18n.Get("Msg_ErrorTitle"),
                string.IsNullOrWhiteSpace(_cfg.InstallRoot)
                    ? I18n.Get("Msg_InstallPathRequired")
                    : I18n.Get("Msg_GameDriveMissing", driveLetter.TrimEnd('\\')));

            // 提示里直接带上推荐路径
            string desc = I18n.Get("MainWindow_LocateGameDesc");
            // The recommendation is computed against the current root and only shapes the dialog
            // text and start folder; the player still has to confirm a folder.
            var rec = InstallRootRecommender.Recommend(_cfg.InstallRoot, _cfg.ResolvedInstallFolderName);
            if (rec != null)
                desc += "\n" + I18n.Get("Dlg_RecommendedPath", rec.FullPath, rec.IsSsd ? "SSD" : "HDD", FormatSize(rec.FreeBytes));
            using var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = desc,
                ShowNewFolderButton = true,
            };
            // 有推荐路径时以它作为浏览起点
            if (rec != null)
            {
                var start = GameExeResolver.ExistingBrowseStart(rec.FullPath);
                if (!string.IsNullOrEmpty(start)) dlg.SelectedPath = start;
            }
            // Wraps the WPF main window so the WinForms dialog is modal to it.
            var owner = new Services.WpfWindowOwner(Application.Current.MainWindow);
            if (dlg.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK)
                return false;

            // The chosen folder is mapped to an install root by GameExeResolver rather than used
            // verbatim.
            string newRoot = GameExeResolver.ResolveBrowseRoot(dlg.SelectedPath, _cfg);
            if (!GameExeResolver.IsDriveReady(newRoot))
            {
                Views.PromptWindow.Show(I18n.Get("Msg_ErrorTitle"),
                    I18n.Get("Msg_GameDriveMissing",
                        System.IO.Path.GetPathRoot(newRoot)?.TrimEnd('\\') ?? newRoot));
                return false;
            }
            WarnIfInstallPathTooLong(newRoot);
            _cfg.InstallRoot = newRoot;
            _cfg.InstallRootUserPicked = true;  // 玩家亲手指定，之后不再被推荐覆盖
            PersistInstallRoot();
            OnPropertyChanged(nameof(GameInstallPathText));
            OnPropertyChanged(nameof(GameFreeSpaceText));
            return true;
        }

        /// <summary>
        /// 安装目录过长且系统未开启长路径支持时提示玩家。
        /// </summary>
        private static void WarnIfInstallPathTooLong(string newRoot)
        {
            // Warns only; the path is still accepted.
            if (!GameExeResolver.IsInstallRootTooLong(newRoot))
                return;
            Logger.Warn($"[安装路径] 过长且系统未开启长路径支持: {newRoot} ({newRoot.Length} 字符)");
            Views.PromptWindow.Show(I18n.Get("Msg_LongPathTitle"),
                I18n.Get("Msg_LongPathWarn", newRoot, newRoot.Length));
        }

        private string ResolveBackground()
        {
            // http URLs are returned as is; local candidates are returned only if the file exists;
            // anything else, or any exception, gives null.
            try
            {
                // 优先级：
                //   1) 远程 UI 缓存的背景图
                //   2) 当前皮肤的背景图
                //   3) 皮肤目录下的 background.png/jpg/jpeg/webp
                //   4) 配置的 BackgroundAsset.ImageUrl

                var ch = App.CurrentChannel;
                if (ch != null && RemoteUiService.HasRemoteUiUrls(ch))
                {
                    var snap = new RemoteUiService(_http, ch.Id).LoadCache(ch);
                    if (!string.IsNullOrWhiteSpace(snap.BackgroundPath) && File.Exists(snap.BackgroundPath))
                        return snap.BackgroundPath;
                }

                if (App.ActiveSkin != null && !string.IsNullOrEmpty(App.ActiveSkin.BackgroundImagePath) &&
                    File.Exists(App.ActiveSkin.BackgroundImagePath))
                    return App.ActiveSkin.BackgroundImagePath;

                var dir = App.ActiveSkin?.Directory;
                if (!string.IsNullOrEmpty(dir))
                {
                    foreach (var name in new[] { "background.png", "background.jpg", "background.jpeg", "background.webp" })
                    {
                        var p = System.IO.Path.Combine(dir, name);
                        if (File.Exists(p)) return p;
                    }
                }

                var url = _cfg.BackgroundAsset?.ImageUrl;
                if (string.IsNullOrWhiteSpace(url)) return null;
                if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return url;
                // A relative configured path resolves under the app directory with forward slashes
                // converted.
                var full = System.IO.Path.Combine(AppContext.BaseDirectory, url.Replace('/', System.IO.Path.DirectorySeparatorChar));
                return File.Exists(full) ? full : null;
            }
            catch { return null; }
        }

        private void ApplyActiveSkin()
        {
            var skin = App.ActiveSkin;
            // Button images resolve even when no skin is active.
            BtnEnterImagePath = SkinChrome.Resolve("btn_enter.png");
            BtnEnterDisabledImagePath = SkinChrome.Resolve("btn_enter_hui.png");
            Logger.Info("皮肤切图 btn_enter => " + BtnEnterImagePath);
            if (skin == null) return;
            // A background from the remote UI cache, recognized by "remote_ui" in its path,
            // outranks the skin background.
            bool hasRemoteBackground = !string.IsNullOrEmpty(BackgroundImagePath)
                                       && BackgroundImagePath.IndexOf("remote_ui", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!hasRemoteBackground && !string.IsNullOrEmpty(skin.BackgroundImagePath))
                BackgroundImagePath = skin.BackgroundImagePath;
            if (!string.IsNullOrEmpty(skin.BackgroundVideoPath))
            {
                BackgroundVideoPath = skin.BackgroundVideoPath;
                OnPropertyChanged(nameof(HasBackgroundVideo));
            }
            if (!string.IsNullOrEmpty(skin.LogoImagePath))
                LogoImagePath = skin.LogoImagePath;
            SkinDisplayName = skin.DisplayName;
            // The skin's name becomes the window title; an empty name keeps the localized app
            // title.
            WindowTitle = string.IsNullOrEmpty(skin.DisplayName) ? I18n.Get("App_Title") : skin.DisplayName;
            OnPropertyChanged(nameof(HasLogo));
        }

        private void OpenWebsite()
        {
            // 官网地址未配置时退回第一条带链接的公告地址
            string url = _cfg.OfficialWebsiteUrl;
            // With no configured website, the first announcement with a real URL is opened; with
            // none, OpenUrl reports the empty address.
            if (!HasConfiguredUrl(url))
                url = Announcements.FirstOrDefault(a => HasConfiguredUrl(a.Url))?.Url ?? "";
            OpenUrl(url);
        }

        /// <summary>
        /// OpenFolder creates the log directory first, so this works before anything was logged.
        /// </summary>
        private void OpenLogDir() => OpenFolder(_cfg.ResolvedLauncherLogDir);

        private void InitResolutions()
        {
            SyncResolutionFromConfig();
        }

        private void SyncResolutionFromConfig()
        {
            // Backing fields are set directly below so the property setters, which save the
            // config, do not run during a reload.
            var options = ResolutionOption.CreateList();
            var current = ResolutionOption.Pick(options, _cfg);

            _resolutions.Clear();
            foreach (var o in options)
                _resolutions.Add(o);

            _selectedResolution = current;
            _fullscreen = _cfg.Fullscreen;
            OnPropertyChanged(nameof(SelectedResolution));
            OnPropertyChanged(nameof(Fullscreen));
        }

        private void InitGraphicsApi()
        {
            _graphicsApis.Clear();
            _graphicsApis.Add(new GraphicsApiOption { Key = "auto", Display = I18n.Get("Graphics_Auto") });
            _graphicsApis.Add(new GraphicsApiOption { Key = "d3d11", Display = I18n.Get("Graphics_Dx11") });
            // DX12 is offered only when the reported OS major version is 10 or higher; any error
            // hides it.
            if (OsSupportsDx12())
                _graphicsApis.Add(new GraphicsApiOption { Key = "d3d12", Display = I18n.Get("Graphics_Dx12") });
            _graphicsApis.Add(new GraphicsApiOption { Key = "vulkan", Display = I18n.Get("Graphics_Vulkan") });
            SyncGraphicsFromConfig();
        }

        private static bool OsSupportsDx12()
        {
            try { return Environment.OSVersion.Version.Major >= 10; }
            catch { return false; }
        }

        private void SyncGraphicsFromConfig()
        {
            // An unknown or missing key selects the first option, "auto", without writing it back
            // to the config.
            string key = _cfg.GraphicsApi ?? "auto";
            var match = _graphicsApis.FirstOrDefault(g => string.Equals(g.Key, key, StringComparison.OrdinalIgnoreCase))
                      ?? _graphicsApis[0];
            _selectedGraphicsApi = match;
            OnPropertyChanged(nameof(SelectedGraphicsApi));
        }

        /// <summary>
        /// Called after settings change to re-sync both pickers from the reloaded config without
        /// saving.
        /// </summary>
        public void ReloadResolution()
        {
            SyncResolutionFromConfig();
            SyncGraphicsFromConfig();
        }

        private void SaveResolutionSetting()
        {
            // A failed save is logged and the in-memory config keeps the new value.
            try { _configSvc.SaveUserConfig(_cfg); }
            catch (Exception ex) { Logger.Warn("保存分辨率设置失败: " + ex.Message); }
        }

        private void OpenSettings()
        {
            // Proxy values are captured before the dialog so a change can be detected after the
            // config is reloaded from disk.
            var proxyModeBefore = _cfg.ProxyMode;
            var proxyAddrBefore = _cfg.ProxyAddress;
            var proxyUserBefore = _cfg.ProxyUser;
            var proxyPassBefore = _cfg.ProxyPass;
            var dlg = new Views.SettingsWindow(_cfg, _configSvc);
            App.AttachDialogOwner(dlg);
            // A changed install root triggers the reload even when the dialog itself was
            // cancelled.
            if (dlg.ShowDialog() == true || dlg.InstallRootChanged)
            {
                // _cfg is replaced; the download rate limit reads the field, so a running download
                // picks up the new limit.
                _cfg = _configSvc.LoadLauncherConfig();
                App.SyncConfig(_cfg);
                // 代理设置变化 → 重建 HttpClient，否则旧代理一直用到进程退出
                if (!string.Equals(proxyModeBefore, _cfg.ProxyMode, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(proxyAddrBefore, _cfg.ProxyAddress, StringComparison.Ordinal)
                    || !string.Equals(proxyUserBefore, _cfg.ProxyUser, StringComparison.Ordinal)
                    || !string.Equals(proxyPassBefore, _cfg.ProxyPass, StringComparison.Ordinal))
                {
                    // Only a proxy change rebuilds the client; services created earlier keep the
                    // client they were given.
                    _http = HttpClientFactory.Recreate(_cfg);
                    Logger.Info("代理设置已变化，已重建 HttpClient");
                }
                OnPropertyChanged(nameof(OfficialWebsiteUrl));
                OnPropertyChanged(nameof(ShowOfficialWebsite));
                OnPropertyChanged(nameof(ShowCustomerService));
                OnPropertyChanged(nameof(GameInstallPathText));
                OnPropertyChanged(nameof(GameFreeSpaceText));
                // The background is resolved again only when the current one is missing.
                if (string.IsNullOrWhiteSpace(BackgroundImagePath) || !File.Exists(BackgroundImagePath))
                    BackgroundImagePath = ResolveBackground();
                ReloadResolution();
                _local = _configSvc.LoadPackageVersion(_cfg);
                RefreshLocalVersionText();
                OnPropertyChanged(nameof(VersionFooterText));
                // A new root needs the full state recompute; otherwise re-probing the exe is
                // enough.
                if (dlg.InstallRootChanged)
                    ApplyLocalRemoteState();
                else
                    RefreshInstallPresence();
            }
        }

        private void OpenAbout()
        {
            // The dialog gets the current config and version record as they are at open time.
            var dlg = new Views.AboutWindow(_cfg, _local);
            App.AttachDialogOwner(dlg);
            dlg.ShowDialog();
        }

        /// <summary>暂停下载后更改/定位游戏路径前确认，再删 _download。</summary>
        public async Task<bool> TryConfirmAbandonPausedDownloadAsync()
        {
            // Returns true without a prompt when nothing is paused, and false when the player
            // keeps the paused download.
            if (!IsPaused)
                return true;

            long dlTempBytes = GetDownloadTempBytes(_cfg.InstallRoot);
            long remoteTotal = _remote?.Latest.PackageSize ?? 0;
            string remoteText = remoteTotal > 0 ? FormatSize(remoteTotal) : "—";
            if (!Views.PromptWindow.Confirm(I18n.Get("Msg_ChangePathAbandonTitle"),
                    I18n.Get("Msg_ChangePathAbandonDownload",
                        FormatSize(dlTempBytes), remoteText))) return false;

            await AbandonPausedDownloadAsync(_cfg.InstallRoot);
            return true;
        }

        private void PersistInstallRoot()
        {
            try
            {
                // Failures are logged only; the in-memory root stays changed for this session.
                _configSvc.SaveUserConfig(_cfg);
            }
            catch (Exception ex)
            {
                Logger.Warn("保存安装路径失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Sums every file under root\_download recursively, skipping unreadable ones; a download
        /// folder on a cache drive is not counted.
        /// </summary>
        private static long GetDownloadTempBytes(string root)
        {
            if (string.IsNullOrWhiteSpace(root)) return 0;
            var dl = Path.Combine(root, "_download");
            if (!Directory.Exists(dl)) return 0;
            long n = 0;
            try
            {
                foreach (var f in Directory.EnumerateFiles(dl, "*", SearchOption.AllDirectories))
                {
                    try { n += new FileInfo(f).Length; } catch { }
                }
            }
            catch { }
            return n;
        }

        private async Task AbandonPausedDownloadAsync(string root)
        {
            // The flag is cleared before cancelling so the run is not treated as a pause. State is
            // not changed here; every caller recomputes it afterwards.
            _isPaused = false;
            _downloadCts?.Cancel();
            // Waiting before the delete keeps the download from still holding files in the folder.
            await WaitDownloadIdleAsync();
            ProgressValue = 0;
            ProgressText = "";
            OnPropertyChanged(nameof(PauseResumeText));
            OnPropertyChanged(nameof(IsPaused));
            OnPropertyChanged(nameof(CanChangeInstallPath));
            OnPropertyChanged(nameof(CanRepair));
            OnPropertyChanged(nameof(CanShowLocateLink));
            OnPropertyChanged(nameof(ShowPkgInfo));
            RaiseCommands();
            // Only the root's _download folder is deleted; a download folder on a cache drive is
            // left.
            if (!string.IsNullOrWhiteSpace(root))
                TryDeleteTree(Path.Combine(root, "_download"));
            Logger.Info("已放弃暂停中的下载并清理 " + root + "\\_download");
        }

        private async Task OnChangeInstallPathAsync()
        {
            // Guards against a stale command call; the CanExecute predicate uses the same rule.
            if (!CanChangeInstallPath) return;
            if (!EnsureGameNotRunning()) return;
            try
            {
                // 对话框描述附带推荐路径
                string desc = I18n.Get("Settings_MigrateDialogDesc");
                // The recommendation is based on the current root and only shapes the dialog text
                // and start folder.
                var rec = InstallRootRecommender.Recommend(_cfg.InstallRoot, _cfg.ResolvedInstallFolderName);
                if (rec != null)
                    desc += "\n" + I18n.Get("Dlg_RecommendedPath", rec.FullPath, rec.IsSsd ? "SSD" : "HDD", FormatSize(rec.FreeBytes));

                using var dlg = new System.Windows.Forms.FolderBrowserDialog
                {
                    Description = desc,
                    ShowNewFolderButton = true,
                };
                // 有推荐路径时以它作为浏览起点
                if (rec != null)
                {
                    var start = GameExeResolver.ExistingBrowseStart(rec.FullPath);
                    if (!string.IsNullOrEmpty(start)) dlg.SelectedPath = start;
                }
                var owner = new Services.WpfWindowOwner(Application.Current.MainWindow);
                // Files are not moved; only the configured root changes, and the version record is
                // then reloaded from the new location.
                if (dlg.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK) return;

                string newRoot = GameExeResolver.ResolveBrowseRoot(dlg.SelectedPath, _cfg);
                // Picking the same root is a no-op and leaves a paused download untouched.
                if (string.Equals(newRoot, _cfg.InstallRoot, StringComparison.OrdinalIgnoreCase)) return;

                if (!GameExeResolver.IsDriveReady(newRoot))
                {
                    Views.PromptWindow.Show(I18n.Get("Msg_ErrorTitle"),
                        I18n.Get("Msg_GameDriveMissing",
                            Path.GetPathRoot(newRoot)?.TrimEnd('\\') ?? newRoot));
                    return;
                }

                // The abandon prompt comes after all path validation, so a rejected path never
                // discards a paused download.
                if (!await TryConfirmAbandonPausedDownloadAsync()) return;

                WarnIfInstallPathTooLong(newRoot);
                _cfg.InstallRoot = newRoot;
                _cfg.InstallRootUserPicked = true;
                PersistInstallRoot();
                // The version record is read from the new root, so the footer and state reflect
                // whatever is installed there.
                _local = _configSvc.LoadPackageVersion(_cfg);
                RefreshLocalVersionText();
                OnPropertyChanged(nameof(GameInstallPathText));
                OnPropertyChanged(nameof(GameFreeSpaceText));
                OnPropertyChanged(nameof(VersionFooterText));
                ApplyLocalRemoteState();
            }
            catch (Exception ex)
            {
                Logger.Error("修改安装路径失败", ex);
                Views.PromptWindow.Show(I18n.Get("Msg_ErrorTitle"), I18n.Get("Settings_SaveFail", ex.Message));
            }
        }

        private async Task OnLocateGameAsync()
        {
            if (!CanChangeInstallPath) return;
            if (!EnsureGameNotRunning()) return;
            try
            {
                // No new-folder button, since the chosen folder must already contain the game.
                using var dlg = new System.Windows.Forms.FolderBrowserDialog
                {
                    Description = I18n.Get("MainWindow_LocateGameDesc"),
                    ShowNewFolderButton = false,
                };
                var owner = new Services.WpfWindowOwner(Application.Current.MainWindow);
                if (dlg.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK)
                    return;

                // The exe must be found inside the chosen folder; the root is then derived from
                // where the exe sits.
                var exeAbs = GameExeResolver.FindAbsolute(dlg.SelectedPath, _cfg);
                if (string.IsNullOrEmpty(exeAbs))
                {
                    ShowLocateNoExe();
                    return;
                }

                string newRoot = GameExeResolver.InstallRootFromExe(exeAbs, _cfg);
                // Abandoning a paused download is only asked for when the root actually changes.
                if (!string.Equals(newRoot, _cfg.InstallRoot, StringComparison.OrdinalIgnoreCase)
                    && !await TryConfirmAbandonPausedDownloadAsync())
                    return;

                _cfg.InstallRoot = newRoot;
                _cfg.InstallRootUserPicked = true;
                PersistInstallRoot();
                _local = _configSvc.LoadPackageVersion(_cfg);
                RefreshLocalVersionText();
                OnPropertyChanged(nameof(GameInstallPathText));
                OnPropertyChanged(nameof(GameFreeSpaceText));
                OnPropertyChanged(nameof(VersionFooterText));
                RefreshInstallPresence();
                RefreshLocateLink();
                // Without a manifest a check is run; with one the state is recomputed offline.
                if (_remote == null)
                    await CheckUpdateAsync();
                else
                    ApplyLocalRemoteState();
            }
            catch (Exception ex)
            {
                Logger.Error("定位游戏失败", ex);
                Views.PromptWindow.Show(I18n.Get("Msg_LocateTitle"),
                    I18n.Get("Msg_LocateFail", ex.Message));
            }
        }

        /// <summary>
        /// 所选目录中找不到游戏主程序时提示玩家。
        /// </summary>
        private static void ShowLocateNoExe()
        {
            // The game's display name is used both as the title and inside the message.
            string gameName = App.GameDisplayName;
            Views.PromptWindow.Show(gameName, I18n.Get("Msg_LocateNoExe", gameName));
        }

        private void RefreshLocateLink() => OnPropertyChanged(nameof(CanShowLocateLink));

        private static void CleanStaleUpdate()
        {
            try
            {
                string upd = Path.Combine(AppContext.BaseDirectory, "_update");
                // Errors are ignored, so a locked _update folder is simply left for a later run.
                if (Directory.Exists(upd)) Directory.Delete(upd, true);
            }
            catch { }
        }

        private void RefreshLocalVersionText()
        {
            LocalVersionText = I18n.Get("Version_Current", LocalVersionDisplay);
        }

        /// <summary>
        /// The placeholder check keeps a blank or "not installed" record from showing as a version
        /// number.
        /// </summary>
        private string LocalVersionDisplay => IsPlaceholderVersion(_local.Version)
            ? I18n.Get("Version_NotInstalled")
            : _local.Version;

        /// <summary>
        /// Treats blank values and the literal not-installed text used by the version record as
        /// having no version.
        /// </summary>
        private static bool IsPlaceholderVersion(string version) =>
            string.IsNullOrWhiteSpace(version) || string.Equals(version, "未安装", StringComparison.Ordinal);

        private static bool IsPlainHttp(string url)
        {
            return !string.IsNullOrWhiteSpace(url)
                && url.StartsWith("http://", StringComparison.OrdinalIgnoreCase);
        }

        private CancellationToken GetToken()
        {
            // Each call disposes the previous source, so CancelOngoing reaches only the token
            // handed out last.
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            return _cts.Token;
        }

        public void CancelOngoing()
        {
            // Each cancel is guarded separately so a disposed source cannot stop the others from
            // being cancelled.
            try { _cts?.Cancel(); } catch { /* ignore */ }
            try { _downloadCts?.Cancel(); } catch { /* ignore */ }
            try { _lifetimeCts.Cancel(); } catch { /* ignore */ }
        }

        // ============ 清理缓存 ============

        private async Task OnClearCacheAsync()
        {
            // The freed total comes from sizes measured before deletion.
            if (!Views.PromptWindow.Confirm(I18n.Get("Msg_ClearCacheTitle"), I18n.Get("Msg_ClearCacheBody"))) return;
            try
            {
                var freed = ClearCache();
                StatusText = freed > 0 ? I18n.Get("Status_CacheCleared", FormatSize(freed)) : I18n.Get("Status_CacheClearedNone");
                Views.PromptWindow.Show(I18n.Get("Msg_ClearCacheTitle"), freed > 0
                    ? I18n.Get("Msg_ClearCacheDone", FormatSize(freed))
                    : I18n.Get("Msg_ClearCacheNone"));
            }
            catch (Exception ex)
            {
                Logger.Error("清理缓存失败", ex);
                Views.PromptWindow.Show(I18n.Get("Msg_ErrorTitle"), I18n.Get("Status_ClearCacheFail", ex.Message));
            }
        }

        /// <summary>
        /// 返回本次释放的字节数。
        /// 清理范围：
        ///   - InstallRoot\_download\*       ：下载残留
        ///   - AppContext.BaseDirectory\_update\*：启动器自更新残留
        ///   - CacheDir\*（排除 CacheExcludeDirs）：缓存目录
        /// 全程吞异常，单目录失败不影响其他目录的清理。
        /// </summary>
        private long ClearCache()
        {
            // Three areas are cleared, each on its own, so a failure in one does not stop the
            // others.
            long freed = 0;

            string root = _cfg.InstallRoot;
            if (string.IsNullOrWhiteSpace(root))
            {
                Logger.Warn("InstallRoot 为空，跳过游戏下载缓存清理");
            }
            else
            {
                freed += TryDeleteTree(Path.Combine(root, "_download"));
            }

            freed += TryDeleteTree(Path.Combine(AppContext.BaseDirectory, "_update"));

            string cacheDir = _cfg.ResolvedCacheDir;
            if (!string.IsNullOrWhiteSpace(cacheDir) && Directory.Exists(cacheDir))
            {
                // Exclusions compare lowercased names of top-level entries only: excluding "Skins"
                // keeps cacheDir\skins, while deeper folders with that name are not protected.
                var keep = new HashSet<string>(
                    (_cfg.CacheExcludeDirs ?? new List<string>()).Select(d => d.ToLowerInvariant()));
                foreach (var entry in Directory.GetFileSystemEntries(cacheDir))
                {
                    if (keep.Contains(Path.GetFileName(entry).ToLowerInvariant())) continue;
                    freed += TryDeleteAny(entry);
                }
            }
            return freed;
        }

        /// <summary>
        /// 下载自动重试次数上限。
        /// 断点续传：PackageDownloader 按 .partial 字节数用 Range 头续传，重试不会从零开始。
        /// </summary>
        private const int DownloadMaxAttempts = 3;

        /// <summary>
        /// 下载失败时是否值得自动重试：HTTP 请求异常、超时、IO 错误重试；
        /// 缓存盘空间不足与磁盘已满不重试。
        /// </summary>
        private static bool IsRetryableDownload(Exception ex)
        {
            // The HResult is masked to its low 16 bits to compare with the Win32 error code; a
            // full disk is never retried.
            if (ex is DownloadSpaceShortageException) return false;
            if (ex is IOException io && (io.HResult & 0xFFFF) == 112) return false;     // ERROR_DISK_FULL
            // Any OperationCanceledException counts as retryable here; the pipeline's earlier
            // catch filter already rethrows the ones caused by its own token.
            return ex is HttpRequestException
                || ex is OperationCanceledException  // HttpClient 超时也以此抛出
                || ex is IOException;
        }

        private int GameProcessCount()
        {
            try
            {
                // The cached name is used when present; otherwise the exe is resolved from the
                // install root and cached, and no exe means a count of 0.
                string exeName = _playingExeName;
                if (string.IsNullOrWhiteSpace(exeName))
                    exeName = Path.GetFileNameWithoutExtension(GameExeResolver.FindAbsolute(_cfg.InstallRoot, _cfg) ?? "");
                if (!string.IsNullOrWhiteSpace(exeName))
                    _playingExeName = exeName;
                if (string.IsNullOrWhiteSpace(exeName)) return 0;
                // Counts only processes with that name running from under the install root; any
                // error counts as 0.
                return GameProcessManager.CountByNameUnderRoot(exeName, _cfg.InstallRoot);
            }
            catch { return 0; }
        }

        /// <summary>
        /// 清理下载目录里与当前目标版本不符的文件；
        /// 当前版本对应的 partial/zip 保留（断点续传 / 已下完未装）。吞异常。
        /// </summary>
        private static void CleanupStaleDownloads(string dir, string keepVersion)
        {
            // Only top-level files are checked. Example for keepVersion "1.4.0":
            // Game_Win_1.4.0.zip and its .partial stay, Game_Win_1.3.9.zip is deleted, and a blank
            // version deletes nothing.
            if (!Directory.Exists(dir) || string.IsNullOrWhiteSpace(keepVersion)) return;
            var keepPartial = "Game_Win_" + keepVersion + ".zip.partial";
            var keepZip = "Game_Win_" + keepVersion + ".zip";
            foreach (var path in Directory.EnumerateFiles(dir))
            {
                var name = Path.GetFileName(path);
                if (string.Equals(name, keepPartial, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, keepZip, StringComparison.OrdinalIgnoreCase))
                    continue;
                try { File.Delete(path); }
                catch (Exception ex) { Logger.Warn($"清理旧下载残留失败: {name} ({ex.Message})"); }
            }
        }

        private static long TryDeleteTree(string dir)
        {
            // The size is measured before the delete attempt and returned either way.
            if (!Directory.Exists(dir)) return 0;
            long size = DirSize(new DirectoryInfo(dir));
            try { Directory.Delete(dir, true); }
            catch { /* 单文件被占用也继续清其他的 */ }
            return size;
        }

        private static long TryDeleteAny(string path)
        {
            try
            {
                // Files return their own length; directories go through TryDeleteTree; anything
                // else or any error returns 0.
                if (File.Exists(path))
                {
                    long n = new FileInfo(path).Length;
                    File.Delete(path);
                    return n;
                }
                if (Directory.Exists(path)) return TryDeleteTree(path);
            }
            catch { /* ignore */ }
            return 0;
        }

        private static long DirSize(DirectoryInfo d)
        {
            // A folder that cannot be listed contributes only what was counted before the error.
            long n = 0;
            try
            {
                foreach (var f in d.GetFiles()) n += f.Length;
                foreach (var sub in d.GetDirectories()) n += DirSize(sub);
            }
            catch { /* ignore */ }
            return n;
        }

        // ============ 工具函数 ============
        private static string FormatSpeed(double bytesPerSec)
        {
            // Zero or negative speed gives an empty string, so the progress text shows no speed.
            if (bytesPerSec <= 0) return "";
            return FormatSize((long)bytesPerSec) + "/s";
        }

        private static string FormatEta(double? seconds)
        {
            // Example: 3725 s shows "1时2分", 125 s shows "2分5秒", 42 s shows "42秒", and an unknown
            // ETA shows "--".
            if (seconds is null) return "--";
            var ts = TimeSpan.FromSeconds(seconds.Value);
            if (ts.TotalHours >= 1) return $"{(int)ts.TotalHours}时{ts.Minutes}分";
            if (ts.TotalMinutes >= 1) return $"{ts.Minutes}分{ts.Seconds}秒";
            return $"{ts.Seconds}秒";
        }

        private static string FormatSize(long bytes)
        {
            // Divides by 1024 until below 1024 or at TB: 1536 gives "1.50 KB" and 5368709120 gives
            // "5.00 GB"; negative values stay in bytes.
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double len = bytes;
            int order = 0;
            while (len >= 1024 && order < units.Length - 1) { order++; len /= 1024; }
            return $"{len:F2} {units[order]}";
        }

        /// <summary>
        /// Lets views open links through the same checks and error prompts as the view model.
        /// </summary>
        internal void OpenExternalUrl(string url) => OpenUrl(url);

        private void OpenUrl(string url)
        {
            try
            {
                // 空 URL / 只支持 http(s) 协议
                if (string.IsNullOrWhiteSpace(url))
                {
                    Logger.Warn("打开链接失败: URL 为空");
                    Views.PromptWindow.Show(I18n.Get("Msg_ErrorTitle"), I18n.Get("Msg_LinkUnavailable"));
                    return;
                }
                // Only absolute http or https addresses are opened, after trimming; anything else
                // is logged and shown as unavailable.
                if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u) ||
                    (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps))
                {
                    Logger.Warn("打开链接失败: 仅允许 http/https，实际为 " + url);
                    Views.PromptWindow.Show(I18n.Get("Msg_ErrorTitle"), I18n.Get("Msg_LinkUnavailable"));
                    return;
                }
                // The parsed AbsoluteUri, not the raw text, is passed to the shell.
                Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Logger.Warn("打开链接失败: " + ex.Message);
                Views.PromptWindow.Show(I18n.Get("Msg_ErrorTitle"), I18n.Get("Msg_LinkOpenFail", ex.Message));
            }
        }

        private static void OpenFolder(string dir)
        {
            try
            {
                // The folder is created first so explorer never opens a missing path; the path is
                // quoted for spaces.
                Directory.CreateDirectory(dir);
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = true });
            }
            catch (Exception ex) { Logger.Warn("打开目录失败: " + ex.Message); }
        }

        // ============ 侧栏/公告/轮播 ============

        private void LoadSocialLinks()
        {
            SocialLinks.Clear();
            // Links without a usable URL are dropped, and the chrome flags that depend on them are
            // raised.
            foreach (var s in _cfg.SocialLinks ?? new List<SocialLink>())
            {
                if (s != null && HasConfiguredUrl(s.Url)) SocialLinks.Add(s);
            }
            OnPropertyChanged(nameof(ShowOfficialWebsite));
            OnPropertyChanged(nameof(ShowCustomerService));
        }

        private static bool HasConfiguredUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            // The literal text "null" in any case counts as unset, as well as blank values.
            return !string.Equals(url.Trim(), "null", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsCustomerServiceName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            // Matches the customer-service word exactly or "Customer" in any case anywhere in the
            // name.
            return name.IndexOf("客服", StringComparison.Ordinal) >= 0
                || name.IndexOf("Customer", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void LoadAnnouncements()
        {
            // Collections are emptied first, so every early return below leaves no local news.
            Announcements.Clear();
            Banners.Clear();
            // HasLauncherWeb 为真或渠道关闭公告时，原生公告/轮播模块保持隐藏。
            if (HasLauncherWeb || !ChannelShowsNews)
            {
                HasNewsModule = false;
                IsNewsPanelExpanded = false;
                return;
            }

            // 渠道配置了 NewsUrl/FlashUrl 时不读取本地 announcements.json，由远程公告接管。
            var ch = App.CurrentChannel;
            if (ch != null)
            {
                // A channel with a news or flash URL leaves news to the remote snapshot; local
                // announcements.json is not read at all.
                if (!string.IsNullOrWhiteSpace(ch.NewsUrl) || !string.IsNullOrWhiteSpace(ch.FlashUrl))
                {
                    HasNewsModule = false;
                    IsNewsPanelExpanded = false;
                    return;
                }
            }

            var items = new List<AnnouncementItem>();
            try
            {
                string path = ResolveAnnouncementsPath();
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    // Relative banner images are resolved against the folder holding
                    // announcements.json.
                    var dir = Path.GetDirectoryName(path) ?? AppContext.BaseDirectory;
                    string json = File.ReadAllText(path);
                    using var doc = JsonDocument.Parse(json);
                    // The JSON may be a bare array of items, which carries no banners, or a feed
                    // object holding both items and banners.
                    if (doc.RootElement.ValueKind == JsonValueKind.Array)
                        items = JsonSerializer.Deserialize<List<AnnouncementItem>>(json) ?? new List<AnnouncementItem>();
                    else
                    {
                        var feed = JsonSerializer.Deserialize<AnnouncementFeed>(json);
                        items = feed?.Items ?? new List<AnnouncementItem>();
                        foreach (var b in feed?.Banners ?? new List<BannerItem>())
                        {
                            b.ImageUrl = ResolveNewsAssetPath(b.ImageUrl, dir);
                            Banners.Add(b);
                        }
                    }
                }
            }
            catch (Exception ex) { Logger.Warn("读取 announcements.json 失败: " + ex.Message); }

            foreach (var it in items)
                Announcements.Add(it);

            // The index is reset by field write without notification; the raises below cover the
            // dependent properties.
            if (_selectedBannerIndex >= Banners.Count) _selectedBannerIndex = 0;
            RebuildNewsTabs();
            OnPropertyChanged(nameof(CurrentAnnouncements));
            OnPropertyChanged(nameof(VisibleAnnouncements));
            OnPropertyChanged(nameof(HasCurrentAnnouncements));
            OnPropertyChanged(nameof(HasBanners));
            OnPropertyChanged(nameof(CurrentBannerImageUrl));
            OnPropertyChanged(nameof(BannerDots));
            var channel = App.CurrentChannel;
            UpdateNewsModuleVisibility(channel != null && !string.IsNullOrWhiteSpace(channel.NewsUrl + channel.FlashUrl));
        }

        private static string ResolveAnnouncementsPath()
        {
            // Looks in the skin folder, then in Skins\<skin id> under the app directory, then in
            // the app directory; null when none exists.
            var skin = App.ActiveSkin;
            if (skin != null)
            {
                if (!string.IsNullOrEmpty(skin.Directory))
                {
                    var p = Path.Combine(skin.Directory, "announcements.json");
                    if (File.Exists(p)) return p;
                }
                if (!string.IsNullOrEmpty(skin.Id))
                {
                    var p2 = Path.Combine(AppContext.BaseDirectory, "Skins", skin.Id, "announcements.json");
                    if (File.Exists(p2)) return p2;
                }
            }
            var fallback = Path.Combine(AppContext.BaseDirectory, "announcements.json");
            return File.Exists(fallback) ? fallback : null;
        }

        /// <summary>
        /// 把公告里的图片路径解析为绝对路径。
        /// 支持：
        ///  - http(s) URL → 原样返回；
        ///  - 存在的绝对路径 → 原样返回；
        ///  - 相对路径 → 先基于 baseDir，再基于 AppContext.BaseDirectory 拼出绝对路径；都不存在时原样返回。
        /// </summary>
        private static string ResolveNewsAssetPath(string raw, string baseDir = null)
        {
            // Example: "img/b1.png" with a skin folder as baseDir gives skin\img\b1.png if that
            // exists, else BaseDirectory\img\b1.png if that exists, else "img/b1.png" unchanged.
            if (string.IsNullOrWhiteSpace(raw)) return raw;
            if (raw.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return raw;

            // A rooted path that does not exist still goes through the joins below; Path.Combine
            // returns the rooted part, so it ends up returned unchanged.
            if (System.IO.Path.IsPathRooted(raw) && File.Exists(raw)) return raw;

            var candidateUnderBase = System.IO.Path.Combine(
                string.IsNullOrEmpty(baseDir) ? AppContext.BaseDirectory : baseDir,
                raw.Replace('/', System.IO.Path.DirectorySeparatorChar));
            if (File.Exists(candidateUnderBase)) return candidateUnderBase;

            var candidateUnderAppDir = System.IO.Path.Combine(AppContext.BaseDirectory, raw.Replace('/', System.IO.Path.DirectorySeparatorChar));
            return File.Exists(candidateUnderAppDir) ? candidateUnderAppDir : raw;
        }

        public void NextBanner()
        {
            // With one banner or none, next and previous do nothing; otherwise the setter wraps
            // past either end.
            if (Banners.Count <= 1) return;
            SelectedBannerIndex = SelectedBannerIndex + 1;
        }

        public void PrevBanner()
        {
            if (Banners.Count <= 1) return;
            SelectedBannerIndex = SelectedBannerIndex - 1;
        }

        public void OpenCurrentBanner()
        {
            if (Banners.Count == 0) return;
            // BannerIndex clamps, so a click never indexes past the list.
            OpenUrl(Banners[BannerIndex].Url);
        }

        public void OpenAnnouncement(AnnouncementItem item)
        {
            if (item == null) return;
            OpenUrl(item.Url);
        }

        private void NotifyGameInfoChanged()
        {
            // Called after a manifest arrives so size, path, free space and footer texts refresh
            // together.
            OnPropertyChanged(nameof(GameSizeText));
            OnPropertyChanged(nameof(GameSizeLabel));
            OnPropertyChanged(nameof(GameInstallPathText));
            OnPropertyChanged(nameof(GameFreeSpaceText));
            OnPropertyChanged(nameof(VersionFooterText));
        }
    }
}
