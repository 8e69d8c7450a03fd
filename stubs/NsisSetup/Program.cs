/*
 * Stand-in for the NSIS setup that the installer carries, and for the uninst.exe it leaves behind
 * (not part of the product). A real setup has its product data compiled in; here stubs/InstallerPack
 * appends the installer config JSON after a marker at the end of this exe.
 *   setup:       NsisSetup.exe /S /DESKTOP=0|1 /QUICKLAUNCH=0|1 /EULA=0|1 /LOG=<file> /D=<root>
 *                writes <root>\<LauncherExeName>.exe, <root>\uninst.exe and the HKCU Uninstall key;
 *                exit 0, or 2 when it aborts (no room on the drive, the root cannot be written).
 *   uninstaller: uninst.exe /S /KEEPDATA=0|1 _?=<root>   removes them again (the key unless KEEPDATA=1).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace NsisSetup
{
    public static class Program
    {
        private const string DataMarker = "\n#NSIS-SETUP-DATA#\n";
        private const string UninstallRoot = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

        public static int Main(string[] args)
        {
            string self = typeof(Program).Assembly.Location;
            string image = Encoding.UTF8.GetString(File.ReadAllBytes(self));
            int at = image.LastIndexOf(DataMarker, StringComparison.Ordinal);
            if (at < 0)
            {
                Console.Error.WriteLine("No product data: pack this exe with stubs/InstallerPack first.");
                return 2;
            }
            var data = new Dictionary<string, object>(
                (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(image.Substring(at + DataMarker.Length)),
                StringComparer.OrdinalIgnoreCase);
            string Get(string name, string fallback) =>
                data.TryGetValue(name, out var v) && !string.IsNullOrWhiteSpace(v?.ToString()) ? v.ToString().Trim() : fallback;

            string key = UninstallRoot + Get("UninstallKey", "LP_Launcher");
            string launcherExe = Get("LauncherExeName", "Launcher") + ".exe";

            string? workDir = Rest(args, "_?=");
            if (workDir != null)
                return Uninstall(workDir, launcherExe, key, Option(args, "/KEEPDATA=") == "1");

            string? root = Rest(args, "/D=");
            string? log = Option(args, "/LOG=");
            if (root == null)
            {
                Console.Error.WriteLine("usage: /S [/DESKTOP=0|1] [/QUICKLAUNCH=0|1] [/EULA=0|1] [/LOG=file] /D=<dir>");
                return 2;
            }
            void Log(string line) { if (log != null) File.AppendAllText(log, "setup: " + line + Environment.NewLine); }

            try
            {
                Log($"install to {root} (desktop={Option(args, "/DESKTOP=")}, quicklaunch={Option(args, "/QUICKLAUNCH=")}, eula={Option(args, "/EULA=")})");
                Directory.CreateDirectory(root);
                long need = long.Parse(Get("InstallSizeBytes", "0"));
                if (new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))).AvailableFreeSpace < need)
                {
                    Log("not enough space on the drive");
                    return 2;
                }
                // The stand-in launcher and the uninstaller are copies of this exe with its data.
                File.Copy(self, Path.Combine(root, launcherExe), true);
                File.Copy(self, Path.Combine(root, "uninst.exe"), true);
                using (var k = Registry.CurrentUser.CreateSubKey(key))
                {
                    k.SetValue("DisplayName", Get("UiDisplayName", Get("ProductName", launcherExe)));
                    k.SetValue("DisplayVersion", Get("Version", "1.0.0"));
                    k.SetValue("InstallLocation", root);
                    k.SetValue("UninstallString", "\"" + Path.Combine(root, "uninst.exe") + "\"");
                }
                Log("done");
                return 0;
            }
            catch (Exception ex)
            {
                Log("aborted: " + ex.Message);
                return 2;
            }
        }

        private static int Uninstall(string dir, string launcherExe, string key, bool keepData)
        {
            foreach (string name in new[] { launcherExe, "uninst.exe" })
            {
                try { File.Delete(Path.Combine(dir, name)); } catch { /* uninst.exe may still be running */ }
            }
            if (!keepData)
                Registry.CurrentUser.DeleteSubKeyTree(key, false);
            return 0;
        }

        /// <summary>Value of "/NAME=value" (NSIS's GetOptions).</summary>
        private static string? Option(string[] args, string prefix)
        {
            foreach (string a in args)
                if (a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return a.Substring(prefix.Length);
            return null;
        }

        /// <summary>"/D=" and "_?=" come last and unquoted, so the value runs to the end of the line.</summary>
        private static string? Rest(string[] args, string prefix)
        {
            int i = Array.FindIndex(args, a => a.StartsWith(prefix, StringComparison.Ordinal));
            return i < 0 ? null : string.Join(" ", args, i, args.Length - i).Substring(prefix.Length);
        }
    }
}
