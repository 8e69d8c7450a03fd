/*
 * Holds the signed-in user, obtained from a modal login window driven by the SDK provider, and
 * ties it to the app-wide session via App.BeginSession and App.EndSession. Web pages come from the
 * provider; pages that need it get their URL fetched at click time, before a modal web window
 * opens. Messages sent back by that page's script bridge are handled here. Role reports are filled
 * with the current user's ids and sent to the provider in the background, while payment results
 * are only logged. The bridge handler reads CurrentUser, so Login must have set it first.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PCLauncher.Models;
using PCLauncher.Services.Cef;
using PCLauncher.Services.Sdk;
using PCLauncher.Views;

namespace PCLauncher.Services
{
    /// <summary>
    /// 管理登录会话：保存当前用户信息、执行登出、提供网页入口。
    /// </summary>
    public sealed class LoginSession
    {
        public SdkUserInfo CurrentUser { get; private set; }

        private readonly ISdkProvider _provider;

        public LoginSession(ISdkProvider provider)
        {
            _provider = provider;
        }

        public bool Login()
        {
            var loginWin = new LoginWindow(_provider);
            App.AttachDialogOwner(loginWin);
            // CurrentUser changes only when the dialog returns true with a user. A cancelled or
            // failed login leaves the earlier value untouched and returns false.
            if (loginWin.ShowDialog() == true && loginWin.ResultUser != null)
            {
                CurrentUser = loginWin.ResultUser;
                App.BeginSession(CurrentUser);   // 会话并发闸：本账号启动后台同步/预取
                return true;
            }
            return false;
        }

        /// <summary>
        /// 登出：仅清掉当前账号。
        /// </summary>
        public void Logout()
        {
            CurrentUser = null;
            App.EndSession();   // 会话并发闸：取消本账号的全部后台任务
        }

        /// <summary>返回 SDK 声明的网页入口列表。</summary>
        public IEnumerable<WebPageEntry> WebPages => _provider.GetWebPages();

        /// <summary>
        /// 打开指定标题与 URL 的网页弹窗（WebHostWindow）。
        /// addressFilter（可空）：每次导航前按源 URL 评估要采取的动作。
        /// </summary>
        public void OpenWebPage(string title, string url,
            Func<string, WebHostCloseAction> addressFilter = null)
        {
            // The handler is attached before ShowDialog, because ShowDialog blocks until the
            // window closes and messages arrive while it is open.
            var win = new WebHostWindow(title, url, addressFilter, false);
            App.AttachDialogOwner(win);
            win.BridgeMessage += OnWebBridgeMessage;
            win.ShowDialog();
        }

        /// <summary>
        /// 打开一个网页页（WebPageEntry）。和 <see cref="OpenWebPage"/> 的区别：需要取 URL 的页
        /// 在「点击那一刻」才向 SDK 实时取到 URL。
        /// </summary>
        public async Task OpenWebPageAsync(WebPageEntry entry,
            Func<string, WebHostCloseAction> addressFilter = null)
        {
            string url = entry.Url;
            // Entries that need no fetch use their stored Url. A fetch that throws is logged and
            // treated as an empty URL, so no window opens.
            if (entry.NeedsFetch)
            {
                try
                {
                    url = await _provider.FetchWebPageUrlAsync(entry.PageKey, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    Logger.Warn("获取网页页 URL 失败(" + entry.PageKey + "): " + ex.Message);
                    url = null;
                }
            }
            if (string.IsNullOrEmpty(url))
            {
                Logger.Warn("网页页 URL 为空(" + entry.PageKey + ")，无法打开");
                return;
            }
            OpenWebPage(entry.Title, url, addressFilter);
        }

        /// <summary>
        /// 处理网页 JS 桥消息：角色上报转给 SDK，支付结果只记日志。
        /// </summary>
        private void OnWebBridgeMessage(JsBridgeMessage msg)
        {
            switch (msg.Action)
            {
                case "role_report":
                    // Read once into a local, so a Logout during this call can't null it between
                    // the check and the field reads.
                    var current = CurrentUser;
                    if (current == null)
                    {
                        Logger.Warn("收到 role_report 但当前未登录，忽略");
                        return;
                    }

                    var req = new RoleReportRequest
                    {
                        GameId = current.GameId ?? "",
                        ChannelId = current.ChannelId ?? "",
                        AppId = current.AppId ?? "",
                        UserId = current.UserId ?? "",
                        ServerId = msg.GetDataString("serverId"),
                        ServerName = msg.GetDataString("serverName"),
                        RoleId = msg.GetDataString("roleId"),
                        RoleName = msg.GetDataString("roleName"),
                        RoleLevel = msg.GetDataInt("roleLevel"),
                        VipLevel = msg.GetDataInt("vipLevel"),
                    };
                    // Runs fire-and-forget on the thread pool, so the modal web window isn't held
                    // up by the network call. Exceptions are caught inside because nothing awaits
                    // the task.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            bool ok = await _provider.ReportRoleAsync(req, CancellationToken.None);
                            Logger.Info("网页回抛角色上报: " + req.RoleId + "@" + req.ServerId + " → " + (ok ? "成功" : "失败"));
                        }
                        catch (Exception ex)
                        {
                            Logger.Warn("网页回抛角色上报异常: " + ex.Message);
                        }
                    });
                    break;

                case "pay_result":
                    // 这里只记录结果，不会再触发一次原生支付。
                    Logger.Info("网页支付结果: status=" + msg.GetDataString("status")
                        + " orderId=" + msg.GetDataString("orderId"));
                    break;

                default:
                    Logger.Info("未处理的网页桥接动作: " + msg.Action);
                    break;
            }
        }
    }
}
