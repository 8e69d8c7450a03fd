/*
 * Finds a Unity game executable (an X.exe with a sibling X_Data folder) under an install root, and
 * converts between install roots, folder-dialog selections and exe paths relative to the root.
 * Most path handling goes through Normalize, which makes a path absolute and strips trailing
 * separators except on drive roots. This lets results match through SamePath without regard to
 * case. FindRelative relies on FindAbsolute returning a path that starts with the normalized root.
 * The remaining helpers check drive roots, drive readiness, the nearest existing folder and
 * whether a long root needs a warning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using PCLauncher.Models;

namespace PCLauncher.Services
{
    /// <summary>
    /// 定位游戏主程序与安装根目录。游戏是 Unity 程序：X.exe 旁有 X_Data 目录。
    /// 安装根即游戏目录，通常是 &lt;启动器目录&gt;\&lt;GameDir&gt;（默认 Game）；ResolveBrowseRoot 与 GameDirFullPath 互逆。
    /// </summary>
    public static class GameExeResolver
    {
        /// <summary>超过此长度且系统未开长路径时提示（游戏内部还有较深的子路径）。</summary>
        private const int LongRootWarnLength = 100;

        /// <summary>安装根顶层属于启动器自己的条目：不备份、不覆盖、不迁移、不在其中找游戏。</summary>
        private static readonly HashSet<string> ReservedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "package_version.json", "game_runtime_config.json", "backup", "_download", "Game_staging", "_update",
            "_prereq", "_state", "logs", "cache", "Skins", "launcher_config.json", "user_config.json",
            "launcher_manifest.json", "self_update_guard.txt", "install_param.json", "uninst.exe", "UninstAssets",
            "PCLauncher.exe", "PCLauncher.exe.config", "PCLauncher.pdb", "Assets",
            // 构建放在 exe 旁的依赖
            "Microsoft.Bcl.AsyncInterfaces.dll", "System.Buffers.dll", "System.Memory.dll", "System.Numerics.Vectors.dll",
            "System.Runtime.CompilerServices.Unsafe.dll", "System.Text.Encodings.Web.dll", "System.Text.Json.dll",
            "System.Threading.Tasks.Extensions.dll", "System.ValueTuple.dll",
        };

        /// <summary>
        /// A null config or a blank GameDir gives "Game"; otherwise the value is trimmed, so " Data
        /// " becomes "Data".
        /// </summary>
        public static string GetGameDir(LauncherConfig cfg) =>
            string.IsNullOrWhiteSpace(cfg?.GameDir) ? "Game" : cfg.GameDir.Trim();

        /// <summary>
        /// Matches a single top-level entry name without regard to case, so "LOGS" is reserved; a
        /// full path never matches.
        /// </summary>
        public static bool IsReservedInstallName(string name) => !string.IsNullOrEmpty(name) && ReservedNames.Contains(name);

        /// <summary>root 下（含 GameDir 子目录，深度 4 以内）的游戏主程序绝对路径；没有则 null。</summary>
        public static string FindAbsolute(string root, LauncherConfig cfg)
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return null;
            // Searches the root itself at depth 0 and up to four nested directory levels below it.
            return FindUnityGameInTree(Normalize(root), 4);
        }

        /// <summary>相对 root 的主程序路径；没有则 null。</summary>
        public static string FindRelative(string root, LauncherConfig cfg)
        {
            string exe = FindAbsolute(root, cfg);
            if (exe == null) return null;
            // Cuts off the normalized root prefix and any leading separators: root D:\Games\Game
            // with exe D:\Games\Game\Bin\X.exe gives Bin\X.exe.
            return exe.Substring(Normalize(root).Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// 逐层（浅的优先）找 X.exe + X_Data 的 Unity 主程序；不进启动器保留目录。
        /// 同层有多个时取名字排序第一个。
        /// </summary>
        public static string FindUnityGameInTree(string root, int maxDepth)
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return null;
            // Breadth-first search: each pass scans one level and collects its subdirectories into
            // next, so a shallower exe always wins over a deeper one.
            var level = new List<string> { root };
            // Depth 0 is the root, so maxDepth 4 covers the root plus four nested levels; the loop
            // also stops early once a level has no subdirectories.
            for (int depth = 0; depth <= maxDepth && level.Count > 0; depth++)
            {
                var next = new List<string>();
                foreach (string dir in level)
                {
                    // A directory that throws, for example on access denied, is skipped together
                    // with its whole subtree, and the rest of the level is still scanned.
                    try
                    {
                        // An exe qualifies only if a folder named after its base name plus "_Data"
                        // sits beside it; the case-insensitive sort picks A.exe over B.exe.
                        string exe = Directory.GetFiles(dir, "*.exe")
                            .Where(f => Directory.Exists(Path.Combine(dir, Path.GetFileNameWithoutExtension(f) + "_Data")))
                            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                            .FirstOrDefault();
                        // Returning here ends the whole search, so within a level the first
                        // directory in list order that has a match decides the result.
                        if (exe != null) return exe;
                        // Skips reserved launcher folders and every *_Data folder, which belongs
                        // to an exe that has already been checked.
                        next.AddRange(Directory.GetDirectories(dir)
                            .Where(d => !IsReservedInstallName(Path.GetFileName(d)) && !d.EndsWith("_Data", StringComparison.OrdinalIgnoreCase)));
                    }
                    catch { /* 无权限的目录跳过 */ }
                }
                level = next;
            }
            return null;
        }

        /// <summary>由主程序位置得到安装根：主程序所在目录（更新直接覆盖在这里）。</summary>
        public static string InstallRootFromExe(string exePath, LauncherConfig cfg) =>
            Normalize(Path.GetDirectoryName(Path.GetFullPath(exePath)));

        /// <summary>玩家在对话框里选的目录 → 安装根：末段不是 GameDir 时在其下补上 GameDir；无法解析的路径给 ""。</summary>
        public static string ResolveBrowseRoot(string selected, LauncherConfig cfg)
        {
            if (string.IsNullOrWhiteSpace(selected)) return "";
            string full;
            // Normalize can throw on malformed paths, and such input gives "".
            try { full = Normalize(selected); }
            catch { return ""; }
            // If the last segment already equals GameDir (ignoring case), the selection is itself
            // the root; otherwise GameDir is appended, so D:\Games becomes D:\Games\Game.
            return string.Equals(Path.GetFileName(full), GetGameDir(cfg), StringComparison.OrdinalIgnoreCase)
                ? full
                : Path.Combine(full, GetGameDir(cfg));
        }

        /// <summary>安装根对应的游戏目录全路径（游戏就装在安装根里）；再经 ResolveBrowseRoot 得回同一安装根。</summary>
        public static string GameDirFullPath(string root, LauncherConfig cfg) =>
            string.IsNullOrWhiteSpace(root) ? "" : Normalize(root);

        public static bool IsDriveRoot(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            try
            {
                string full = Path.GetFullPath(path);
                // True only when the path is its own root, for example D:\ but not D:\Games; an
                // invalid path gives false.
                return string.Equals(Normalize(full), Normalize(Path.GetPathRoot(full)), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        public static bool IsDriveReady(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            // Reports whether the drive that holds the path is ready, so an empty removable drive
            // gives false; any exception also gives false.
            try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))).IsReady; }
            catch { return false; }
        }

        /// <summary>path 自身或最近的已存在上级目录，作为文件夹对话框起点；都不存在时 ""。</summary>
        public static string ExistingBrowseStart(string path)
        {
            try
            {
                // Walks upward through GetDirectoryName until it returns null past the root: for
                // D:\Games\New\Game where only D:\Games exists, the result is D:\Games.
                for (string p = string.IsNullOrWhiteSpace(path) ? null : Path.GetFullPath(path); !string.IsNullOrEmpty(p); p = Path.GetDirectoryName(p))
                    if (Directory.Exists(p)) return p;
            }
            catch { }
            return "";
        }

        /// <summary>路径较长且系统未开启长路径支持。</summary>
        public static bool IsInstallRootTooLong(string root)
        {
            // Roots of 100 characters or fewer never trigger the warning.
            if (string.IsNullOrEmpty(root) || root.Length <= LongRootWarnLength) return false;
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\FileSystem");
                // Warns unless LongPathsEnabled is an int equal to 1; a missing key, a missing
                // value or a read error counts as disabled.
                return !(key?.GetValue("LongPathsEnabled") is int v && v == 1);
            }
            catch { return true; }
        }

        public static bool SamePath(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
            // Both sides are normalized first, so D:\Game\ and d:\game match; blank or invalid
            // input gives false.
            try { return string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        // 全路径、去掉末尾分隔符（盘符根保留 "D:\"）
        private static string Normalize(string path)
        {
            string full = Path.GetFullPath(path);
            string trimmed = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Trimming "D:\" would leave "D:", which means the current directory on D, so drive
            // roots keep their full form.
            return trimmed.Length == 0 || trimmed.EndsWith(":") ? full : trimmed;
        }
    }
}
