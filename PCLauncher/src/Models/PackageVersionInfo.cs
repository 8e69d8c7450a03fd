/*
 * Records the installed game package: version text, numeric code, package hash and install time.
 */
using System;

namespace PCLauncher.Models
{
    /// <summary>InstallRoot\package_version.json：本地已装游戏包的版本记录。</summary>
    public class PackageVersionInfo
    {
        public string Version { get; set; } = "";
        /// <summary>0 或以下 = 没有版本基线。</summary>
        public int VersionCode { get; set; }
        public string PackageSha256 { get; set; } = "";
        /// <summary>
        /// This stays at the DateTimeOffset default when nothing set it, as in the not-installed
        /// record.
        /// </summary>
        public DateTimeOffset InstalledAt { get; set; }

        /// <summary>未安装时的占位记录（每次新建，调用方可放心修改）。</summary>
        public static PackageVersionInfo NotInstalled => new PackageVersionInfo { Version = "未安装" };
    }
}
