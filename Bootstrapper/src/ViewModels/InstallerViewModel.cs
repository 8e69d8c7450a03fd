/*
 * Drives the setup window. It picks and normalises the target folder, checks disk space and runs
 * the embedded setup through NsisRunner, and it can also repair, launch or fully uninstall an
 * existing copy. IsInstalling marks any running operation, install or uninstall, and
 * ShowUninstallPrompt tells the two apart. Most Show* and text properties are derived from these
 * flags together with InstallCompleted and UninstallCompleted, so every setter raises
 * notifications for all properties that read it and asks WPF to requery command state. After an
 * uninstall or a cancelled install, a detached PowerShell script removes the folder once this
 * process has exited.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Input;
using Bootstrapper.Localization;
using Bootstrapper.Models;
using Bootstrapper.Services;
using Microsoft.Win32;

namespace Bootstrapper.ViewModels
{
    public class InstallerViewModel : INotifyPropertyChanged
    {
        private readonly InstallerConfig _config;
        private readonly NsisRunner _nsisRunner = new NsisRunner();

        /// <summary>
        /// Holds the launcher root shown in the UI. Set it through InstallDir so that disk space,
        /// the install gate and the repair/install labels are recomputed.
        /// </summary>
        private string _installDir;
        private string _diskSpaceText = "";
        /// <summary>
        /// Free space in whole megabytes. _diskSpaceKnown is true only when the drive reported a
        /// positive total size; an unknown size never blocks installing.
        /// </summary>
        private long _freeMB;
        private bool _diskSpaceKnown;
        private bool _hasEnoughSpace = true;

        private bool _agreeEula;
        private bool _createDesktopShortcut = true;
        private bool _addToQuickLaunch = true;
        private bool _launchOnFinish = true;

        private bool _isPanelExpanded;
        private bool _isInstalling;
        private double _progress;
        private bool _installCompleted;

        private bool _canInstall;
        private string _statusText = "";
        private bool _driveReady = true;
        private bool _isCancelling;
        private string _logPath = "";
        private bool _showUninstallPrompt;
        private bool _uninstallCompleted;
        private bool _showUninstallSecondPrompt;
        private bool _showInstallCancelPrompt;
        /// <summary>
        /// Describes the detected copy. RefreshInstalled replaces it, and uninstall paths may fill
        /// its fields in by hand, so its values can come from detection or from the executable's
        /// own folder.
        /// </summary>
        private InstalledVersionDetector.InstalledInfo _installed = new InstalledVersionDetector.InstalledInfo();

        public InstallerConfig Config => _config;
        public NsisRunner Nsis => _nsisRunner;

        public string InstallDir
        {
            get => _installDir;
            set
            {
                _installDir = value;
                OnPropertyChanged();
                // The order matters: UpdateDiskSpace sets HasEnoughSpace, and UpdateCanInstall
                // reads it next.
                UpdateDiskSpace();
                UpdateCanInstall();
                OnPropertyChanged(nameof(InstallButtonText));
                OnPropertyChanged(nameof(ShowInstalledActions));
            }
        }

        public string DiskSpaceText
        {
            get => _diskSpaceText;
            set { _diskSpaceText = value; OnPropertyChanged(); }
        }

        public bool HasEnoughSpace
        {
            get => _hasEnoughSpace;
            set { _hasEnoughSpace = value; OnPropertyChanged(); UpdateCanInstall(); }
        }

        public string DiskSpaceWarning
        {
            get
            {
                // Empty when the size is unknown or sufficient. For example, 2048 MB required and
                // 1500 MB free puts both numbers into the warning.
                if (!_diskSpaceKnown || _freeMB >= _config.RequiredDiskSpaceMB) return "";
                return I18n.Get("DiskSpace_Insufficient", _config.RequiredDiskSpaceMB, _freeMB);
            }
        }

        public bool CreateDesktopShortcut
        {
            get => _createDesktopShortcut;
            set { _createDesktopShortcut = value; OnPropertyChanged(); }
        }

        public bool AddToQuickLaunch
        {
            get => _addToQuickLaunch;
            set { _addToQuickLaunch = value; OnPropertyChanged(); }
        }

        public bool AgreeEula
        {
            get => _agreeEula;
            set { _agreeEula = value; OnPropertyChanged(); UpdateCanInstall(); }
        }

        public bool LaunchOnFinish
        {
            get => _launchOnFinish;
            set { _launchOnFinish = value; OnPropertyChanged(); }
        }

        public bool IsPanelExpanded
        {
            get => _isPanelExpanded;
            set { _isPanelExpanded = value; OnPropertyChanged(); }
        }

        public bool IsInstalled => _installed.Found;
        public string InstalledVersionText => _installed.Found
            ? I18n.Get("Lbl_InstalledInfo", string.IsNullOrEmpty(_installed.Version) ? I18n.Get("Lbl_VersionUnknown") : _installed.Version)
            : "";

        public bool IsReinstallTarget
        {
            get
            {
                if (!_installed.Found) return false;
                try
                {
                    // Compares full paths case-insensitively with trailing separators removed, so
                    // "D:\Games\LP\" matches "d:\games\lp". A path that cannot be resolved counts
                    // as no match, which shows Install instead of Repair.
                    string targetFull = Path.GetFullPath(ToLauncherRoot(InstallDir))
                        .TrimEnd('\\', '/');
                    string loc = Path.GetFullPath(_installed.InstallLocation).TrimEnd('\\', '/');
                    return string.Equals(targetFull, loc, StringComparison.OrdinalIgnoreCase);
                }
                catch { return false; }
            }
        }

        /// <summary>仅当目标目录与已安装目录一致时显示修复/启动/卸载。</summary>
        public bool ShowInstalledActions => IsInstalled && IsReinstallTarget;

        public string InstallButtonText => IsReinstallTarget ? I18n.Get("Btn_Repair") : I18n.Get("Btn_Install");

        public bool IsInstalling
        {
            get => _isInstalling;
            set
            {
                _isInstalling = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ProgressLabelText));
                OnPropertyChanged(nameof(ShowInstallButton));
                OnPropertyChanged(nameof(ShowInstallChrome));
                OnPropertyChanged(nameof(ShowInstallProgressExtras));
                OnPropertyChanged(nameof(ShowUninstallConfirmButtons));
                OnPropertyChanged(nameof(ShowUninstallHint));
                OnPropertyChanged(nameof(ShowProgressFooter));
                OnPropertyChanged(nameof(ShowBottomPanel));
                // Several CanExecute predicates read IsInstalling, so WPF must re-evaluate them
                // after every change.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public string StatusText
        {
            get => _statusText;
            set { _statusText = value; OnPropertyChanged(); OnPropertyChanged(nameof(HintText)); OnPropertyChanged(nameof(HasHint)); OnPropertyChanged(nameof(ShowUninstallHint)); }
        }

        public double Progress
        {
            get => _progress;
            set { _progress = value; OnPropertyChanged(); OnPropertyChanged(nameof(ProgressPercent)); }
        }

        /// <summary>
        /// Progress runs from 0.0 to 1.0; for example, 0.456 rounds to 46.
        /// </summary>
        public int ProgressPercent => (int)Math.Round(_progress * 100);

        public bool InstallCompleted
        {
            get => _installCompleted;
            set
            {
                _installCompleted = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ProgressLabelText));
                OnPropertyChanged(nameof(ShowInstallButton));
                OnPropertyChanged(nameof(ShowFinishOverlay));
                OnPropertyChanged(nameof(ShowLaunchOnFinish));
                OnPropertyChanged(nameof(FinishOverlayTitle));
                OnPropertyChanged(nameof(FinishOverlaySubtitle));
                OnPropertyChanged(nameof(ShowInstallProgressExtras));
                OnPropertyChanged(nameof(ShowProgressFooter));
                OnPropertyChanged(nameof(ShowBottomPanel));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public string ProgressLabelText
        {
            get
            {
                // The uninstalling label applies only while an uninstall is actually running.
                // Otherwise the completed label takes precedence over the installing one.
                if (ShowUninstallPrompt && IsInstalling)
                    return I18n.Get("Status_Uninstalling");
                if (InstallCompleted)
                    return I18n.Get("Status_Completed");
                return I18n.Get("Lbl_Installing");
            }
        }

        public bool CanInstall { get => _canInstall; set { _canInstall = value; OnPropertyChanged(); } }

        public string HintText
        {
            get
            {
                // Checked in priority order: a status message (only while idle), nothing during or
                // after an operation, a missing drive, an unknown size (no hint), then the space
                // warning.
                if (!string.IsNullOrEmpty(_statusText) && !IsInstalling) return _statusText;
                if (IsInstalling || InstallCompleted) return "";
                if (!_driveReady) return I18n.Get("DiskSpace_DriveMissing");
                if (!_diskSpaceKnown) return "";
                if (!HasEnoughSpace) return DiskSpaceWarning;
                return "";
            }
        }

        public bool HasHint => !string.IsNullOrEmpty(HintText);
        public bool IsCancelling { get => _isCancelling; set { _isCancelling = value; OnPropertyChanged(); } }
        public string LogPath { get => _logPath; private set { _logPath = value; OnPropertyChanged(); OnPropertyChanged(nameof(ShowLog)); } }
        /// <summary>
        /// Checks the file on every read, so the log button disappears if the log is removed.
        /// </summary>
        public bool ShowLog => !string.IsNullOrEmpty(_logPath) && File.Exists(_logPath);
        public bool IsUninstallMode => _config.IsUninstallMode;

        public bool ShowUninstallPrompt
        {
            get => _showUninstallPrompt;
            set
            {
                // The guard stops the notification cascade when the value has not changed. Hiding
                // the prompt also hides both confirmation overlays.
                if (_showUninstallPrompt == value) return;
                _showUninstallPrompt = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ShowInstallButton));
                OnPropertyChanged(nameof(ShowInstallChrome));
                OnPropertyChanged(nameof(ShowInstallProgressExtras));
                OnPropertyChanged(nameof(ShowUninstallConfirmButtons));
                OnPropertyChanged(nameof(ShowUninstallHint));
                OnPropertyChanged(nameof(ShowFinishOverlay));
                OnPropertyChanged(nameof(ShowProgressFooter));
                OnPropertyChanged(nameof(ShowBottomPanel));
                OnPropertyChanged(nameof(ProgressLabelText));
                if (!value)
                {
                    ShowUninstallSecondPrompt = false;
                    ShowInstallCancelPrompt = false;
                }
            }
        }

        public bool UninstallCompleted
        {
            get => _uninstallCompleted;
            set
            {
                _uninstallCompleted = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ShowUninstallConfirmButtons));
                OnPropertyChanged(nameof(ShowUninstallHint));
                OnPropertyChanged(nameof(ShowFinishOverlay));
                OnPropertyChanged(nameof(ShowLaunchOnFinish));
                OnPropertyChanged(nameof(FinishOverlayTitle));
                OnPropertyChanged(nameof(FinishOverlaySubtitle));
                OnPropertyChanged(nameof(FinishButtonText));
                OnPropertyChanged(nameof(ShowProgressFooter));
                OnPropertyChanged(nameof(ShowBottomPanel));
            }
        }

        public bool ShowUninstallSecondPrompt
        {
            get => _showUninstallSecondPrompt;
            set
            {
                if (_showUninstallSecondPrompt == value) return;
                _showUninstallSecondPrompt = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ShowTipOverlay));
                OnPropertyChanged(nameof(TipOverlayText));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public bool ShowInstallCancelPrompt
        {
            get => _showInstallCancelPrompt;
            set
            {
                if (_showInstallCancelPrompt == value) return;
                _showInstallCancelPrompt = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ShowTipOverlay));
                OnPropertyChanged(nameof(TipOverlayText));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// One overlay serves two questions. The cancel-install question takes precedence here and
        /// in the shared confirm and cancel commands.
        /// </summary>
        public bool ShowTipOverlay => ShowUninstallSecondPrompt || ShowInstallCancelPrompt;

        public string TipOverlayText => ShowInstallCancelPrompt
            ? I18n.Get("Msg_CancelConfirm")
            : UninstallSecondConfirmText;

        public string ProductDisplayName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_config.UiDisplayName)) return _config.UiDisplayName;
                return _config.ProductName;
            }
        }

        public string UninstallConfirmText => I18n.Get("Msg_UninstallAllConfirm", ProductDisplayName);
        public string UninstallSecondConfirmText => I18n.Get("Msg_UninstallSecondConfirm", ProductDisplayName);

        /// <summary>
        /// During an uninstall (prompt shown, IsInstalling true), the install button, chrome and
        /// confirm buttons are hidden. The progress footer shows until UninstallCompleted becomes
        /// true, and then the finish overlay replaces the bottom panel.
        /// </summary>
        public bool ShowInstallButton => !IsInstalling && !InstallCompleted && !ShowUninstallPrompt;
        public bool ShowInstallChrome => !IsInstalling && !ShowUninstallPrompt;
        public bool ShowInstallProgressExtras => IsInstalling && !ShowUninstallPrompt && !InstallCompleted;
        public bool ShowUninstallConfirmButtons => ShowUninstallPrompt && !IsInstalling && !UninstallCompleted;
        public bool ShowUninstallHint => ShowUninstallConfirmButtons && HasHint;
        public bool ShowProgressFooter => IsInstalling && !InstallCompleted && !UninstallCompleted;
        public bool ShowBottomPanel => !ShowFinishOverlay && (ShowInstallChrome || ShowProgressFooter);
        public bool ShowFinishOverlay => InstallCompleted || UninstallCompleted;
        public bool ShowLaunchOnFinish => InstallCompleted && !UninstallCompleted;
        public string FinishButtonText => UninstallCompleted ? I18n.Get("Btn_OK") : I18n.Get("Btn_Finish");
        public string FinishOverlayTitle => UninstallCompleted
            ? I18n.Get("Msg_UninstallDoneThankYou", ProductDisplayName)
            : I18n.Get("Status_Completed");
        public string FinishOverlaySubtitle => UninstallCompleted ? "" : I18n.Get("Msg_LaunchNow");

        public ICommand InstallCommand { get; }
        public ICommand TogglePanelCommand { get; }
        public ICommand BrowseCommand { get; }
        public ICommand CloseCommand { get; }
        public ICommand MinimizeCommand { get; }
        public ICommand OpenAgreementCommand { get; }
        public ICommand OpenPrivacyCommand { get; }
        public ICommand LaunchExistingCommand { get; }
        public ICommand UninstallCommand { get; }
        public ICommand FinishCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand OpenLogCommand { get; }
        public ICommand CancelUninstallCommand { get; }
        public ICommand ConfirmUninstallCommand { get; }
        public ICommand ConfirmUninstallSecondCommand { get; }
        public ICommand CancelUninstallSecondCommand { get; }

        public InstallerViewModel(InstallerConfig config)
        {
            _config = config;
            // Assigned to the field rather than the property, so no notifications or disk checks
            // run before the commands exist. Those updates run explicitly at the end of the
            // constructor.
            _installDir = ResolveInitialInstallDir();

            InstallCommand = new RelayCommand(ExecuteInstall, () => CanInstall && !IsInstalling);
            TogglePanelCommand = new RelayCommand(() => { if (!IsInstalling) IsPanelExpanded = !IsPanelExpanded; });
            BrowseCommand = new RelayCommand(ExecuteBrowse);
            CloseCommand = new RelayCommand(ExecuteClose, CanCloseWindow);
            MinimizeCommand = new RelayCommand(() => Application.Current.MainWindow.WindowState = WindowState.Minimized);
            OpenAgreementCommand = new RelayCommand(() => OpenUrl(_config.AgreementUrl));
            OpenPrivacyCommand = new RelayCommand(() => OpenUrl(_config.PrivacyUrl));
            LaunchExistingCommand = new RelayCommand(ExecuteLaunchExisting, () => _installed.Found);
            UninstallCommand = new RelayCommand(ExecuteUninstall, () => !IsInstalling && (_installed.Found || _config.IsUninstallMode));
            FinishCommand = new RelayCommand(ExecuteFinish);
            CancelCommand = new RelayCommand(ExecuteCancel, () => false);
            OpenLogCommand = new RelayCommand(ExecuteOpenLog, () => ShowLog);
            CancelUninstallCommand = new RelayCommand(ExecuteCancelUninstall,
                () => ShowUninstallPrompt && !IsInstalling && !ShowUninstallSecondPrompt);
            ConfirmUninstallCommand = new RelayCommand(ExecuteConfirmUninstall,
                () => ShowUninstallPrompt && !IsInstalling && !UninstallCompleted && !ShowUninstallSecondPrompt);
            // This command is shared. It confirms cancelling a running, unfinished install, or it
            // confirms a full uninstall while idle.
            ConfirmUninstallSecondCommand = new RelayCommand(ExecuteConfirmUninstallSecond,
                () => (ShowInstallCancelPrompt && IsInstalling && !IsCancelling && !InstallCompleted)
                      || (ShowUninstallSecondPrompt && !IsInstalling && !UninstallCompleted));
            CancelUninstallSecondCommand = new RelayCommand(ExecuteCancelUninstallSecond,
                () => ShowInstallCancelPrompt || (ShowUninstallSecondPrompt && !IsInstalling));

            if (_config.IsUninstallMode)
                ShowUninstallPrompt = true;

            RefreshInstalled();
            UpdateDiskSpace();
            UpdateCanInstall();

            // Runner progress is copied only while an install runs and has not finished, so runner
            // updates after completion do not move the bar.
            _nsisRunner.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(NsisRunner.Progress) && IsInstalling && !InstallCompleted)
                {
                    Progress = _nsisRunner.Progress;
                }
            };

            // A language change re-raises the computed texts so that bindings read them again. It
            // also rebuilds DiskSpaceText, which is stored already formatted.
            I18n.Instance.PropertyChanged += (_, _) =>
            {
                OnPropertyChanged(nameof(InstallButtonText));
                OnPropertyChanged(nameof(InstalledVersionText));
                OnPropertyChanged(nameof(ProgressLabelText));
                OnPropertyChanged(nameof(UninstallConfirmText));
                OnPropertyChanged(nameof(UninstallSecondConfirmText));
                OnPropertyChanged(nameof(FinishOverlayTitle));
                OnPropertyChanged(nameof(FinishOverlaySubtitle));
                OnPropertyChanged(nameof(FinishButtonText));
                UpdateDiskSpace();
                OnPropertyChanged(nameof(HintText));
                OnPropertyChanged(nameof(HasHint));
            };
        }

        public void RefreshInstalled()
        {
            // Detection uses the uninstall key, the launcher exe name and the current launcher
            // root. In uninstall mode, if nothing is found, the executable's own folder becomes
            // the target.
            _installed = InstalledVersionDetector.Detect(_config.UninstallKey, _config.LauncherExeName, ToLauncherRoot(_installDir));
            if (_config.IsUninstallMode && !_installed.Found)
                SeedUninstallTargetFromExeDir();
            OnPropertyChanged(nameof(IsInstalled));
            OnPropertyChanged(nameof(InstalledVersionText));
            OnPropertyChanged(nameof(InstallButtonText));
            OnPropertyChanged(nameof(IsReinstallTarget));
            OnPropertyChanged(nameof(ShowInstalledActions));
            CommandManager.InvalidateRequerySuggested();
        }

        private void SeedUninstallTargetFromExeDir()
        {
            // Treats the folder this program runs from as the installed copy and fills in its
            // location, work folder, uninstaller and launcher paths. Nothing changes if that
            // folder does not exist.
            string dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) return;
            _installed.Found = true;
            _installed.InstallLocation = dir;
            _installed.UninstallWorkDir = dir;
            _installed.UninstallExePath = InstalledVersionDetector.ResolveNsisUninstaller(dir);
            _installed.LauncherExePath = Path.Combine(dir, (_config.LauncherExeName ?? "Launcher") + ".exe");
        }

        private void UpdateDiskSpace()
        {
            _driveReady = EnvironmentChecker.IsDriveReady(InstallDir);
            (long freeBytes, long totalBytes) = EnvironmentChecker.GetDiskSpace(InstallDir);
            // A total of zero means the size query failed. For example, 5,368,709,120 free bytes
            // give _freeMB = 5120.
            _diskSpaceKnown = totalBytes > 0;
            _freeMB = freeBytes / (1024 * 1024);
            long totalGB = totalBytes / (1024L * 1024 * 1024);
            if (!_driveReady)
                DiskSpaceText = I18n.Get("DiskSpace_DriveMissing");
            else
                DiskSpaceText = _diskSpaceKnown
                    ? I18n.Get("DiskSpace_Available", _freeMB, totalGB)
                    : I18n.Get("DiskSpace_Unknown");
            // A missing drive always blocks installing; an unknown size never does.
            HasEnoughSpace = _driveReady && (!_diskSpaceKnown || _freeMB >= _config.RequiredDiskSpaceMB);
            OnPropertyChanged(nameof(DiskSpaceWarning));
            OnPropertyChanged(nameof(HintText));
            OnPropertyChanged(nameof(HasHint));
        }

        private void UpdateCanInstall()
        {
            CanInstall = AgreeEula && HasEnoughSpace && !IsInstalling;
            OnPropertyChanged(nameof(HintText));
            OnPropertyChanged(nameof(HasHint));
            CommandManager.InvalidateRequerySuggested();
        }

        private async void ExecuteInstall()
        {
            // The command handler is async void, so this guard rejects a second start while the
            // first one is still running.
            if (!CanInstall || IsInstalling) return;

            IsInstalling = true;
            IsPanelExpanded = false;
            StatusText = I18n.Get("Status_Installing");
            Progress = 0;
            LogPath = "";
            UpdateCanInstall();

            // The choice is normalised to the launcher root and written back so the UI shows the
            // real target. For example, "D:\" becomes "D:\LP_Launcher" when no channel folder is
            // configured. Normalising again leaves that value unchanged.
            string launcherRoot = ToLauncherRoot(InstallDir);
            InstallDir = ToDisplayPath(launcherRoot);

            // The log name is timestamped to the second, so repeated attempts write separate
            // files. "LP_Launcher" is used when the key is empty.
            string prodKey = string.IsNullOrEmpty(_config.UninstallKey) ? "LP_Launcher" : _config.UninstallKey;
            string logPath = Path.Combine(Path.GetTempPath(),
                $"{prodKey}_install_{DateTime.Now:yyyyMMddHHmmss}.log");

            // Launcher processes under the target are stopped, and the code waits half a second
            // before setup writes there.
            EnvironmentChecker.KillLauncherProcesses(_config.LauncherExeName, launcherRoot);
            await System.Threading.Tasks.Task.Delay(500);

            int exitCode = await _nsisRunner.RunAsync(
                App.SetupExePath ?? "",
                launcherRoot,
                _config.InstallSizeBytes,
                CreateDesktopShortcut,
                AddToQuickLaunch,
                AgreeEula,
                logPath);

            // The bar is filled whatever the outcome, before the exit code is examined.
            Progress = 1.0;

            if (exitCode == 0)
            {
                // On success, detection is refreshed before InstallCompleted shows the finish
                // overlay, because ExecuteFinish launches the path that RefreshInstalled records.
                InstallParamWriter.TryWrite(launcherRoot, App.SetupExePath);
                LogPath = logPath;
                StatusText = "";
                RefreshInstalled();
                InstallCompleted = true;
                Progress = 1.0;
                CommandManager.InvalidateRequerySuggested();
            }
            else if (exitCode == NsisRunner.CancelledExitCode)
            {
                IsCancelling = true;
                CleanupPartialInstall(launcherRoot);
                IsCancelling = false;
                ScheduleDeleteAfterExit(launcherRoot);
                Application.Current.Shutdown(0);
            }
            else
            {
                // Any other code removes the partial files and returns to the idle view. The
                // mapped error and the log path are shown, and the options panel is expanded.
                CleanupPartialInstall(launcherRoot);
                IsInstalling = false;
                InstallCompleted = false;
                LogPath = logPath;
                StatusText = MapInstallError(exitCode, logPath);
                IsPanelExpanded = true;
                RefreshInstalled();
                UpdateCanInstall();
            }
        }

        private bool CanCloseWindow()
        {
            // Closing is blocked only during a running install. During an uninstall the command
            // stays enabled so that ExecuteClose can explain why it refuses.
            return !IsInstalling || ShowUninstallPrompt || InstallCompleted || UninstallCompleted;
        }

        private void ExecuteClose()
        {
            if (IsInstalling && !InstallCompleted && !UninstallCompleted)
            {
                if (ShowUninstallPrompt)
                {
                    MessageBox.Show(
                        I18n.Get("Status_Uninstalling"),
                        I18n.Get("Dlg_Tip"),
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                return;
            }
            // Closing after an uninstall also queues the emptied folder for deletion once the
            // process has exited.
            if (UninstallCompleted)
                ScheduleDeleteAfterExit(_installed.InstallLocation);
            Application.Current.Shutdown(0);
        }

        private void ExecuteFinish()
        {
            if (UninstallCompleted)
            {
                // In uninstall mode Finish exits and removes the folder. Otherwise the view
                // returns to the idle install state.
                if (_config.IsUninstallMode)
                {
                    ScheduleDeleteAfterExit(_installed.InstallLocation);
                    Application.Current.Shutdown(0);
                    return;
                }

                UninstallCompleted = false;
                ShowUninstallPrompt = false;
                ShowUninstallSecondPrompt = false;
                IsInstalling = false;
                Progress = 0;
                return;
            }

            // Launches the copy that RefreshInstalled found after the install. A failure to start
            // is ignored, and the app exits either way.
            if (LaunchOnFinish && IsInstalled)
            {
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = _installed.LauncherExePath,
                        WorkingDirectory = _installed.InstallLocation,
                        UseShellExecute = true,
                    });
                }
                catch { /* ignore */ }
            }
            Application.Current.Shutdown(0);
        }

        private void ExecuteCancel()
        {
            // Only opens the confirmation overlay. BeginCancelInstall does the work once
            // ConfirmUninstallSecondCommand is confirmed.
            if (!IsInstalling || IsCancelling || InstallCompleted) return;
            if (ShowUninstallPrompt) return;
            ShowInstallCancelPrompt = true;
        }

        private void BeginCancelInstall()
        {
            if (!IsInstalling || IsCancelling || InstallCompleted) return;
            ShowInstallCancelPrompt = false;
            IsCancelling = true;
            // The outcome of stopping the runner is handled by ExecuteInstall, according to the
            // exit code that RunAsync returns.
            _nsisRunner.Cancel();
        }

        private void ExecuteOpenLog()
        {
            if (!ShowLog) return;
            try { Process.Start(new ProcessStartInfo { FileName = _logPath, UseShellExecute = true }); }
            catch { /* ignore */ }
        }

        private void CleanupPartialInstall(string launcherRoot)
        {
            string uninstallExe = InstalledVersionDetector.ResolveNsisUninstaller(launcherRoot);
            if (File.Exists(uninstallExe))
            {
                try
                {
                    // Runs the uninstaller silently and in place ("/S", "_?="), with KEEPDATA=1.
                    // It waits 30 s, kills the process after that, then waits 5 s more. The sweep
                    // that follows keeps the game folder.
                    var psi = new ProcessStartInfo
                    {
                        FileName = uninstallExe,
                        Arguments = $"/S /KEEPDATA=1 _?={launcherRoot}",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                    };
                    var p = Process.Start(psi);
                    if (p != null && !p.WaitForExit(30000))
                    {
                        try { p.Kill(); } catch { /* ignore */ }
                        p.WaitForExit(5000);
                    }
                }
                catch { /* 回退删除 */ }
            }
            FallbackDeleteInstall(launcherRoot, removeGame: false);
        }

        private static string MapInstallError(int code, string logPath)
        {
            // Code 2 gets the disk-full message. Every message ends with the log path.
            string msg = code == 2
                ? I18n.Get("Err_InstallDiskFull")
                : string.Format(I18n.Get("Err_InstallFailed"), code);
            return msg + " " + I18n.Get("Lbl_LogAt", logPath);
        }

        private void ExecuteLaunchExisting()
        {
            if (!_installed.Found) return;
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = _installed.LauncherExePath,
                    WorkingDirectory = _installed.InstallLocation,
                    UseShellExecute = true,
                });
                // The app exits only if the launcher process started without throwing.
                Application.Current.Shutdown(0);
            }
            catch { /* ignore */ }
        }

        private void ExecuteUninstall()
        {
            if (IsInstalling) return;
            if (!_installed.Found && !_config.IsUninstallMode) return;

            // Only shows the first confirmation. The uninstall runs after both confirmations.
            ShowUninstallPrompt = true;
            UninstallCompleted = false;
            ShowUninstallSecondPrompt = false;
            StatusText = "";
            IsPanelExpanded = false;
        }

        private void ExecuteCancelUninstall()
        {
            if (!ShowUninstallPrompt || IsInstalling) return;
            // In uninstall mode, declining the prompt ends the program.
            if (_config.IsUninstallMode)
            {
                Application.Current.Shutdown(0);
                return;
            }
            ShowUninstallPrompt = false;
        }

        private void ExecuteConfirmUninstall()
        {
            if (!ShowUninstallPrompt || IsInstalling || UninstallCompleted) return;
            ShowUninstallSecondPrompt = true;
        }

        private void ExecuteCancelUninstallSecond()
        {
            if (ShowInstallCancelPrompt)
            {
                ShowInstallCancelPrompt = false;
                return;
            }
            if (!ShowUninstallSecondPrompt || IsInstalling) return;
            ShowUninstallSecondPrompt = false;
        }

        private async void ExecuteConfirmUninstallSecond()
        {
            if (ShowInstallCancelPrompt)
            {
                BeginCancelInstall();
                return;
            }
            if (!ShowUninstallSecondPrompt || IsInstalling || UninstallCompleted) return;
            ShowUninstallSecondPrompt = false;
            await RunUninstallCoreAsync(exitWhenDone: false);
        }

        public async System.Threading.Tasks.Task<int> RunSilentUninstallAsync()
        {
            // Full uninstall used without the confirmation steps. It queues folder deletion and
            // returns before detection is refreshed.
            return await RunUninstallCoreAsync(exitWhenDone: true);
        }

        private async System.Threading.Tasks.Task<int> RunUninstallCoreAsync(bool exitWhenDone)
        {
            // Returns -1 when another operation is running.
            if (IsInstalling) return -1;

            // Missing fields are filled in order: the executable's folder as the target, otherwise
            // the launcher root of InstallDir. The uninstaller is then resolved from that
            // location, and the work folder defaults to it.
            if (!_installed.Found) SeedUninstallTargetFromExeDir();
            if (string.IsNullOrEmpty(_installed.InstallLocation))
                _installed.InstallLocation = ToLauncherRoot(InstallDir);
            if (string.IsNullOrEmpty(_installed.UninstallExePath))
                _installed.UninstallExePath = InstalledVersionDetector.ResolveNsisUninstaller(_installed.InstallLocation);
            if (string.IsNullOrEmpty(_installed.UninstallWorkDir))
                _installed.UninstallWorkDir = _installed.InstallLocation;

            ShowUninstallPrompt = true;
            ShowUninstallSecondPrompt = false;
            UninstallCompleted = false;
            // IsInstalling with ShowUninstallPrompt set is the "uninstalling" state that the
            // labels and visibility rules read.
            IsInstalling = true;
            Progress = 0;
            StatusText = I18n.Get("Status_Uninstalling");
            UpdateCanInstall();

            string workDir = _installed.InstallLocation;
            EnvironmentChecker.KillLauncherProcesses(_config.LauncherExeName, workDir);
            SetupInstaller.RemoveShortcuts(_config);
            await System.Threading.Tasks.Task.Delay(500);

            // The game path is read before anything is removed, so the final sweep still has it
            // even if the uninstall key is gone by then.
            string? cachedGamePath = ReadGameInstallLocation();
            // At least 1 so that the progress ratio never divides by zero.
            long startSize = Math.Max(DirSize(workDir), 1);

            if (!string.IsNullOrEmpty(_installed.UninstallExePath) && File.Exists(_installed.UninstallExePath))
            {
                // Runs on the thread pool so the UI thread can update progress. The task is
                // awaited after pumping so that a fault in it surfaces here.
                var uninstallTask = System.Threading.Tasks.Task.Run(() =>
                    InstalledVersionDetector.RunUninstall(_installed, keepData: false));
                await PumpUninstallProgressAsync(uninstallTask, workDir, startSize);
                await uninstallTask;
            }
            else
            {
                var fallbackTask = System.Threading.Tasks.Task.Run(() =>
                    FallbackDeleteInstall(
                        workDir,
                        removeGame: true,
                        gamePathOverride: null));
                await PumpUninstallProgressAsync(fallbackTask, workDir, startSize);
                await fallbackTask;
            }

            // A final sweep always runs, even after a successful uninstaller, and removes anything
            // left behind, including the cached game folder.
            FallbackDeleteInstall(workDir, removeGame: true, gamePathOverride: cachedGamePath);

            Progress = 1.0;
            TryDeleteUninstallKey();
            StatusText = "";
            IsInstalling = false;
            ShowUninstallSecondPrompt = false;
            UninstallCompleted = true;
            if (exitWhenDone)
                ScheduleDeleteAfterExit(workDir);
            if (exitWhenDone)
                return 0;

            // Uninstall mode skips re-detection so that the seeded target stays in place.
            if (!_config.IsUninstallMode)
                RefreshInstalled();
            UpdateCanInstall();
            CommandManager.InvalidateRequerySuggested();
            return 0;
        }

        private async System.Threading.Tasks.Task PumpUninstallProgressAsync(System.Threading.Tasks.Task running,
            string workDir, long startSize)
        {
            while (!running.IsCompleted)
            {
                await System.Threading.Tasks.Task.Delay(300);
                if (running.IsCompleted) break;

                long currentSize = DirSize(workDir);
                // The ratio is based on shrinking folder size; for example, 1000 bytes down to 600
                // gives 0.4, capped at 0.95 and never lowered. Below 0.05 the bar creeps by 0.04
                // per 300 ms tick, up to 0.9.
                double byMetric = 1.0 - (double)currentSize / startSize;
                if (byMetric < 0.05)
                    Progress = Math.Min(Progress + 0.04, 0.9);
                else
                    Progress = Math.Min(Math.Max(byMetric, Progress), 0.95);
            }
        }

        private void FallbackDeleteInstall(string dir, bool removeGame = true, string? gamePathOverride = null)
        {
            // Deletes the game folder first (only if it passes the safety checks), then every file
            // except this executable and its .config, clearing read-only attributes, then the
            // subfolders. Individual failures are skipped.
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) return;
            if (removeGame)
                TryDeleteGameRootIfSafe(gamePathOverride ?? ReadGameInstallLocation(), dir);
            try
            {
                foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                {
                    if (IsSelfOrSidecar(file)) continue;
                    try { File.SetAttributes(file, FileAttributes.Normal); File.Delete(file); }
                    catch { /* 单文件失败跳过 */ }
                }
                foreach (string sub in Directory.GetDirectories(dir))
                {
                    try { Directory.Delete(sub, recursive: true); }
                    catch { /* ignore */ }
                }
            }
            catch { /* 残留被其他进程占用 */ }
            // The uninstall key is removed only when nothing but this program's own files remains.
            if (!HasNonSelfLeftovers(dir))
                TryDeleteUninstallKey();
        }

        private void TryDeleteUninstallKey()
        {
            try
            {
                // Only the per-user Uninstall entry is touched. A missing key is not an error.
                if (string.IsNullOrWhiteSpace(_config.UninstallKey)) return;
                using var uk = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Uninstall", true);
                uk?.DeleteSubKeyTree(_config.UninstallKey, throwOnMissingSubKey: false);
            }
            catch { /* ignore */ }
        }

        private bool HasNonSelfLeftovers(string dir)
        {
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) return false;
            try
            {
                foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                {
                    if (!IsSelfOrSidecar(file)) return true;
                }
            }
            catch { return true; }
            return false;
        }

        private string? ReadGameInstallLocation()
        {
            if (string.IsNullOrWhiteSpace(_config.UninstallKey)) return null;
            try
            {
                using var uk = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + _config.UninstallKey);
                // Null when the key or the value is absent or is not a string.
                return uk?.GetValue("GameInstallLocation") as string;
            }
            catch { return null; }
        }

        private static void TryDeleteGameRootIfSafe(string? gamePath, string launcherRoot)
        {
            if (string.IsNullOrWhiteSpace(gamePath)) return;
            try
            {
                // Refuses the launcher folder, any ancestor or descendant of it, a drive root and
                // the protected folders. For example, game "D:\Games" with launcher "D:\Games\LP"
                // is skipped as an ancestor.
                string game = Path.GetFullPath(gamePath.Trim().TrimEnd('\\', '/'));
                string launcher = Path.GetFullPath(launcherRoot).TrimEnd('\\', '/');
                if (string.Equals(game, launcher, StringComparison.OrdinalIgnoreCase)) return;
                if (launcher.StartsWith(game + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return;
                if (game.StartsWith(launcher + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return;
                string? root = Path.GetPathRoot(game);
                if (!string.IsNullOrEmpty(root) && string.Equals(game, root.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) return;
                if (IsProtectedFolder(game)) return;
                if (Directory.Exists(game))
                    Directory.Delete(game, recursive: true);
            }
            catch { /* 游戏可能未安装或路径无效 */ }
        }

        private static bool IsProtectedFolder(string path)
        {
            // Matches exact folders only: the user profile itself is refused, but a folder inside
            // it is not.
            foreach (var sp in new[]
            {
                Environment.SpecialFolder.Windows, Environment.SpecialFolder.System,
                Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.Personal,
                Environment.SpecialFolder.Desktop, Environment.SpecialFolder.StartMenu,
                Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData,
            })
            {
                string dir = Environment.GetFolderPath(sp);
                if (!string.IsNullOrEmpty(dir) && string.Equals(path, dir.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private static bool IsSelfOrSidecar(string file)
        {
            try
            {
                // In uninstall mode this program can run from the folder being cleared, so its own
                // executable and .config are kept.
                string selfFull = Path.GetFullPath(Environment.GetCommandLineArgs()[0]);
                string fileFull = Path.GetFullPath(file);
                if (string.Equals(fileFull, selfFull, StringComparison.OrdinalIgnoreCase)) return true;
                if (string.Equals(fileFull, selfFull + ".config", StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
            catch { return false; }
        }

        private static long DirSize(string dir)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return 0;
            try
            {
                long total = 0;
                foreach (var fi in new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories))
                {
                    // Files that cannot be read count as zero bytes, and any enumeration error
                    // makes the whole result 0.
                    try { total += fi.Length; } catch { /* ignore */ }
                }
                return total;
            }
            catch { return 0; }
        }

        private void ScheduleDeleteAfterExit(string dir)
        {
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) return;
            try
            {
                // Applies the same exact-match refusals as the game-folder delete, and also skips
                // paths shorter than eight characters.
                string full = Path.GetFullPath(dir.Trim().TrimEnd('\\', '/'));
                if (IsProtectedFolder(full)) return;
                string? root = Path.GetPathRoot(full);
                if (!string.IsNullOrEmpty(root) && string.Equals(full, root.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) return;
                if (full.Length < 8) return;

                string uninstallKey = _config.UninstallKey ?? "";
                int waitPid = Process.GetCurrentProcess().Id;
                string scriptPath = Path.Combine(Path.GetTempPath(),
                    $"lp_uninst_cleanup_{Guid.NewGuid():N}.ps1");

                // Single quotes are doubled so that the path and the key stay literal inside
                // single-quoted PowerShell strings.
                string escTarget = "'" + full.Replace("'", "''") + "'";
                string escKey = uninstallKey.Replace("'", "''");
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("$ErrorActionPreference = 'SilentlyContinue'");
                sb.AppendLine("$target = " + escTarget);
                sb.AppendLine($"$waitPid = {waitPid}");
                // The script waits until this process is gone and then 2 s more. It makes up to 40
                // delete attempts 2 s apart, stopping as soon as the folder no longer exists.
                sb.AppendLine("while (Get-Process -Id $waitPid -ErrorAction SilentlyContinue) { Start-Sleep -Milliseconds 400 }");
                sb.AppendLine("Start-Sleep -Seconds 2");
                sb.AppendLine("for ($i = 0; $i -lt 40; $i++) {");
                sb.AppendLine("  if (-not (Test-Path -LiteralPath $target)) { break }");
                sb.AppendLine("  Get-ChildItem -LiteralPath $target -Force -Recurse -ErrorAction SilentlyContinue | ForEach-Object {");
                sb.AppendLine("    try { $_.Attributes = 'Normal' } catch {}");
                sb.AppendLine("    try { Remove-Item -LiteralPath $_.FullName -Force -Recurse -ErrorAction SilentlyContinue } catch {}");
                sb.AppendLine("  }");
                sb.AppendLine("  try { [IO.Directory]::Delete($target, $true) } catch {}");
                sb.AppendLine("  if (-not (Test-Path -LiteralPath $target)) { break }");
                sb.AppendLine("  Start-Sleep -Seconds 2");
                sb.AppendLine("}");
                if (!string.IsNullOrWhiteSpace(uninstallKey))
                {
                    sb.AppendLine("Remove-Item -LiteralPath 'HKCU:\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + escKey + "' -Recurse -Force -ErrorAction SilentlyContinue");
                }
                // The script deletes itself once it has finished.
                sb.AppendLine("Remove-Item -LiteralPath $PSCommandPath -Force -ErrorAction SilentlyContinue");
                // Written with a BOM so that Windows PowerShell reads non-ASCII paths as UTF-8.
                File.WriteAllText(scriptPath, sb.ToString(), new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));

                var psi = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/c start \"\" /min powershell.exe -NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + scriptPath + "\"",
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = Path.GetTempPath(),
                };
                Process.Start(psi);
            }
            catch { /* ignore */ }
        }

        public async System.Threading.Tasks.Task<int> RunAutoAsync()
        {
            // The unattended path accepts the agreement and uses the current checkbox values. It
            // does not clean up after a failure; the exit code goes back to App.
            IsInstalling = true;
            AgreeEula = true;
            string launcherRoot = ToLauncherRoot(InstallDir);
            InstallDir = ToDisplayPath(launcherRoot);
            EnvironmentChecker.KillLauncherProcesses(_config.LauncherExeName, launcherRoot);
            await System.Threading.Tasks.Task.Delay(500);
            string prodKey = string.IsNullOrEmpty(_config.UninstallKey) ? "LP_Launcher" : _config.UninstallKey;
            string logPath = Path.Combine(Path.GetTempPath(),
                $"{prodKey}_install_{DateTime.Now:yyyyMMddHHmmss}.log");
            int exitCode = await _nsisRunner.RunAsync(App.SetupExePath ?? "", launcherRoot, _config.InstallSizeBytes,
                CreateDesktopShortcut, AddToQuickLaunch, true, logPath);
            if (exitCode == 0)
                InstallParamWriter.TryWrite(launcherRoot, App.SetupExePath);
            IsInstalling = false;
            return exitCode;
        }

        private void ExecuteBrowse()
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = I18n.Get("Browse_Description"),
                SelectedPath = BrowseStartPath(),
                ShowNewFolderButton = true,
            };
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                InstallDir = ToDisplayPath(dialog.SelectedPath);
        }

        private string ChannelFolderName => (_config.InstallFolderName ?? "").Trim();

        private string ResolveInitialInstallDir()
        {
            // Uninstall mode uses the configured folder as is, after normalisation.
            if (_config.IsUninstallMode)
                return ToDisplayPath(Environment.ExpandEnvironmentVariables(_config.DefaultInstallDir ?? ""));

            string compiled = Environment.ExpandEnvironmentVariables(_config.DefaultInstallDir ?? "").Trim();
            // An explicit folder in the configuration wins. Anything under LocalAppData is left to
            // GetPreferredInstallDir together with the channel folder name.
            if (LooksLikeExplicitInstallDir(compiled))
                return ToDisplayPath(compiled);

            string folder = ChannelFolderName;
            if (string.IsNullOrEmpty(folder))
                folder = "LP_Launcher";
            return ToDisplayPath(
                EnvironmentChecker.GetPreferredInstallDir(folder, _config.DefaultInstallDir));
        }

        private static bool LooksLikeExplicitInstallDir(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            // For example, "%LOCALAPPDATA%\X" or an already expanded LocalAppData path is not
            // explicit, while "D:\Games" is.
            if (path.IndexOf("%LOCALAPPDATA%", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;
            try
            {
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (!string.IsNullOrEmpty(localAppData)
                    && path.StartsWith(localAppData.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            catch { /* ignore */ }
            return true;
        }

        private string BrowseStartPath()
        {
            string root = ToLauncherRoot(InstallDir);
            string folder = ChannelFolderName;
            // For example, a root of "D:\Games\LP" with channel folder "LP" opens the dialog at
            // "D:\Games".
            if (!string.IsNullOrEmpty(folder)
                && string.Equals(Path.GetFileName(root), folder, StringComparison.OrdinalIgnoreCase))
            {
                string parent = Path.GetDirectoryName(root);
                if (!string.IsNullOrEmpty(parent)) return parent;
            }
            return root;
        }

        private string ToLauncherRoot(string? selected)
        {
            if (string.IsNullOrWhiteSpace(selected)) return selected ?? "";

            // Normalised before and after variable expansion, because an expanded value can add a
            // trailing separator or reduce to a bare drive, for example "c:" becoming "C:\".
            selected = KeepDriveRoot(selected);
            selected = Environment.ExpandEnvironmentVariables(selected);
            selected = KeepDriveRoot(selected);

            // A folder that already contains the launcher exe is used directly, so an existing
            // install keeps its location.
            if (DirectoryHasLauncher(selected))
                return selected;

            string folder = ChannelFolderName;
            if (string.IsNullOrEmpty(folder))
                folder = "LP_Launcher";
            return EnsureChannelFolder(selected, folder);
        }

        private bool DirectoryHasLauncher(string dir)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) return false;
                // The name is trimmed and ".exe" added; an empty name falls back to "Launcher".
                string exe = string.IsNullOrWhiteSpace(_config.LauncherExeName)
                    ? "Launcher"
                    : _config.LauncherExeName.Trim();
                return File.Exists(Path.Combine(dir, exe + ".exe"));
            }
            catch { return false; }
        }

        private string ToDisplayPath(string? selected) => ToLauncherRoot(selected);

        private static string EnsureChannelFolder(string selected, string folderName)
        {
            if (string.IsNullOrWhiteSpace(selected)) return selected ?? "";
            selected = KeepDriveRoot(selected);
            if (string.IsNullOrWhiteSpace(folderName)) return selected;
            // Does not nest twice: "D:\LP" with "LP" stays the same, while "D:\" becomes "D:\LP".
            if (string.Equals(Path.GetFileName(selected), folderName, StringComparison.OrdinalIgnoreCase))
                return selected;
            return Path.Combine(selected, folderName);
        }

        private static string KeepDriveRoot(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return path ?? "";
            // Forward slashes become backslashes. A bare drive becomes an upper-case root, "d:/"
            // becomes "D:\", and any other path loses its trailing separators.
            path = path.Trim().Replace('/', '\\');
            if (path.Length >= 2 && char.IsLetter(path[0]) && path[1] == ':'
                && path.TrimEnd('\\').Length == 2)
            {
                return char.ToUpperInvariant(path[0]) + @":\";
            }
            return path.TrimEnd('\\');
        }

        private static void OpenUrl(string? url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                MessageBox.Show(I18n.Get("Err_LinkUnavailable"),
                    I18n.Get("Installer_Title"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            try
            {
                // Only absolute http and https links are opened. Anything else shows the "link
                // unavailable" message.
                if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) ||
                    (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                {
                    MessageBox.Show(I18n.Get("Err_LinkUnavailable"),
                        I18n.Get("Installer_Title"), MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(I18n.Get("Err_LinkOpenFail", ex.Message),
                    I18n.Get("Installer_Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
