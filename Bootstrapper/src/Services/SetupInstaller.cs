/*
 * Removes the shortcuts named after the product, preferring UiDisplayName over ProductName; with
 * neither set, nothing is deleted. It tries the desktop, the Quick Launch folder under roaming app
 * data and the Start-menu Programs folder. It then deletes the Programs subfolder of the same
 * name. Each delete that fails is skipped.
 */
using System;
using System.IO;
using Bootstrapper.Models;

namespace Bootstrapper.Services
{
    public static class SetupInstaller
    {
        /// <summary>删除以产品显示名命名的桌面、快速启动与开始菜单快捷方式。</summary>
        public static void RemoveShortcuts(InstallerConfig config)
        {
            string name = string.IsNullOrWhiteSpace(config.UiDisplayName) ? config.ProductName : config.UiDisplayName;
            if (string.IsNullOrWhiteSpace(name)) return;
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            foreach (string lnk in new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name + ".lnk"),
                Path.Combine(appData, @"Microsoft\Internet Explorer\Quick Launch", name + ".lnk"),
                Path.Combine(programs, name + ".lnk"),
            })
            {
                try { if (File.Exists(lnk)) File.Delete(lnk); } catch { /* ignore */ }
            }
            // NSIS usually puts its Start-menu entries in a folder named after the product.
            try { if (Directory.Exists(Path.Combine(programs, name))) Directory.Delete(Path.Combine(programs, name), true); }
            catch { /* ignore */ }
        }
    }
}
