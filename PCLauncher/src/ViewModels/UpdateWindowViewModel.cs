/*
 * Drives an update dialog for either the launcher or the game, in one of two modes. In prompt-only
 * mode, Update now just records Accepted and asks the window to close. Otherwise it runs the
 * supplied update action with a cancellation token and reporters for percent and status, marks the
 * dialog done, pauses and closes. Later and CancelInFlight set Deferred and cancel the shared
 * token source, and a cancellation reaching OnUpdateNowAsync also ends as Deferred. Other errors
 * leave the dialog open with the message shown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PCLauncher;
using PCLauncher.Localization;

namespace PCLauncher.ViewModels
{
    public sealed class UpdateWindowViewModel : ObservableObject
    {
        public enum UpdateKind { Launcher, Game }

        public UpdateKind Kind { get; }
        public string FromVersion { get; }
        public string ToVersion { get; }
        public string Channel { get; }
        public long PackageSize { get; }
        public bool ForceUpdate { get; }
        public string ReleaseNotes { get; }

        /// <summary>
        /// 仅做 "立即更新 / 稍后" 询问, 自身不下载。
        /// </summary>
        public bool PromptOnly { get; }
        public bool ShowProgress => !PromptOnly;

        /// <summary>
        /// Receives the token, the percent reporter and the status reporter, in that order.
        /// </summary>
        private readonly Func<CancellationToken, IProgress<double>, IProgress<string>, Task> _updateAction;

        private double _progressPercent;
        private string _statusText = "";
        private string _errorMessage = "";
        private bool _isBusy;
        private bool _isDone;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private IProgress<double> _pct;
        private IProgress<string> _status;

        public UpdateWindowViewModel(
            UpdateKind kind, string fromVersion, string toVersion, string channel, long packageSize,
            bool forceUpdate, string releaseNotes,
            Func<CancellationToken, IProgress<double>, IProgress<string>, Task> updateAction,
            bool promptOnly = false)
        {
            Kind = kind;
            FromVersion = fromVersion;
            ToVersion = toVersion;
            Channel = channel;
            PackageSize = packageSize;
            ForceUpdate = forceUpdate;
            ReleaseNotes = releaseNotes ?? "";
            PromptOnly = promptOnly;
            _updateAction = updateAction;

            // Update now is disabled while busy or once done. Later is disabled while busy and is
            // never enabled for a forced update.
            UpdateNowCommand = new RelayCommand(OnUpdateNowAsync, () => !IsBusy && !IsDone);
            LaterCommand = new RelayCommand(OnLater, () => !IsBusy && CanLater);
        }

        public string KindText => Kind == UpdateKind.Launcher ? I18n.Get("Update_LauncherKind") : I18n.Get("Update_GameKind");
        public string SizeText => PackageSize > 0 ? FormatSize(PackageSize) : "—";

        /// <summary>强制更新时没得推迟。</summary>
        public bool CanLater => !ForceUpdate;

        public string BackgroundImagePath { get; set; }

        public double WindowWidth { get; set; } = 1312;

        public double WindowHeight { get; set; } = 752;

        public double ChromeIconSize { get; set; } = 44;

        public double ProgressPercent { get => _progressPercent; set => SetProperty(ref _progressPercent, value); }
        public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }
        public string ErrorMessage { get => _errorMessage; set => SetProperty(ref _errorMessage, value); }

        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                if (SetProperty(ref _isBusy, value))
                {
                    // Both commands depend on IsBusy, so both are refreshed. IsDone only affects
                    // Update now.
                    UpdateNowCommand.RaiseCanExecuteChanged();
                    LaterCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public bool IsDone
        {
            get => _isDone;
            set
            {
                if (SetProperty(ref _isDone, value))
                    UpdateNowCommand.RaiseCanExecuteChanged();
            }
        }

        public bool Deferred { get; private set; }
        public bool Accepted { get; private set; }

        public RelayCommand UpdateNowCommand { get; }
        public RelayCommand LaterCommand { get; }

        /// <summary>窗体监听此事件关闭自己 (避免 ViewModel 直接引用窗体)。</summary>
        public event Action RequestClose;

        /// <summary>
        /// Created lazily. Progress&lt;T&gt; captures the synchronization context current when it
        /// is created, so callbacks post back to the thread that first reads these properties.
        /// </summary>
        private IProgress<double> PercentProgress => _pct ?? (_pct = new Progress<double>(v => ProgressPercent = v));
        private IProgress<string> StatusProgress => _status ?? (_status = new Progress<string>(s => StatusText = s));

        private async Task OnUpdateNowAsync()
        {
            if (PromptOnly)
            {
                Accepted = true;
                RequestClose?.Invoke();
                return;
            }

            IsBusy = true;
            // Clearing the error means a retry after a failure starts without a stale message.
            ErrorMessage = "";
            try
            {
                await _updateAction(_cts.Token, PercentProgress, StatusProgress);
                IsDone = true;
                StatusText = I18n.Get("Update_Done");
                // The pause keeps the done status visible before the window closes.
                await Task.Delay(1200);
                RequestClose?.Invoke();
            }
            catch (OperationCanceledException)
            {
                // A cancellation from Later or CancelInFlight ends here and closes the dialog as
                // deferred, without showing an error.
                Deferred = true;
                RequestClose?.Invoke();
            }
            catch (Exception ex)
            {
                // The dialog stays open, so the user can retry or, when allowed, choose later.
                ErrorMessage = ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void OnLater()
        {
            Deferred = true;
            // Cancelling the token does nothing if no update is running.
            _cts.Cancel();
            RequestClose?.Invoke();
        }

        /// <summary>外部主动取消。</summary>
        public void CancelInFlight()
        {
            Deferred = true;
            // Unlike OnLater, this does not raise RequestClose. If an update is running, the close
            // comes from the cancellation path in OnUpdateNowAsync.
            try { _cts.Cancel(); } catch (ObjectDisposedException) { }
        }

        public static string FormatSize(long bytes)
        {
            // Example: 1536 bytes is divided once to 1.5, giving "1.50 KB", and units stop at TB.
            // Zero or negative input gives "0 B", whereas SizeText shows a dash in that case.
            if (bytes <= 0) return "0 B";
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double v = bytes;
            int i = 0;
            while (v >= 1024 && i < units.Length - 1)
            {
                v /= 1024;
                i++;
            }
            return $"{v:F2} {units[i]}";
        }
    }
}
