/*
 * Manages a per-user Windows Run registry entry that starts the current executable with
 * --minimized at logon. The value name comes from the configured install folder, so separate
 * installs and QA builds each get their own entry, and an older fixed name is still recognized.
 * IsEnabled and SetEnabled open the Run key under HKCU, read entries through ReadCommand and
 * compare them with the running exe through PointsTo. Failures are swallowed: IsEnabled reports
 * false and SetEnabled only logs a warning.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace PCLauncher.Services
{
    internal static class AutoStartService
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string LegacyValueName = "LP_Launcher";

        /// <summary>
        /// Falls back to App.CurrentConfig when no config is passed. Example: folder "Game" with
        /// UseQaTrack gives "LP_Launcher_Game_qa", "Game_qa" is not suffixed a second time, and an
        /// empty or whitespace folder gives the legacy name.
        /// </summary>
        internal static string ValueName(PCLauncher.Models.LauncherConfig cfg = null)
        {
            if (cfg == null) cfg = App.CurrentConfig;
            var folder = (cfg.ResolvedInstallFolderName ?? "").Trim();
            if (string.IsNullOrEmpty(folder)) return LegacyValueName;
            if (cfg.UseQaTrack && !folder.EndsWith("_qa", System.StringComparison.OrdinalIgnoreCase))
                folder += "_qa";
            return "LP_Launcher_" + folder;
        }

        public static bool IsEnabled()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
                {
                    if (key == null) return false;
                    var exe = CurrentExe();

                    // The folder-specific name is checked first. The legacy value only counts if
                    // it launches this same exe, so an entry left by another install is not
                    // reported as enabled.
                    var newV = ReadCommand(key, ValueName());
                    if (newV != null && PointsTo(newV, exe)) return true;

                    var legacy = ReadCommand(key, LegacyValueName);
                    return legacy != null && PointsTo(legacy, exe);
                }
            }
            catch
            {
                return false;
            }
        }

        public static void SetEnabled(bool enabled)
        {
            try
            {
                // CreateSubKey is the fallback when the Run key cannot be opened for writing.
                using (var key = Registry.CurrentUser.OpenSubKey(RunKey, true)
                                 ?? Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (key == null) return;
                    var exe = CurrentExe();
                    var valueName = ValueName();
                    if (enabled)
                    {
                        if (string.IsNullOrWhiteSpace(exe)) return;
                        // The path is quoted so that spaces survive. PointsTo relies on the quote
                        // followed by " --" to split the path back out.
                        key.SetValue(valueName, $"\"{exe}\" --minimized");
                        // When enabling under a folder-specific name, a legacy entry for the same
                        // exe is removed so the program is not started twice at logon.
                        if (!string.Equals(valueName, LegacyValueName, System.StringComparison.OrdinalIgnoreCase))
                        {
                            var legacy = ReadCommand(key, LegacyValueName);
                            if (legacy != null && PointsTo(legacy, exe))
                                key.DeleteValue(LegacyValueName, false);
                        }
                    }
                    else
                    {
                        // Passing false means no exception is thrown when the value is absent.
                        key.DeleteValue(valueName, false);
                        var legacy = ReadCommand(key, LegacyValueName);
                        if (legacy != null && PointsTo(legacy, exe))
                            key.DeleteValue(LegacyValueName, false);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Logger.Warn("设置开机启动失败: " + ex.Message);
            }
        }

        private static string CurrentExe()
        {
            // MainModule can be null, in which case the executing assembly's location is used.
            return Process.GetCurrentProcess().MainModule?.FileName
                   ?? System.Reflection.Assembly.GetExecutingAssembly().Location;
        }

        private static string ReadCommand(RegistryKey key, string name)
        {
            return key.GetValue(name) as string;
        }

        private static bool PointsTo(string command, string exe)
        {
            if (string.IsNullOrWhiteSpace(command) || string.IsNullOrWhiteSpace(exe)) return false;
            // Example: "\"C:\\A\\L.exe\" --minimized" trims to "C:\\A\\L.exe\" --minimized". The
            // search finds "\" --" right after the path, which leaves "C:\\A\\L.exe". Unquoted
            // commands fall back to the first " --".
            var trimmed = command.Trim().Trim('"');
            var argsStart = trimmed.IndexOf("\" --", System.StringComparison.OrdinalIgnoreCase);
            if (argsStart < 0) argsStart = trimmed.IndexOf(" --", System.StringComparison.Ordinal);
            var exePart = (argsStart >= 0 ? trimmed.Substring(0, argsStart) : trimmed).Trim().Trim('"');
            try
            {
                // Both sides are normalized by GetFullPath and compared case-insensitively. An
                // invalid path makes GetFullPath throw, and that counts as no match.
                return string.Equals(Path.GetFullPath(exePart), Path.GetFullPath(exe),
                    System.StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
    }
}
