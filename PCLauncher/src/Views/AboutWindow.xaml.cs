/*
 * Fills the About dialog with the launcher version, the installed game version and the resolved
 * install directory. It also lets the user run the launcher self-update check through the main
 * window's view model. The button is disabled while the check runs, and any exception is shown as
 * status text.
 */
using System;
using System.Windows;
using System.Windows.Input;
using PCLauncher.Localization;
using PCLauncher.Models;
using PCLauncher.Services;
using PCLauncher.ViewModels;

namespace PCLauncher.Views
{
    /// <summary>关于：启动器与游戏版本、安装目录，以及手动检查启动器更新。</summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow(LauncherConfig cfg, PackageVersionInfo local)
        {
            InitializeComponent();
            TxtLauncherVersion.Text = I18n.Get("About_LauncherVer", new ConfigService(null).GetLauncherDisplayVersion());
            // A version code of zero or below counts as not installed, e.g. code 0 shows the
            // not-installed text instead of the version string.
            TxtGameVersion.Text = I18n.Get("Version_Current", local.VersionCode > 0 ? local.Version : I18n.Get("Version_NotInstalled"));
            TxtInstallRoot.Text = GameExeResolver.GameDirFullPath(cfg.InstallRoot ?? "", cfg);
        }

        /// <summary>与设置窗「关于」页相同：走主界面 ViewModel 的自更新流程。</summary>
        private async void CheckLauncher_Click(object sender, RoutedEventArgs e)
        {
            // Without a MainViewModel behind the main window, the click does nothing.
            var vm = Application.Current.MainWindow?.DataContext as MainViewModel;
            if (vm == null) return;
            BtnCheckLauncher.IsEnabled = false;
            TxtCheckStatus.Text = I18n.Get("About_Checking");
            // The status text is cleared only when the check finishes without throwing.
            try { await vm.CheckLauncherUpdateFromAboutAsync(this); TxtCheckStatus.Text = ""; }
            catch (Exception ex) { TxtCheckStatus.Text = I18n.Get("SelfUpdate_Fail", ex.Message); }
            finally { BtnCheckLauncher.IsEnabled = true; }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }
    }
}
