/*
 * Shows the launcher icon in the notification area with a localized context menu, and exposes each
 * menu choice as a plain event for the owner to subscribe to. Double-clicking the icon raises the
 * same event as the Show item. Disposing hides the icon and releases the menu and the icon.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PCLauncher.Localization;

namespace PCLauncher.Services
{
    /// <summary>托盘图标与右键菜单（显示 / 检查更新 / 修复 / 设置 / 退出）；双击 = 显示主窗口。</summary>
    public sealed class TrayIconService : IDisposable
    {
        private readonly NotifyIcon _icon;

        public event Action ShowRequested;
        public event Action CheckUpdateRequested;
        public event Action RepairRequested;
        public event Action SettingsRequested;
        public event Action ExitRequested;

        public TrayIconService(string iconPath, string tooltip)
        {
            var menu = new ContextMenuStrip();
            // Each handler uses null-conditional invoke, so an item with no subscriber does
            // nothing.
            menu.Items.Add(I18n.Get("Tray_Show"), null, (_, _) => ShowRequested?.Invoke());
            menu.Items.Add(I18n.Get("Tray_CheckUpdate"), null, (_, _) => CheckUpdateRequested?.Invoke());
            menu.Items.Add(I18n.Get("Tray_Repair"), null, (_, _) => RepairRequested?.Invoke());
            menu.Items.Add(I18n.Get("Tray_Settings"), null, (_, _) => SettingsRequested?.Invoke());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(I18n.Get("Tray_Exit"), null, (_, _) => ExitRequested?.Invoke());

            // The icon is loaded from the file at iconPath and shown immediately; a missing file
            // makes the Icon constructor throw here.
            _icon = new NotifyIcon { Icon = new Icon(iconPath), Text = tooltip, ContextMenuStrip = menu, Visible = true };
            _icon.DoubleClick += (_, _) => ShowRequested?.Invoke();
        }

        public void Dispose()
        {
            // Hiding before disposing takes the icon out of the tray right away.
            _icon.Visible = false;
            _icon.ContextMenuStrip.Dispose();
            _icon.Dispose();
        }
    }
}
