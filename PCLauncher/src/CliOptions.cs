/*
 * Turns command-line arguments into launcher options. Each argument is split at its first '='; the
 * name part is trimmed and lowercased, and the rest is trimmed and kept as the value. Names that
 * are not listed are skipped. A repeated argument just sets the same property again, so the last
 * one wins.
 */
namespace PCLauncher
{
    /// <summary>
    /// 启动参数：--minimized --skip-update --repair --qa --install-root=PATH，
    /// 以及自更新脚本使用的 --self-update-verify --self-update-expect=N。
    /// 不认识的参数忽略（--check-self-update 只由 LauncherSelfUpdater 在重启参数里剥掉）。
    /// </summary>
    public sealed class CliOptions
    {
        public bool Minimized { get; private set; }
        public bool SkipUpdate { get; private set; }
        public bool Repair { get; private set; }
        public bool UseQaTrack { get; private set; }
        public string? InstallRootOverride { get; private set; }
        public bool SelfUpdateVerify { get; private set; }
        /// <summary>null = 未给或不是数字（此时校验不通过）。</summary>
        public int? SelfUpdateExpect { get; private set; }

        public static CliOptions Parse(string[] args)
        {
            var o = new CliOptions();
            foreach (var a in args)
            {
                int eq = a.IndexOf('=');
                // Matching ignores case and outer spaces: "--Install-Root= D:\Games " gives the
                // name "--install-root" and the value "D:\Games". A flag written with a value,
                // such as "--minimized=false", still sets the flag to true, because only the name
                // is checked.
                string name = (eq < 0 ? a : a.Substring(0, eq)).Trim().ToLowerInvariant();
                string value = eq < 0 ? "" : a.Substring(eq + 1).Trim();
                switch (name)
                {
                    case "--minimized": o.Minimized = true; break;
                    case "--skip-update": o.SkipUpdate = true; break;
                    case "--repair": o.Repair = true; break;
                    case "--qa": o.UseQaTrack = true; break;
                    // A blank value clears any earlier override back to null, so "--install-root="
                    // means no override.
                    case "--install-root": o.InstallRootOverride = value.Length > 0 ? value : null; break;
                    case "--self-update-verify": o.SelfUpdateVerify = true; break;
                    // A value that does not parse as an int, such as "abc" or an empty one, sets
                    // null, and null fails verification.
                    case "--self-update-expect": o.SelfUpdateExpect = int.TryParse(value, out var n) ? n : null; break;
                }
            }
            return o;
        }
    }
}
