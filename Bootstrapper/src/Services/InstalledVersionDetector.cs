/*
 * Finds an existing launcher install and runs its uninstaller. Detect first trusts the per-user
 * uninstall registry entry, but only when its InstallLocation holds the launcher exe; otherwise it
 * checks the given root folder. A found install always gets a launcher path and a work folder. Its
 * uninstaller path comes from the registry, or is uninst.exe in the install folder when the
 * registry gives none. RunUninstall runs that uninstaller silently and blocks until it exits.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace Bootstrapper.Services
{
    public static class InstalledVersionDetector
    {
        private const string UninstallRoot = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

        public class InstalledInfo
        {
            public bool Found { get; set; }
            /// <summary>
            /// Set only from the registry's DisplayVersion, so an install found by folder alone has
            /// a null version.
            /// </summary>
            public string? Version { get; set; }
            public string InstallLocation { get; set; } = "";
            public string UninstallWorkDir { get; set; } = "";
            public string UninstallExePath { get; set; } = "";
            public string LauncherExePath { get; set; } = "";
        }

        /// <summary>
        /// 先读 HKCU 卸载键（DisplayVersion / InstallLocation / UninstallString），其目录下有启动器 exe 才算已安装；
        /// 否则看 launcherRoot 下是否有启动器 exe。从不返回 null。
        /// </summary>
        public static InstalledInfo Detect(string? uninstallKey, string? launcherExeName, string launcherRoot)
        {
            var info = new InstalledInfo();
            // Example: a null name gives "Launcher.exe", and " Game " gives "Game.exe".
            string exe = (string.IsNullOrWhiteSpace(launcherExeName) ? "Launcher" : launcherExeName.Trim()) + ".exe";
            try
            {
                if (!string.IsNullOrWhiteSpace(uninstallKey))
                {
                    using (var key = Registry.CurrentUser.OpenSubKey(UninstallRoot + uninstallKey))
                    {
                        // A missing key gives an empty location. Surrounding spaces and quotes are
                        // removed, so a value stored as "D:\Game" with quotes becomes D:\Game.
                        string loc = (key?.GetValue("InstallLocation") as string ?? "").Trim().Trim('"');
                        if (loc.Length > 0 && File.Exists(Path.Combine(loc, exe)))
                        {
                            info.Found = true;
                            info.Version = key.GetValue("DisplayVersion") as string;
                            info.InstallLocation = loc;
                            // UninstallString is usually the quoted uninstaller path.
                            string us = (key.GetValue("UninstallString") as string ?? "").Trim();
                            // Example: a quoted value followed by /S yields just the path between
                            // the first pair of quotes. An unquoted value is kept whole, including
                            // any arguments.
                            if (us.StartsWith("\"")) us = us.Substring(1).Split('"')[0];
                            info.UninstallExePath = us;
                        }
                    }
                }
            }
            catch { /* 注册表不可读时按目录判断 */ }

            // Reached when no key name was given, when the key or its exe was missing, or when
            // reading the registry threw.
            if (!info.Found && !string.IsNullOrWhiteSpace(launcherRoot) && File.Exists(Path.Combine(launcherRoot, exe)))
            {
                info.Found = true;
                info.InstallLocation = launcherRoot;
            }
            if (info.Found)
            {
                if (string.IsNullOrEmpty(info.UninstallExePath))
                    info.UninstallExePath = ResolveNsisUninstaller(info.InstallLocation);
                info.UninstallWorkDir = info.InstallLocation;
                info.LauncherExePath = Path.Combine(info.InstallLocation, exe);
            }
            return info;
        }

        /// <summary>
        /// A null dir gives the bare relative name uninst.exe.
        /// </summary>
        public static string ResolveNsisUninstaller(string dir) => Path.Combine(dir ?? "", "uninst.exe");

        /// <summary>就地静默运行 NSIS 卸载程序（_?= 使其不复制到临时目录），等待结束并返回退出码。</summary>
        public static int RunUninstall(InstalledInfo info, bool keepData)
        {
            // NSIS requires _?= to come last and unquoted, as it does here. /KEEPDATA passes 1 or
            // 0, and the process runs without a window.
            using (var p = Process.Start(new ProcessStartInfo(info.UninstallExePath,
                       $"/S /KEEPDATA={(keepData ? 1 : 0)} _?={info.UninstallWorkDir}")
                   { UseShellExecute = false, CreateNoWindow = true }))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }
}
