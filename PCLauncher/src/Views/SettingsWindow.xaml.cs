/*
 * Copies an installed game to another drive and edits the launcher's options in one dialog. The
 * constructor loads the shared LauncherConfig into the controls and records a FormSnapshot as a
 * baseline. Cancel compares the current form against that baseline before closing, and Save writes
 * the form back into the same config object and persists it through ConfigService. Migration runs
 * MigrateInstall on a worker thread: it copies the files, moves the sidecar files, checks the new
 * executable, rewrites InstallRoot and saves, and only then deletes the old files. The _migrating
 * flag blocks closing and re-entry for that whole span.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PCLauncher.Localization;
using PCLauncher.Models;
using WinForms = System.Windows.Forms;
using PCLauncher.Services;
using PCLauncher.ViewModels;

namespace PCLauncher.Views
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// The caller's config object is changed in place, both by Save_Click and by MigrateInstall
        /// on a worker thread, so the caller sees the new values even when the dialog result is
        /// false.
        /// </summary>
        private readonly LauncherConfig _cfg;
        private readonly ConfigService _configSvc;
        /// <summary>
        /// True from the moment migration starts until its finally block runs. While it is set,
        /// Cancel, Browse, a second Migrate and any attempt to close the window (see OnClosing) are
        /// ignored.
        /// </summary>
        private bool _migrating;

        /// <summary>
        /// 保存后供主界面一次性刷新安装路径/可用空间，避免每次保存都扫盘。
        /// </summary>
        public bool InstallRootChanged { get; private set; }

        /// <summary>
        /// 打开设置窗口时的表单快照，用于判断是否有未保存修改。
        /// </summary>
        private FormSnapshot _opened = new FormSnapshot();

        /// <summary>
        /// The controls are filled first and the baseline snapshot is taken last, so the initial
        /// resolution selection and number texts count as unchanged.
        /// </summary>
        public SettingsWindow(LauncherConfig cfg, ConfigService configSvc)
        {
            InitializeComponent();
            _cfg = cfg;
            _configSvc = configSvc;

            TxtInstallRoot.Text = GameExeResolver.GameDirFullPath(cfg.InstallRoot ?? "", cfg);
            RefreshMigrateFreeSpace();
            TxtLaunchArgs.Text = cfg.LaunchArgs;
            // The box is ticked if either the system registration or the saved flag says
            // auto-start is on.
            ChkAutoStart.IsChecked = AutoStartService.IsEnabled() || cfg.AutoStartOnBoot;
            // The checkbox is the inverse of CloseToTray: ticked means closing exits, unticked
            // means closing goes to the tray.
            ChkExitOnClose.IsChecked = !cfg.CloseToTray;
            ChkAutoCheck.IsChecked = cfg.AutoCheckUpdate;

            TxtDownloadLimit.Text = cfg.DownloadLimitKBps.ToString();
            TxtReservedDisk.Text = cfg.ReservedDiskSpaceMB.ToString();
            TxtDownloadThreads.Text = cfg.DownloadThreads.ToString();
            foreach (var obj in CmbProxyMode.Items)
                if (obj is ComboBoxItem item && item.Tag as string == cfg.ProxyMode) { CmbProxyMode.SelectedItem = item; break; }
            TxtProxyAddress.Text = cfg.ProxyAddress;
            TxtProxyUser.Text = cfg.ProxyUser;
            TxtProxyPass.Password = cfg.ProxyPass ?? "";
            // This is the only call, so the migrate lock reflects the download state at the moment
            // the window opens.
            ApplyDownloadPathLock();

            // If reading the display version throws, a fixed version text is shown rather than
            // failing the whole dialog.
            try { TxtVersion.Text = I18n.Get("About_LauncherVer", _configSvc.GetLauncherDisplayVersion()); }
            catch { TxtVersion.Text = I18n.Get("About_LauncherVer", "1.0.0"); }

            InitResolutionOptions();

            // Checking the radio button raises Tab_Changed, which makes the general panel the only
            // visible one.
            TabGeneral.IsChecked = true;
            // The launch-argument box is display-only and is left out of CaptureForm, so it never
            // counts as a change.
            TxtLaunchArgs.IsEnabled = false;
            _opened = CaptureForm(); // 打开时基线（已包含分辨率下拉初始化）
        }

        /// <summary>收集当前表单值作为一个快照（启动参数为固定展示值，不参与变更判断）。</summary>
        private FormSnapshot CaptureForm()
        {
            // Text fields are trimmed, so edits that only add spaces are not seen as changes.
            // Resolution is compared by its Display text. Proxy fields are not captured, so
            // GetChangedLabels never lists them.
            return new FormSnapshot
            {
                AutoStart = ChkAutoStart.IsChecked == true,
                ExitOnClose = ChkExitOnClose.IsChecked == true,
                AutoCheck = ChkAutoCheck.IsChecked == true,
                Resolution = (CmbResolution.SelectedItem as ResolutionOption)?.Display ?? "",
                DownloadLimit = (TxtDownloadLimit.Text ?? "").Trim(),
                ReservedDisk = (TxtReservedDisk.Text ?? "").Trim(),
                Threads = (TxtDownloadThreads.Text ?? "").Trim(),
            };
        }

        /// <summary>返回相对打开时已被修改的设置项名称列表，未修改则返回空列表。</summary>
        private List<string> GetChangedLabels()
        {
            // Labels are added in a fixed order, which is the order they appear in the
            // unsaved-changes prompt.
            var cur = CaptureForm();
            var changed = new List<string>();
            if (cur.AutoStart != _opened.AutoStart) changed.Add(I18n.Get("Settings_AutoStart"));
            if (cur.ExitOnClose != _opened.ExitOnClose) changed.Add(I18n.Get("Settings_ExitOnClose"));
            if (cur.AutoCheck != _opened.AutoCheck) changed.Add(I18n.Get("Settings_AutoCheck"));
            if (cur.Resolution != _opened.Resolution) changed.Add(I18n.Get("MainWindow_Resolution"));
            if (cur.DownloadLimit != _opened.DownloadLimit) changed.Add(I18n.Get("Settings_DownloadLimit"));
            if (cur.Threads != _opened.Threads) changed.Add(I18n.Get("Settings_Threads"));
            if (cur.ReservedDisk != _opened.ReservedDisk) changed.Add(I18n.Get("Settings_ReservedDisk"));
            return changed;
        }

        private void InitResolutionOptions()
        {
            // The option that Pick chooses for the current config becomes the selection, so the
            // combo opens on the saved resolution.
            var opts = ResolutionOption.CreateList();
            var current = ResolutionOption.Pick(opts, _cfg);
            CmbResolution.ItemsSource = opts;
            CmbResolution.SelectedItem = current;
        }

        private void Tab_Changed(object sender, RoutedEventArgs e)
        {
            // Only tab radio buttons with a string Tag get past this check. Any other sender
            // leaves the panels as they are.
            if (sender is not RadioButton rb || rb.Tag is not string tab) return;
            // Exactly one panel is visible for a known tag. An unknown tag would collapse all
            // four.
            PanelGeneral.Visibility = tab == "general" ? Visibility.Visible : Visibility.Collapsed;
            PanelDownload.Visibility = tab == "download" ? Visibility.Visible : Visibility.Collapsed;
            PanelMigrate.Visibility = tab == "migrate" ? Visibility.Visible : Visibility.Collapsed;
            PanelAbout.Visibility = tab == "about" ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // With no selection, the config's resolution stays as it was.
            if (CmbResolution.SelectedItem is ResolutionOption opt)
                opt.ApplyTo(_cfg);
            _cfg.AutoStartOnBoot = ChkAutoStart.IsChecked == true;
            try
            {
                // A failure here is only logged. The config still records the checkbox value and
                // the save continues.
                AutoStartService.SetEnabled(_cfg.AutoStartOnBoot);
            }
            catch (Exception ex)
            {
                PCLauncher.Services.Logger.Warn("写入开机启动失败: " + ex.Message);
            }
            _cfg.AutoCheckUpdate = ChkAutoCheck.IsChecked == true;
            _cfg.CloseToTray = !(ChkExitOnClose.IsChecked == true);

            // 限速上下限：0=不限速；1~99KB/s 限制太小无实际意义；>10MB/s 超出典型带宽也无意义。
            if (int.TryParse(TxtDownloadLimit.Text, out var limitKbps))
            {
                // Clamping example: 0 stays 0 (no limit), 50 becomes 100, 20000 becomes 10240, and
                // 500 is kept. Any nonzero value below 100, including a negative one, becomes 100.
                // Text that does not parse leaves the previous limit in place.
                if (limitKbps != 0)
                {
                    if (limitKbps < 100) limitKbps = 100;           // 最低 100 KB/s
                    else if (limitKbps > 10240) limitKbps = 10240;   // 最高 10 MB/s = 10240 KB/s
                }
                _cfg.DownloadLimitKBps = limitKbps;
            }
            // Reserved space and thread count are not range-checked. Empty or overflowing text
            // fails TryParse and keeps the old value.
            if (long.TryParse(TxtReservedDisk.Text, out var r))
                _cfg.ReservedDiskSpaceMB = r;
            if (int.TryParse(TxtDownloadThreads.Text, out var th))
                _cfg.DownloadThreads = th;

            // The mode changes only when an item is selected. A missing Tag falls back to
            // "system".
            if (CmbProxyMode.SelectedItem is ComboBoxItem proxyItem)
                _cfg.ProxyMode = proxyItem.Tag as string ?? "system";
            _cfg.ProxyAddress = TxtProxyAddress.Text.Trim();
            _cfg.ProxyUser = TxtProxyUser.Text.Trim();
            _cfg.ProxyPass = TxtProxyPass.Password;

            try
            {
                // DialogResult is set and the window closed only after the save succeeds. On
                // failure the window stays open with the error shown, so the user can try again.
                _configSvc.SaveUserConfig(_cfg);
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                Logger.Error("保存设置失败", ex);
                PromptWindow.Show(I18n.Get("Msg_ErrorTitle"), I18n.Get("Settings_SaveFail", ex.Message));
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // While migrating, both the ✕ button and the Cancel button do nothing.
            if (_migrating) return;
            // 相对打开时的基线，有改动才提示确认。
            var changed = GetChangedLabels();
            if (changed.Count > 0)
            {
                var what = string.Join("、", changed);
                // Confirming means save: Save_Click closes the window itself on success, so the
                // code returns instead of falling through to close with a false result.
                if (PromptWindow.Confirm(I18n.Get("Settings_UnsavedTitle"), I18n.Get("Settings_UnsavedBody", what)))
                {
                    Save_Click(sender, e);
                    return;
                }
            }
            // Reached when nothing changed or the user declined to save. The edits are dropped and
            // the config is left as it was.
            DialogResult = false;
            Close();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove only works while the left button is held, so the check guards against a
            // release that has already happened.
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }

        private void RestoreDefault_Click(object sender, RoutedEventArgs e)
        {
            // A fresh LauncherConfig supplies the default values. Only the controls change here;
            // nothing is persisted until Save. Launch arguments are not reset, and resolution goes
            // back to the first listed option.
            var defaults = new LauncherConfig();
            ChkAutoStart.IsChecked = defaults.AutoStartOnBoot;
            ChkExitOnClose.IsChecked = !defaults.CloseToTray;
            ChkAutoCheck.IsChecked = defaults.AutoCheckUpdate;
            TxtDownloadLimit.Text = defaults.DownloadLimitKBps.ToString();
            TxtReservedDisk.Text = defaults.ReservedDiskSpaceMB.ToString();
            TxtDownloadThreads.Text = defaults.DownloadThreads.ToString();
            if (CmbResolution.Items.Count > 0) CmbResolution.SelectedIndex = 0;
            foreach (var obj in CmbProxyMode.Items)
                if (obj is ComboBoxItem item && item.Tag as string == "system") { CmbProxyMode.SelectedItem = item; break; }
            TxtProxyAddress.Text = "";
            TxtProxyUser.Text = "";
            TxtProxyPass.Password = "";
            UpdateProxyFieldsEnabled();
        }

        /// <summary>在设置窗口内检查更新（不关闭设置窗）；有新版则与主界面自更新共用下载与安装后重启逻辑。</summary>
        private async void CheckLauncher_Click(object sender, RoutedEventArgs e)
        {
            // The update check runs through the main window's view model. Without one, the click
            // does nothing.
            var vm = Application.Current.MainWindow?.DataContext as MainViewModel;
            if (vm == null) return;
            BtnCheckLauncher.IsEnabled = false;
            TxtCheckStatus.Text = I18n.Get("About_Checking");
            // On success the status text is cleared, because the view model handles any further
            // prompts. An exception is shown inline instead of being thrown.
            try { await vm.CheckLauncherUpdateFromAboutAsync(this); TxtCheckStatus.Text = ""; }
            catch (Exception ex) { TxtCheckStatus.Text = I18n.Get("SelfUpdate_Fail", ex.Message); }
            finally { BtnCheckLauncher.IsEnabled = true; }
        }

        private void Repair_Click(object sender, RoutedEventArgs e)
        {
            var vm = Application.Current.MainWindow?.DataContext as MainViewModel;
            if (vm == null) return;
            // 正在下载（未暂停）时修复会与下载冲突；提示先暂停。
            if (vm.IsDownloading && !vm.IsPaused)
            {
                // Repair is refused while a download is running unpaused. A paused or idle
                // download is allowed through.
                PromptWindow.Show(I18n.Get("Msg_RepairTitle"), I18n.Get("Msg_RepairWhileDownloading"));
                return;
            }
            // The settings window closes before the repair command runs, so repair proceeds with
            // this dialog gone.
            Close();
            vm.RepairCommand.Execute(null);
        }

        private void NumberOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Input that has a non-digit anywhere in it is rejected as a whole. For example, "12a"
            // is blocked entirely, not trimmed to "12".
            var text = e.Text;
            for (var i = 0; i < text.Length; i++)
            {
                if (!char.IsDigit(text[i])) { e.Handled = true; return; }
            }
            e.Handled = false;
        }

        private void ProxyMode_Changed(object sender, SelectionChangedEventArgs e)
        {
            UpdateProxyFieldsEnabled();
        }

        private void UpdateProxyFieldsEnabled()
        {
            // 只有选择「手动配置代理」(tag=manual) 时，才允许编辑地址/账号/密码；
            // 「跟随系统代理」 (tag=system) 时这些输入框全部禁用且置灰显示。
            var manual = CmbProxyMode.SelectedItem is ComboBoxItem item && item.Tag as string == "manual";
            TxtProxyAddress.IsEnabled = manual;
            TxtProxyUser.IsEnabled = manual;
            TxtProxyPass.IsEnabled = manual;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // The window cannot close mid-migration, since the worker still writes the config and
            // deletes files.
            if (_migrating) e.Cancel = true;
            base.OnClosing(e);
        }

        /// <summary>刷新安装目录可用空间（不含保留空间，与主界面一致）。</summary>
        private void RefreshMigrateFreeSpace()
        {
            try
            {
                // With no install root set, a dash is shown instead of a size.
                if (string.IsNullOrWhiteSpace(_cfg.InstallRoot))
                {
                    TxtMigrateFreeSpace.Text = I18n.Get("MainWindow_FreeSpace") + "—";
                    return;
                }

                // The free space of the drive holding the root is what counts. For example,
                // "D:\Games" gives "D:\".
                var pathRoot = Path.GetPathRoot(Path.GetFullPath(_cfg.InstallRoot));
                if (string.IsNullOrEmpty(pathRoot))
                {
                    TxtMigrateFreeSpace.Text = I18n.Get("MainWindow_FreeSpace") + "—";
                    return;
                }

                var drive = new DriveInfo(pathRoot);
                // Bytes are divided three times by 1024. For example, 53687091200 bytes shows as
                // "50.0GB".
                double free = drive.AvailableFreeSpace / 1024.0 / 1024.0 / 1024.0;
                TxtMigrateFreeSpace.Text = I18n.Get("MainWindow_FreeSpace") + $"{free:F1}GB";
            }
            catch
            {
                // An invalid path or a drive that is not ready also shows the dash, instead of
                // throwing from the constructor.
                TxtMigrateFreeSpace.Text = I18n.Get("MainWindow_FreeSpace") + "—";
            }
        }

        /// <summary>下载/更新进行中且未暂停时，旧目录可能仍在被写入，禁止选新路径与迁移。</summary>
        private static bool IsActiveDownloadWithoutPause()
        {
            var vm = Application.Current.MainWindow?.DataContext as MainViewModel;
            // The result is false when there is no main view model. It is true only for a running
            // download that is not paused.
            return vm is { IsDownloading: true, IsPaused: false };
        }

        /// <summary>下载进行中（未暂停）时锁定迁移目录相关操作。</summary>
        private void ApplyDownloadPathLock()
        {
            var blocked = IsActiveDownloadWithoutPause();
            BtnBrowseMigrate.IsEnabled = !blocked;
            BtnMigrate.IsEnabled = !blocked;
            TxtMigrateTarget.IsEnabled = !blocked;
            // The status text is set only when the controls are locked. Otherwise it stays empty.
            if (blocked)
                TxtMigrateStatus.Text = I18n.Get("Settings_MigrateWhileDownloading");
        }

        private void BrowseMigrateTarget_Click(object sender, RoutedEventArgs e)
        {
            if (_migrating) return;
            if (IsActiveDownloadWithoutPause())
            {
                TxtMigrateStatus.Text = I18n.Get("Settings_MigrateWhileDownloading");
                return;
            }

            try
            {
                // 介绍 + 推荐目录在对话框内双行展示。
                var desc = I18n.Get("Settings_MigrateDialogDesc");
                // A recommendation, if one is returned, is added as a second line of the dialog
                // text, giving its path, its disk type (SSD or HDD) and its free space in readable
                // form.
                var rec = InstallRootRecommender.Recommend(_cfg.InstallRoot, _cfg.ResolvedInstallFolderName);
                if (rec != null)
                    desc += "\n" + I18n.Get("Dlg_RecommendedPath", rec.FullPath, rec.IsSsd ? "SSD" : "HDD", FormatSize(rec.FreeBytes));

                using var dialog = new WinForms.FolderBrowserDialog
                {
                    Description = desc,
                    ShowNewFolderButton = true
                };
                if (rec != null)
                {
                    // 推荐目录预选：取推荐路径下已存在的浏览起点。
                    var preselect = GameExeResolver.ExistingBrowseStart(rec.FullPath);
                    // The recommended path may not exist yet, so the dialog starts from an
                    // existing folder derived from it.
                    if (!string.IsNullOrEmpty(preselect)) dialog.SelectedPath = preselect;
                }
                var owner = new WpfWindowOwner(this);
                // The dialog is shown with this window as its owner. Any result other than OK
                // leaves the target box unchanged.
                if (dialog.ShowDialog(owner) != WinForms.DialogResult.OK) return;

                string fullRoot = GameExeResolver.ResolveBrowseRoot(dialog.SelectedPath, _cfg);
                // The chosen folder is first turned into an install root, then shown as the full
                // game directory under that root. Migrate_Click resolves this text back into a
                // root.
                TxtMigrateTarget.Text = GameExeResolver.GameDirFullPath(fullRoot, _cfg);
            }
            catch (Exception ex)
            {
                // The path argument is passed empty because only the exception message is known
                // here.
                TxtMigrateStatus.Text = I18n.Get("Settings_MigrateFail", "", ex.Message);
                Logger.Error("选择迁移目录失败", ex);
            }
        }

        private async void Migrate_Click(object sender, RoutedEventArgs e)
        {
            if (_migrating) return;

            // 与「浏览」一致：目标路径经 GameExeResolver.ResolveBrowseRoot 解析。
            string newRoot = GameExeResolver.ResolveBrowseRoot(TxtMigrateTarget.Text.Trim(), _cfg);
            if (string.IsNullOrWhiteSpace(newRoot))
            {
                TxtMigrateStatus.Text = I18n.Get("Settings_MigrateTargetEmpty");
                return;
            }
            // The comparison is case-insensitive on the resolved string. Paths that differ in form
            // but point to the same folder are not matched here.
            if (string.Equals(newRoot, _cfg.InstallRoot, StringComparison.OrdinalIgnoreCase))
            {
                TxtMigrateStatus.Text = I18n.Get("Settings_MigrateSame");
                return;
            }

            // The game executable must be found under the current root before anything is copied.
            if (string.IsNullOrEmpty(GameExeResolver.FindAbsolute(_cfg.InstallRoot, _cfg)))
            {
                TxtMigrateStatus.Text = I18n.Get("Settings_MigrateNotExist");
                return;
            }

            // 迁移的本质是「复制到新路径 + 删除旧文件」，新路径所在盘必须当前可用；
            // 否则先报清晰的提示，而不是等到复制时才抛原始异常。
            if (!GameExeResolver.IsDriveReady(newRoot))
            {
                // The message shows the drive without its trailing backslash. For example,
                // "E:\Games" shows as "E:". If no root can be read, the raw path is shown.
                TxtMigrateStatus.Text = I18n.Get("Msg_GameDriveMissing", Path.GetPathRoot(Path.GetFullPath(newRoot))?.TrimEnd('\\') ?? newRoot);
                return;
            }

            var vmCheck = Application.Current.MainWindow?.DataContext as MainViewModel;
            // 下载/更新进行中（未暂停）时禁止迁移，避免旧文件仍在被写入就删除。
            if (vmCheck != null)
            {
                if (vmCheck.IsDownloading && !vmCheck.IsPaused)
                {
                    TxtMigrateStatus.Text = I18n.Get("Settings_MigrateWhileDownloading");
                    return;
                }

                // A paused download has to be abandoned first. If the user declines, migration is
                // cancelled and nothing changes.
                if (vmCheck.IsPaused && !await vmCheck.TryConfirmAbandonPausedDownloadAsync())
                    return;
            }

            // The flag is set and the controls disabled before the first await, so a second click
            // or a close cannot start a second run.
            _migrating = true;
            BtnMigrate.IsEnabled = false;
            BtnBrowseMigrate.IsEnabled = false;
            TxtMigrateTarget.IsEnabled = false;
            ProgressMigrate.Visibility = Visibility.Visible;
            ProgressMigrate.IsIndeterminate = false;
            ProgressMigrate.Value = 0;
            TxtMigrateStatus.Text = I18n.Get("Settings_Migrating");

            // Progress<T> captures the UI thread's context when it is created here, so these
            // callbacks run on the UI thread even though reports come from the worker. An
            // indeterminate report changes only the bar style.
            var progress = new Progress<(double percent, bool indeterminate)>(p =>
            {
                ProgressMigrate.IsIndeterminate = p.indeterminate;
                if (p.indeterminate) return;
                ProgressMigrate.Value = p.percent;
                TxtMigrateStatus.Text = I18n.Get("Settings_MigrateProgress", p.percent.ToString("F0"));
            });

            // The old root is kept here because MigrateInstall overwrites _cfg.InstallRoot before
            // the completion message needs it.
            var oldRoot = _cfg.InstallRoot;
            try
            {
                // The copy runs on the thread pool so the window stays responsive. Any exception
                // comes back through the await.
                await Task.Run(() => MigrateInstall(newRoot, progress));

                // This is set only after a successful migration. The main window can then refresh
                // the path and free space once.
                InstallRootChanged = true;
                TxtInstallRoot.Text = GameExeResolver.GameDirFullPath(_cfg.InstallRoot ?? "", _cfg);
                RefreshMigrateFreeSpace();
                TxtMigrateTarget.Text = "";
                ProgressMigrate.IsIndeterminate = false;
                ProgressMigrate.Value = 100;
                TxtMigrateStatus.Text = I18n.Get("Settings_MigrateDone", GameExeResolver.GameDirFullPath(oldRoot, _cfg), GameExeResolver.GameDirFullPath(newRoot, _cfg));
            }
            catch (Exception ex)
            {
                Logger.Error("一键迁移失败", ex);
                // The exception text is shown as it is, already localized where MigrateInstall
                // wrapped it.
                TxtMigrateStatus.Text = ex.Message;
            }
            finally
            {
                // This runs on success and failure alike, so the controls always come back and the
                // window can be closed again.
                _migrating = false;
                BtnMigrate.IsEnabled = true;
                BtnBrowseMigrate.IsEnabled = true;
                TxtMigrateTarget.IsEnabled = true;
                ProgressMigrate.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// 将游戏程序所在目录整体复制到 <paramref name="newRoot"/>，校验成功后写回配置并清理旧目录。
        /// </summary>
        private void MigrateInstall(string newRoot, IProgress<(double percent, bool indeterminate)> progress)
        {
            // Order matters here: the config is written only after the new executable is
            // confirmed, and the old files are removed only after the config is saved. A failure
            // before the save leaves the old install and config untouched.
            string exePath = GameExeResolver.FindAbsolute(_cfg.InstallRoot, _cfg);
            if (string.IsNullOrEmpty(exePath))
                throw new InvalidOperationException(I18n.Get("Settings_MigrateNoFiles"));

            // 迁移对象：游戏程序所在目录（可能就是安装根目录，此时跳过保留项）。
            string srcDir = Path.GetDirectoryName(exePath)!;
            // When the executable sits directly in the install root, reserved top-level entries
            // are neither measured, copied nor deleted.
            bool skipReserved = GameExeResolver.SamePath(srcDir, _cfg.InstallRoot);

            // The floor of 1 keeps the percent division away from zero when the source measures as
            // empty or cannot be read.
            long total = Math.Max(1, GetEntrySize(srcDir, skipReserved));

            var pathRoot = Path.GetPathRoot(Path.GetFullPath(newRoot))
                ?? throw new IOException(I18n.Get("Settings_MigrateFail", newRoot, "invalid path"));
            var drive = new DriveInfo(pathRoot);
            // The full source size must fit in the free space. For example, 30 GB needed with 20
            // GB free throws, and the message gives both sizes.
            if (drive.AvailableFreeSpace < total)
                throw new IOException(I18n.Get("Status_DiskSpaceBody", FormatSize(total), pathRoot, FormatSize(drive.AvailableFreeSpace)));

            Directory.CreateDirectory(newRoot);

            // These are captured by the closure and used only by the copying thread, so they need
            // no locking.
            long copied = 0;
            int lastPct = -1;
            Action<long> onBytes = n =>
            {
                copied += n;
                // Percent example: with a total of 200 MB and 50 MB copied, the result is 25. A
                // report is sent only when the whole-number percent changes, so there are at most
                // about 101 reports.
                int pct = (int)Math.Min(100.0, copied * 100.0 / total);
                if (pct == lastPct) return;
                lastPct = pct;
                progress.Report((pct, false));
            };

            progress.Report((0, false));

            try { CopyDirectory(srcDir, newRoot, onBytes, skipReservedTop: skipReserved); }
            catch (Exception ex)
            {
                // Any copy failure is rewrapped with the source folder name, keeping the original
                // as the inner exception.
                throw new IOException(I18n.Get("Settings_MigrateFail", Path.GetFileName(srcDir), ex.Message), ex);
            }

            // Sidecar sources come from _cfg.InstallRoot, so these calls must stay before
            // InstallRoot is reassigned below.
            CopySidecarIfExists("package_version.json", newRoot);
            CopySidecarIfExists("game_runtime_config.json", newRoot);

            // 校验新安装可用后，再写回配置。
            string? newExe = GameExeResolver.FindAbsolute(newRoot, _cfg);
            // The new executable is found through the same resolver the launcher uses, which
            // proves the copied layout is usable before committing.
            if (newExe == null || !File.Exists(newExe))
                throw new FileNotFoundException(I18n.Get("Settings_MigrateMissingExe"));

            progress.Report((100, false));

            var oldRoot = _cfg.InstallRoot;
            // Marking the root as user-picked comes with the new path. The save happens on this
            // worker thread.
            _cfg.InstallRoot = newRoot;
            _cfg.InstallRootUserPicked = true;
            _configSvc.SaveUserConfig(_cfg);

            // 清理旧目录（迁移的本质是“复制到新路径 + 删除旧文件”）。
            CleanupMigratedSource(srcDir, skipReserved);

            // When the game lived in a subfolder, any package_version.json still left at the old
            // root is removed. Failures are ignored because the migration has already been
            // committed.
            if (!GameExeResolver.SamePath(srcDir, oldRoot))
            {
                try
                {
                    var oldSidecar = Path.Combine(oldRoot, "package_version.json");
                    if (File.Exists(oldSidecar)) File.Delete(oldSidecar);
                }
                catch { }
            }
        }

        /// <summary>复制 sidecar 文件到新目录；成功后删除原目录副本。</summary>
        private void CopySidecarIfExists(string fileName, string newRoot)
        {
            // Candidates are tried in order. The first existing one that copies wins and is then
            // deleted, unless it is the destination itself. If a copy fails, the next candidate is
            // tried. With no candidate found, nothing happens.
            var dest = Path.Combine(newRoot, fileName);
            foreach (var src in SidecarSources(fileName))
            {
                if (!File.Exists(src)) continue;
                try
                {
                    File.Copy(src, dest, overwrite: true);
                    if (!GameExeResolver.SamePath(src, dest))
                    {
                        try { File.Delete(src); }
                        catch (Exception ex) { PCLauncher.Services.Logger.Warn("迁移后清理 " + fileName + " 失败: " + ex.Message); }
                    }
                    return;
                }
                catch (Exception ex)
                {
                    PCLauncher.Services.Logger.Warn("迁移旁路文件 " + fileName + " 失败: " + ex.Message);
                }
            }
        }

        private IEnumerable<string> SidecarSources(string fileName)
        {
            // The candidates are the root itself and then its parent, unless the parent is a drive
            // root. For example, "D:\Games\X" gives "D:\Games\X\file" and then "D:\Games\file".
            var sources = new List<string>();
            var raw = _cfg.InstallRoot ?? "";
            if (!string.IsNullOrWhiteSpace(raw))
                sources.Add(Path.Combine(raw, fileName));
            try
            {
                // Trailing separators are trimmed first. Otherwise "D:\Games\X\" would give
                // "D:\Games\X" instead of its parent.
                var parent = Path.GetDirectoryName(raw.TrimEnd('\\', '/'));
                if (!string.IsNullOrEmpty(parent) && !GameExeResolver.IsDriveRoot(parent))
                    sources.Add(Path.Combine(parent!, fileName));
            }
            catch { }
            // If the path cannot be parsed, the candidates gathered so far are still returned.
            return sources;
        }

        /// <summary>成功迁移后清理旧 <paramref name="srcDir"/> 的残留。</summary>
        private static void CleanupMigratedSource(string srcDir, bool skipReserved)
        {
            // Without reserved entries the whole old folder goes. When the old folder is the root,
            // only its top-level entries that are not reserved are removed. Each failure is logged
            // and skipped.
            if (!Directory.Exists(srcDir)) return;
            if (!skipReserved)
            {
                try { Directory.Delete(srcDir, recursive: true); }
                catch (Exception ex)
                {
                    PCLauncher.Services.Logger.Warn("迁移后清理旧游戏目录失败: " + srcDir + " :: " + ex.Message);
                }
                return;
            }

            // 旧安装就在安装根目录：仅移除非保留项，保留 Launcher/版本缓存等。
            foreach (var entry in Directory.GetFileSystemEntries(srcDir))
            {
                var name = Path.GetFileName(entry);
                if (GameExeResolver.IsReservedInstallName(name)) continue;
                try
                {
                    if (Directory.Exists(entry)) Directory.Delete(entry, recursive: true);
                    else File.Delete(entry);
                }
                catch (Exception ex)
                {
                    PCLauncher.Services.Logger.Warn("迁移后清理 " + entry + " 失败: " + ex.Message);
                }
            }
        }

        /// <summary>表单快照（用于和当前表单比较、判断是否有未保存修改）。</summary>
        private sealed class FormSnapshot
        {
            /// <summary>
            /// Every field starts empty or false, so comparing against an unset snapshot shows
            /// every non-default value as changed.
            /// </summary>
            public bool AutoStart = false;
            public bool ExitOnClose = false;
            public bool AutoCheck = false;
            public string Resolution = "";
            public string DownloadLimit = "";
            public string ReservedDisk = "";
            public string Threads = "";
        }

        /// <summary>
        /// Units step by 1024. For example, 1536 gives "1.5 KB" and 5368709120 gives "5.0 GB".
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes < 1024) return $"{bytes} B";
            double kb = bytes / 1024.0;
            if (kb < 1024) return $"{kb:F1} KB";
            double mb = kb / 1024.0;
            if (mb < 1024) return $"{mb:F1} MB";
            return $"{mb / 1024.0:F1} GB";
        }

        /// <summary>
        /// For a file this returns its length. For a folder it returns the recursive sum. An
        /// unreadable file counts as 0, and any enumeration failure returns 0 for the whole folder.
        /// </summary>
        private static long GetEntrySize(string path, bool skipReserved = false)
        {
            try
            {
                if (File.Exists(path)) return new FileInfo(path).Length;
                if (!Directory.Exists(path)) return 0;
                long total = 0;
                foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                {
                    if (skipReserved)
                    {
                        // The first segment of the relative path decides exclusion. For example,
                        // under "D:\G" the file "D:\G\data\a.pak" gives "data". A file directly in
                        // the root gives its own name, which matches CopyDirectory's top-level
                        // file check.
                        var rel = file.Substring(path.TrimEnd('\\', '/').Length).TrimStart('\\', '/');
                        var topDir = rel.Split('\\', '/')[0];
                        if (GameExeResolver.IsReservedInstallName(topDir)) continue;
                    }
                    try { total += new FileInfo(file).Length; }
                    catch { }
                }
                return total;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Reserved names are skipped only at the top level. Recursive calls use the default false,
        /// so matching names deeper down are still copied.
        /// </summary>
        private static void CopyDirectory(string src, string dest, Action<long> onBytes, bool skipReservedTop = false)
        {
            Directory.CreateDirectory(dest);
            foreach (var file in Directory.GetFiles(src))
            {
                if (skipReservedTop && GameExeResolver.IsReservedInstallName(Path.GetFileName(file))) continue;
                CopyFileWithProgress(file, Path.Combine(dest, Path.GetFileName(file)), onBytes);
            }
            foreach (var dir in Directory.GetDirectories(src))
            {
                if (skipReservedTop && GameExeResolver.IsReservedInstallName(Path.GetFileName(dir))) continue;
                CopyDirectory(dir, Path.Combine(dest, Path.GetFileName(dir)), onBytes);
            }
        }

        private static void CopyFileWithProgress(string src, string dest, Action<long> onBytes)
        {
            var destDir = Path.GetDirectoryName(dest);
            if (!string.IsNullOrEmpty(destDir)) Directory.CreateDirectory(destDir);
            // The source is opened with ReadWrite sharing so files held open by others can still
            // be read. The destination is created or truncated and opened exclusively. Both use 1
            // MiB buffers.
            using var input = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1024 * 1024, FileOptions.SequentialScan);
            using var output = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024);
            var buffer = new byte[1024 * 1024];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
                // Progress is reported once per chunk of up to 1 MiB actually written.
                onBytes?.Invoke(read);
            }
        }
    }
}
