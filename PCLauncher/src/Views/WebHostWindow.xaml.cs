using System;
using System.Windows;
using System.Windows.Input;
using PCLauncher.Services.Cef;

namespace PCLauncher.Views
{
    /// <summary>
    /// 网页弹窗：承载一个 CefWebView。页面的 JS 桥消息以 BridgeMessage 抛出；
    /// 每次主框架导航先过 addressFilter，返回 Close 时关闭弹窗。CefSharp 不在时宿主留空。
    /// </summary>
    public partial class WebHostWindow : Window
    {
        public event Action<JsBridgeMessage>? BridgeMessage;

        public WebHostWindow(string title, string url, Func<string, WebHostCloseAction>? addressFilter, bool transparent)
        {
            InitializeComponent();
            Title = TxtTitle.Text = title;
            var web = CefWebView.Create(true, transparent);
            if (web == null) return;
            web.MessageReceived += m => BridgeMessage?.Invoke(m);
            if (addressFilter != null)
                web.AddressChanged += a => { if (addressFilter(a) == WebHostCloseAction.Close) Close(); };
            Host.Children.Add(web.Control);
            web.Navigate(url);
            Closed += (_, __) => web.Dispose();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }
    }
}
