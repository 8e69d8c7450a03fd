/*
 * Runs the SDK login dialog. Each button sends one request while the form is disabled, and a
 * successful login stores the user and closes the dialog with a true result. Phone login takes two
 * steps: sending a code, then logging in with the session id that the send returned. Failures and
 * exceptions leave the dialog open and show the message.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using PCLauncher.Localization;
using PCLauncher.Services.Sdk;

namespace PCLauncher.Views
{
    /// <summary>
    /// SDK 登录窗：账号密码登录、注册并登录、手机验证码登录（Norvefen 表单接口）。
    /// 成功时 ResultUser 有值且 DialogResult = true；失败信息显示在窗内。
    /// </summary>
    public partial class LoginWindow : Window
    {
        private readonly NorvefenSdkProvider _sdk;
        /// <summary>发送验证码返回的会话 id，验证码登录时带上。</summary>
        private string? _phoneSessionId;

        public SdkUserInfo? ResultUser { get; private set; }

        public LoginWindow(ISdkProvider provider)
        {
            InitializeComponent();
            // The provider is cast to the concrete type, so any other ISdkProvider implementation
            // throws InvalidCastException here.
            _sdk = (NorvefenSdkProvider)provider;
        }

        private async void Login_Click(object sender, RoutedEventArgs e)
            => await BusyAsync(async () => Finish(await _sdk.LoginAsync(TxtAccount.Text.Trim(), TxtPassword.Password)));

        private async void Register_Click(object sender, RoutedEventArgs e)
            => await BusyAsync(async () => Finish(await _sdk.RegisterAndLoginAsync(TxtAccount.Text.Trim(), TxtPassword.Password, "")));

        private async void SendCode_Click(object sender, RoutedEventArgs e)
            => await BusyAsync(async () =>
            {
                var r = await _sdk.SendPhoneCodeAsync(TxtPhone.Text.Trim());
                // The session id is stored even when sending fails, replacing any earlier one.
                _phoneSessionId = r.SessionId;
                TxtMessage.Text = r.Success ? I18n.Get("Login_CodeSent") : r.ErrorMessage ?? "";
            });

        private async void PhoneLogin_Click(object sender, RoutedEventArgs e)
            => await BusyAsync(async () => Finish(await _sdk.PhoneLoginAsync(TxtPhone.Text.Trim(), TxtCode.Text.Trim(), _phoneSessionId ?? "")));

        private void Finish(SdkLoginResult r)
        {
            if (r.Success && r.User != null)
            {
                ResultUser = r.User;
                // Setting DialogResult closes a window opened with ShowDialog.
                DialogResult = true;
            }
            else TxtMessage.Text = r.Error ?? "";
        }

        /// <summary>请求期间禁用表单；异常（如超时）显示在窗内。</summary>
        private async Task BusyAsync(Func<Task> work)
        {
            // Disabling the whole form also blocks repeat clicks until the request finishes.
            Form.IsEnabled = false;
            TxtMessage.Text = "";
            try { await work(); }
            catch (Exception ex) { TxtMessage.Text = ex.Message; }
            finally { Form.IsEnabled = true; }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }
    }
}
