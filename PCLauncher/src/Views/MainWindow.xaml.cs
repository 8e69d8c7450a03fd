/*
 * Drives the launcher's main window from its view model. Property-change notifications start or
 * clear the looping background video, start or stop the five-second banner rotation, and trigger a
 * cross-fade to a newly arrived background image. On load it sets up the two embedded browser
 * hosts and waits for the remote UI. Only then does it reveal the window, restore and clamp the
 * saved position, and run the view model's initialisation. A window-message hook and the tray
 * commands both route to ShowMainWindow. Closing either hides to the tray or cancels ongoing work,
 * and the tray icon and news browser are disposed afterwards.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PCLauncher.Models;
using PCLauncher.Services;
using PCLauncher.Services.Cef;
using PCLauncher.ViewModels;

namespace PCLauncher.Views
{
    /// <summary>
    /// 主窗口（UE 风格 版）—— 无边框大窗口 + 渐变遮罩 + 自定义标题栏/控件样式。
    /// 背景渐入使用 ping-pong 双槽（ActualBackground / IncomingBackground）：
    /// 淡入动画只作用于 IncomingBackground 之上的只读 <see cref="BgFadeOverlay"/>，
    /// 动画结束才把新图提交到 ActualBackground，整个过程中 ActualBackground 始终持有一张完整图，
    /// 不存在"动画期间底图被置空再回填"导致的背景消失问题。
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _vm;
        private readonly TrayIconService _tray;
        private readonly DispatcherTimer _bannerTimer;
        /// <summary>
        /// Set only by the tray's Exit command, so that Closing skips the close-to-tray hide and
        /// really exits.
        /// </summary>
        private bool _forceClose;

        private CefWebView _webLoginBrowser;
        private CefWebView _launcherWeb;
        /// <summary>
        /// Incremented each time a background fade starts; a finished animation compares its
        /// captured value with this one, so only the latest fade commits.
        /// </summary>
        private int _bgFadeGen;
        /// <summary>
        /// Keeps the news page reveal animation to a single run, even if the document-loaded event
        /// fires again.
        /// </summary>
        private bool _launcherWebRevealed;

        /// <summary>登录提交等长耗时操作的取消钩子。</summary>
        public void CancelBackgroundWork() => _vm.CancelOngoing();

        public MainWindow()
        {
            _vm = new MainViewModel();
            DataContext = _vm;

            InitializeComponent();

            var wa = SystemParameters.WorkArea;
            // Caps the scaled stage at the work area minus a 40-pixel margin, but never below 640
            // by 480; for example, a 1366x728 work area gives 1326x688, while a 600-wide work area
            // still gives 640.
            StageViewbox.MaxWidth = Math.Max(640, wa.Width - 40);
            StageViewbox.MaxHeight = Math.Max(480, wa.Height - 40);

            _bannerTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            // The timer is not started here; it runs only while HasBanners is true, either from
            // the property handler below or at the end of Loaded.
            _bannerTimer.Tick += (_, _) => _vm.NextBanner();

            var iconPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "launcher.ico");
            _tray = new TrayIconService(iconPath, Localization.I18n.Get("Tray_Tooltip"));
            _tray.ShowRequested += ShowMainWindow;
            _tray.CheckUpdateRequested += () => _vm.CheckUpdateCommand.Execute(null);
            // Repair and Settings show the window first so their UI appears in front of the user,
            // while Exit sets _forceClose before calling Close.
            _tray.RepairRequested += () => { ShowMainWindow(); _vm.RepairCommand.Execute(null); };
            _tray.SettingsRequested += () => { ShowMainWindow(); _vm.SettingsCommand.Execute(null); };
            _tray.ExitRequested += () => { _forceClose = true; Close(); };

            System.ComponentModel.PropertyChangedEventHandler onVmChanged = (_, e) =>
            {
                if (e.PropertyName == nameof(MainViewModel.BackgroundVideoPath))
                {
                    // 显式 null 会把依赖属性锁死，下一次赋值永远不生效；用 ClearValue 恢复样式绑定。
                    BgVideo.ClearValue(VisibilityProperty);
                    var path = _vm.BackgroundVideoPath;
                    if (!string.IsNullOrEmpty(path))
                    {
                        // A path that is not an absolute URI makes the Uri constructor throw; the
                        // catch then hides the video layer so the background image shows through.
                        try
                        {
                            BgVideo.Source = new Uri(path, UriKind.Absolute);
                            BgVideo.Play();
                        }
                        catch
                        {
                            BgVideo.Source = null;
                            BgVideo.Visibility = Visibility.Collapsed;
                        }
                    }
                    else
                    {
                        // An empty path only drops the source, because visibility was already
                        // returned to its style value above.
                        BgVideo.Source = null;
                    }
                }
                else if (e.PropertyName == nameof(MainViewModel.HasBanners))
                {
                    if (_vm.HasBanners) _bannerTimer.Start();
                    else _bannerTimer.Stop();
                }
                else if (e.PropertyName == nameof(MainViewModel.IncomingBackgroundPath))
                {
                    // Fades are ignored until Loaded sets BackgroundFadeEnabled, and any change
                    // that arrives earlier is picked up by the explicit call there.
                    TryFadeToIncomingBackground();
                }
            };
            _vm.PropertyChanged += onVmChanged;
            // The view model's constructor may already have set a skin's video, before this handler existed.
            onVmChanged(_vm, new System.ComponentModel.PropertyChangedEventArgs(nameof(MainViewModel.BackgroundVideoPath)));

            // The hook needs the native window handle, which exists only from SourceInitialized
            // on, not in the constructor.
            SourceInitialized += MainWindow_SourceInitialized;

            Loaded += async (_, _) =>
            {
                InitWebLoginHost();
                InitLauncherWebHost();
                // Opacity is set to 1 only after the remote UI is ready, so the window is not
                // shown half-populated.
                await _vm.EnsureRemoteUiReadyAsync();
                Opacity = 1;
                _vm.BackgroundFadeEnabled = true;
                TryFadeToIncomingBackground();
                // Forces a layout pass so ActualWidth and ActualHeight are valid before the
                // placement code centers and clamps the window with them.
                UpdateLayout();
                RestoreWindowPlacement();
                // NaN coordinates mean no position was saved, so the window is centered on the
                // work area instead.
                if (double.IsNaN(App.CurrentConfig.MainWindowLeft) || double.IsNaN(App.CurrentConfig.MainWindowTop))
                    RecenterOnWorkArea();
                if (App.Cli.Minimized) WindowState = WindowState.Minimized;
                // The banner timer is checked again after initialisation, since banners may only
                // have arrived during it.
                await _vm.InitializeAsync();
                if (_vm.HasBanners) _bannerTimer.Start();
            };
            Closing += MainWindow_Closing;
            Closed += (_, _) =>
            {
                _bannerTimer.Stop();
                _tray.Dispose();
                _launcherWeb?.Dispose();
                _launcherWeb = null;
            };
        }

        private void MainWindow_SourceInitialized(object sender, EventArgs e)
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            HwndSource.FromHwnd(hwnd)?.AddHook(WndProcHook);
        }

        private IntPtr WndProcHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // The wake message from SingleInstance brings this window forward; setting handled
            // stops further processing of that message.
            if (msg == SingleInstance.WakeMessage)
            {
                ShowMainWindow();
                handled = true;
            }
            return IntPtr.Zero;
        }

        private void ShowMainWindow()
        {
            // Undoes both a tray hide and a minimize, pulls the window back if it is off-screen,
            // then activates it and forces it to the foreground through its native handle.
            if (!IsVisible) Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            EnsureOnScreen();
            Activate();
            Native.SetForegroundWindow(new WindowInteropHelper(this).Handle);
        }

        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The position is saved on every close attempt, including ones that only hide to the
            // tray.
            SaveWindowPlacement();
            // Unless the tray's Exit set _forceClose, the close-to-tray setting turns Close into
            // Hide, and the window and its browsers stay alive.
            if (!_forceClose && _vm.Cfg.CloseToTray)
            {
                e.Cancel = true;
                Hide();
                return;
            }

            // 真正退出：立即取消仍在跑的登录提交与后台下载，
            // 否则它会让 Dispatcher.Run() 无法退出，进程卡在任务管理器里。
            _vm.CancelOngoing();
        }

        private void RecenterOnWorkArea()
        {
            var wa = SystemParameters.WorkArea;
            // Centers using the actual size, clamped to the work area's left and top edges when
            // the window is larger; for example, a work-area width of 1920 and a window width of
            // 1600 give Left = 160.
            Left = wa.Left + Math.Max(0, (wa.Width - ActualWidth) / 2.0);
            Top = wa.Top + Math.Max(0, (wa.Height - ActualHeight) / 2.0);
        }

        private void RestoreWindowPlacement()
        {
            var cfg = App.CurrentConfig;
            if (double.IsNaN(cfg.MainWindowLeft) || double.IsNaN(cfg.MainWindowTop)) return;
            Left = cfg.MainWindowLeft;
            Top = cfg.MainWindowTop;
            EnsureOnScreen();
        }

        private void EnsureOnScreen()
        {
            // Before the window has been measured, this falls back to the declared Width and
            // Height, and then to 800 by 600.
            var w = ActualWidth > 1 ? ActualWidth : (double.IsNaN(Width) || Width <= 0 ? 800 : Width);
            var h = ActualHeight > 1 ? ActualHeight : (double.IsNaN(Height) || Height <= 0 ? 600 : Height);
            var win = new Rect(Left, Top, w, h);
            var vs = new Rect(
                SystemParameters.VirtualScreenLeft,
                SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth,
                SystemParameters.VirtualScreenHeight);
            var visible = Rect.Intersect(win, vs);
            // Recenters when less than 80 by 40 pixels of the window lie inside the virtual screen
            // spanning all monitors, as with a position saved on a monitor that is no longer
            // attached.
            if (visible.IsEmpty || visible.Width < 80 || visible.Height < 40)
                RecenterOnWorkArea();
        }

        private void SaveWindowPlacement()
        {
            try
            {
                var cfg = App.CurrentConfig;
                // Coordinates are stored only while the window is visible and not minimized;
                // otherwise the previously saved values stay in the config.
                if (IsVisible && WindowState != WindowState.Minimized)
                {
                    cfg.MainWindowLeft = Left;
                    cfg.MainWindowTop = Top;
                }
                // The state is always written as Normal, whatever the current WindowState is.
                cfg.MainWindowState = "Normal";
                new ConfigService(null).SaveUserConfig(cfg);
            }
            catch { }
        }

        private void BgVideo_MediaEnded(object sender, RoutedEventArgs e)
        {
            // Rewinds and replays so the background video loops forever.
            BgVideo.Position = TimeSpan.Zero;
            BgVideo.Play();
        }

        /// <summary>视频控件损坏/服务端返回假 mp4 时不能让后台图层永久隐藏。</summary>
        private void BgVideo_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            Logger.Warn("背景视频播放失败，回退到图片: " + e.ErrorException?.Message);
            BgVideo.Source = null;
            BgVideo.Visibility = Visibility.Collapsed;
        }

        // ---------------- 自定义标题栏 ----------------
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove requires the left button to be down, hence the check.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void Minimize_Click(object sender, RoutedEventArgs e)
        {
            // With MinimizeToTray, minimizing hides the window, and the tray's Show command brings
            // it back.
            if (_vm.Cfg.MinimizeToTray) Hide();
            else WindowState = WindowState.Minimized;
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        // ---------------- 登录后的 WebView 宿主 ----------------
        private void InitWebLoginHost()
        {
            // Idempotent, because NavigateWebLogin may call it again lazily.
            if (_webLoginBrowser != null) return;
            try
            {
                // Create can return null when the browser engine is unavailable; the host then
                // stays empty and NavigateWebLogin does nothing.
                var browser = CefWebView.Create(false, false);
                if (browser == null)
                {
                    Logger.Warn("网页宿主创建失败，WebLogin 承载跳过（具体原因见上方 CefSharp 相关警告）");
                    return;
                }
                _webLoginBrowser = browser;
                WebLoginHost.Children.Add(browser.Control);
            }
            catch (Exception ex)
            {
                Logger.Warn("WebLogin 承载初始化失败: " + ex.Message);
            }
        }

        /// <summary>首页右侧网页内容（当前渠道的 LauncherWebUrl）：与登录网页同款 CEF 宿主，文档加载完成后渐显。</summary>
        private void InitLauncherWebHost()
        {
            var url = App.CurrentChannel?.LauncherWebUrl;
            // Skipped when the current channel has no URL or the host already exists.
            if (string.IsNullOrWhiteSpace(url) || _launcherWeb != null) return;
            try
            {
                var browser = CefWebView.Create(false, true);
                if (browser == null)
                {
                    Logger.Warn("新闻网页宿主创建失败");
                    return;
                }
                _launcherWeb = browser;
                // The handler is subscribed before Navigate so that a fast load cannot be missed.
                browser.DocumentLoaded += RevealLauncherWeb;
                LauncherWebHost.Children.Add(browser.Control);
                browser.Navigate(url);
            }
            catch (Exception ex)
            {
                Logger.Warn("新闻网页加载失败: " + ex.Message);
            }
        }

        private void RevealLauncherWeb()
        {
            if (_launcherWebRevealed) return;
            _launcherWebRevealed = true;
            // Hit testing is enabled only at reveal time, together with the fade and slide.
            LauncherWebHost.IsHitTestVisible = true;
            var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
            var duration = TimeSpan.FromMilliseconds(420);
            // 先从左侧略偏移内容区进入，模拟左右+透明的网页过场。
            if (LauncherWebHost.RenderTransform is TranslateTransform tf)
                tf.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-36, 0, duration) { EasingFunction = ease });
            LauncherWebHost.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, duration) { EasingFunction = ease });
        }

        public void NavigateWebLogin(string url)
        {
            // Retries creation in case it failed at load, and returns quietly if it still fails.
            if (_webLoginBrowser == null) InitWebLoginHost();
            if (_webLoginBrowser == null) return;
            try
            {
                _webLoginBrowser.Navigate(url);
                // The host is made visible only after Navigate has not thrown.
                WebLoginHost.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                Logger.Warn("WebLogin 导航失败: " + ex.Message);
            }
        }

        // ---------------- 底栏：社交 / 账号 / 网站 / 公告 / 轮播 ----------------
        private void SocialLink_Click(object sender, RoutedEventArgs e)
        {
            _vm.OpenExternalUrl((sender as System.Windows.Controls.Button)?.Tag as string);
        }

        private void CustomerService_Click(object sender, RoutedEventArgs e)
        {
            // Prefers a social link whose name contains the Chinese customer-service label, then
            // one whose name contains "Customer" in any case, and falls back to the website
            // command when neither yields a URL.
            var serviceUrl = _vm.SocialLinks.FirstOrDefault(s =>
                !string.IsNullOrWhiteSpace(s.Name) &&
                s.Name.IndexOf("客服", StringComparison.Ordinal) >= 0)?.Url;
            if (string.IsNullOrWhiteSpace(serviceUrl))
            {
                serviceUrl = _vm.SocialLinks.FirstOrDefault(s =>
                    !string.IsNullOrWhiteSpace(s.Name) &&
                    s.Name.IndexOf("Customer", StringComparison.OrdinalIgnoreCase) >= 0)?.Url;
            }
            if (string.IsNullOrWhiteSpace(serviceUrl)) { _vm.OpenWebsiteCommand.Execute(null); return; }
            _vm.OpenExternalUrl(serviceUrl);
        }

        private void Account_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing without a session; logout errors are logged rather than rethrown.
            if (App.CurrentLoginSession != null)
            {
                try { App.CurrentLoginSession.Logout(); } catch (Exception ex) { Logger.Warn("账号登出失败: " + ex.Message); }
            }
        }

        private void NewsTab_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is NewsTabItem t)
                _vm.SelectedAnnouncementTab = t.Id;
        }

        private void AnnouncementRow_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is AnnouncementItem item)
                _vm.OpenAnnouncement(item);
        }

        private void Banner_Click(object sender, MouseButtonEventArgs e) => _vm.OpenCurrentBanner();
        private void BannerPrev_Click(object sender, RoutedEventArgs e)
        {
            // Marked handled so the click stops routing to the enclosing elements.
            e.Handled = true;
            _vm.PrevBanner();
        }

        private void BannerNext_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            _vm.NextBanner();
        }

        private void NewsRail_Click(object sender, RoutedEventArgs e) => _vm.ToggleNewsPanel();

        private void BannerDot_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is BannerDot dot)
                _vm.SelectedBannerIndex = dot.Index;
            // Handled so the click does not continue routing to parent elements.
            e.Handled = true;
        }

        /// <summary>鼠标悬停时让 Banner 停止自动跳转。</summary>
        private void Banner_MouseEnter(object sender, MouseEventArgs e) => _bannerTimer.Stop();
        private void Banner_MouseLeave(object sender, MouseEventArgs e)
        {
            // Rotation resumes only if banners still exist.
            if (_vm.HasBanners) _bannerTimer.Start();
        }

        private void MoreMenu_Click(object sender, RoutedEventArgs e) => _vm.TogglePkgInfo();

        /// <summary>根据 VM 的 IncomingBackgroundPath 启动淡入动画；BackgroundFadeEnabled 守卫避免窗口加载完成前就触发。</summary>
        private void TryFadeToIncomingBackground()
        {
            // Ignored until Loaded enables fades.
            if (!_vm.BackgroundFadeEnabled) return;
            var path = _vm.IncomingBackgroundPath;
            // A missing or blank path leaves both the overlay and the current background
            // untouched.
            if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path)) return;

            BitmapImage bmp;
            try
            {
                bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole file during EndInit, and IgnoreImageCache bypasses WPF's
                // image cache, so the file is not held open and a replaced file at the same path
                // is read fresh; freezing makes the bitmap read-only.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bmp.UriSource = new Uri(path, UriKind.Absolute);
                bmp.EndInit();
                if (bmp.CanFreeze) bmp.Freeze();
            }
            catch
            {
                // A decode failure commits straight away, without any animation, so the view model
                // does not keep waiting for a fade.
                _vm.CommitBackgroundFade();
                return;
            }

            // Guards against stale completions: if a second fade starts within the 400 ms, the
            // first animation's Completed sees gen 1 against 2 and returns, leaving the commit to
            // the second.
            var gen = ++_bgFadeGen;
            // Any running animation is removed first so the local Opacity = 0 takes effect, since
            // an active animation would override a local value.
            BgFadeOverlay.BeginAnimation(OpacityProperty, null);
            BgFadeOverlay.Source = bmp;
            BgFadeOverlay.Opacity = 0;
            var anim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(400))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            anim.Completed += (_, _) =>
            {
                if (gen != _bgFadeGen) return;
                _vm.CommitBackgroundFade();
                // After the commit, the overlay is stripped of its animation, made transparent and
                // emptied, so the next fade starts from a clean layer.
                BgFadeOverlay.BeginAnimation(OpacityProperty, null);
                BgFadeOverlay.Opacity = 0;
                BgFadeOverlay.Source = null;
            };
            BgFadeOverlay.BeginAnimation(OpacityProperty, anim);
        }

    }
}
