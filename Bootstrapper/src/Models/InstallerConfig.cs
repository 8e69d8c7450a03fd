/*
 * Carries the installer settings decoded from the embedded JSON. App fills AgreementUrl and
 * PrivacyUrl afterwards when they are empty, and MainWindow passes the object to
 * InstallerViewModel.
 */
using System.Web.Script.Serialization;

namespace Bootstrapper.Models
{
    /// <summary>安装器配置：打包时加密为 installer_config.enc 嵌入本程序。</summary>
    public class InstallerConfig
    {
        public string ProductName { get; set; } = "";
        public string? UiDisplayName { get; set; }
        /// <summary>HKCU\...\Uninstall 下的键名，与启动器的 AutoStartService.ValueName 相同。</summary>
        public string? UninstallKey { get; set; }
        /// <summary>启动器 exe 名（不含 .exe）。</summary>
        public string? LauncherExeName { get; set; }
        public string? InstallFolderName { get; set; }
        public string? DefaultInstallDir { get; set; }
        /// <summary>
        /// RequiredDiskSpaceMB is in megabytes, while InstallSizeBytes is in bytes. JSON without
        /// these keys leaves both at 0.
        /// </summary>
        public long RequiredDiskSpaceMB { get; set; }
        public long InstallSizeBytes { get; set; }
        public string? AgreementUrl { get; set; }
        public string? PrivacyUrl { get; set; }
        public bool IsUninstallMode { get; set; }

        // Names match case-insensitively; malformed JSON throws.
        public static InstallerConfig? FromJson(string json)
        {
            // Keys absent from the JSON keep the defaults above, so ProductName stays "" and not
            // null.
            return new JavaScriptSerializer().Deserialize<InstallerConfig>(json);
        }
    }
}
