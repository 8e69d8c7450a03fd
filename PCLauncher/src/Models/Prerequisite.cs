/*
 * Describes one runtime dependency: whether to install it without asking, and whether a missing
 * one blocks the game. It also gives the file or registry value whose presence shows it is
 * installed, and a bundled installer path or download address with its arguments.
 */
namespace PCLauncher.Models
{
    /// <summary>一项运行库（launcher_config.json 的 Prerequisites）：怎么检测、从哪装。</summary>
    public class Prerequisite
    {
        public string Name { get; set; } = "";
        /// <summary>true = 不询问直接安装。</summary>
        public bool Silent { get; set; }
        /// <summary>缺了就不能启动游戏。</summary>
        public bool Required { get; set; }
        /// <summary>存在即视为已装（绝对路径）。</summary>
        public string? DetectFile { get; set; }
        /// <summary>如 HKLM\SOFTWARE\...。</summary>
        public string? DetectRegistryKey { get; set; }
        /// <summary>值名；空 = 默认值。</summary>
        public string? DetectRegistryValue { get; set; }
        /// <summary>相对启动器目录的安装包。</summary>
        public string? InstallerPath { get; set; }
        public string? InstallerUrl { get; set; }
        public string? InstallArgs { get; set; }
    }
}
