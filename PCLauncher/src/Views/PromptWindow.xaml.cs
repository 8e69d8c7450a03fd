/*
 * Shows a borderless modal message or confirmation dialog and returns whether the user accepted
 * it. Show and Confirm both go through ShowCore, which builds the window on the UI thread,
 * marshalling with Dispatcher.Invoke when called from another thread. It attaches an owner and
 * centers the window on screen when no owner was found.
 */
using System.Windows;
using System.Windows.Input;
using PCLauncher.Localization;

namespace PCLauncher.Views
{
    /// <summary>
    /// 无边框自定义风格提示窗：替代 WPF 自带 MessageBox，使弹窗与 UE Launcher 外观一致。
    /// 复用主窗口的 <c>App.xaml</c> 按钮样式（UeButton / UeButtonPrimary / UeTitleBarButton）。
    /// </summary>
    public partial class PromptWindow : Window
    {
        /// <summary>
        /// Decides what the title-bar close button means.
        /// </summary>
        private readonly bool _showCancel;

        public PromptWindow(string title, string message, bool showCancel)
        {
            InitializeComponent();
            _showCancel = showCancel;
            // A blank title falls back to the localized "Pcmd_Tip" string, which is used both as
            // the window title and in the custom title bar.
            Title = string.IsNullOrWhiteSpace(title) ? I18n.Get("Pcmd_Tip") : title;
            TxtTitle.Text = Title;
            TxtMessage.Text = message ?? "";
            BtnCancel.Visibility = showCancel ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>信息弹窗，返回 true 表示 Yes / OK。可从任意线程调用，内部会切回 UI 线程。</summary>
        public static bool Show(string title, string message)
        {
            return ShowCore(title, message, false);
        }

        public static bool Confirm(string title, string message)
        {
            return ShowCore(title, message, true);
        }

        private static bool ShowCore(string title, string message, bool showCancel)
        {
            var d = Application.Current?.Dispatcher;
            // With no application dispatcher, or when already on its thread, the dialog is shown
            // directly; otherwise Invoke blocks the caller until the dialog closes and passes its
            // result back.
            if (d == null || d.CheckAccess())
            {
                var w = new PromptWindow(title, message, showCancel);
                App.AttachDialogOwner(w);
                if (w.Owner == null)
                    w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                // ShowDialog returns a nullable bool, so both null and false count as not
                // accepted.
                return w.ShowDialog() == true;
            }
            return d.Invoke(() =>
            {
                var w = new PromptWindow(title, message, showCancel);
                App.AttachDialogOwner(w);
                if (w.Owner == null)
                    w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                return w.ShowDialog() == true;
            });
        }

        private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
        /// <summary>
        /// Closing from the title bar counts as OK (true) for an information dialog, but as Cancel
        /// (false) for a confirmation.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = !_showCancel;

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }
    }
}
