/*
 * Prepares and starts the setup window. It verifies and parses the embedded configuration,
 * extracts the embedded setup program to a temporary path held in SetupExePath, and fills in
 * missing agreement and privacy links from a sidecar text file. It then opens MainWindow bound to
 * that configuration. Any failure before the window exists shows a message and ends the process
 * with exit code 1. With "-auto" as the first argument and not in uninstall mode, it runs an
 * unattended install and exits with the setup's exit code. The extracted setup and its folder are
 * deleted when the installer exits.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Bootstrapper.Models;
using Bootstrapper.Services;
using Bootstrapper.Services.EmbeddedSetup;

namespace Bootstrapper
{
    public partial class App : Application
    {
        /// <summary>解压出来的 NSIS 安装器落地路径；程序退出时在 OnExit 中连同其临时目录删除。</summary>
        public static string SetupExePath { get; private set; } = string.Empty;

        protected override async void OnStartup(StartupEventArgs e)
        {
            // Both handlers are attached before any extraction work, so an unexpected exception
            // during startup is still shown to the user. They only display the message and do not
            // mark it handled.
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // A null or empty result is treated as failed verification, and the app stops before
            // anything is unpacked.
            string? configJson = ConfigExtractor.ExtractAndVerify("installer_config.enc");
            if (string.IsNullOrEmpty(configJson))
            {
                MessageBox.Show("Installer configuration is corrupted or tampered.\n\n安装包配置已损坏或被修改。",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Environment.Exit(1);
                return;
            }

            InstallerConfig config;
            try
            {
                config = InstallerConfig.FromJson(configJson)!;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to parse installer config: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Environment.Exit(1);
                return;
            }

            // Unpacking has two stages: the embedded payload is written to a temp file, and
            // EncryptedPackage then extracts the setup program from that file.
            string? payloadEncPath = EmbeddedPayload.ExtractToTemp();
            if (string.IsNullOrEmpty(payloadEncPath))
            {
                MessageBox.Show("Installer payload is missing.\n\n安装包负载缺失。", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Environment.Exit(1);
                return;
            }

            try
            {
                SetupExePath = EncryptedPackage.ExtractToTemp(payloadEncPath);
                // The intermediate file is no longer needed once the setup program has been
                // extracted. A failed delete is ignored so that startup continues.
                try { File.Delete(payloadEncPath); } catch { /* 清理失败不阻断启动 */ }
            }
            catch (Exception ex)
            {
                TryDeleteFileQuietly(payloadEncPath);
                MessageBox.Show("Failed to extract installer payload.\n\n安装包负载解压失败。\n\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Environment.Exit(1);
                return;
            }

            // When either link is missing, both keys are read from installer_config.md beside the
            // executable. A value found there can replace a link that was already set.
            if (string.IsNullOrEmpty(config.AgreementUrl) || string.IsNullOrEmpty(config.PrivacyUrl))
            {
                try
                {
                    string mdPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installer_config.md");
                    if (File.Exists(mdPath))
                    {
                        foreach (var line in File.ReadAllLines(mdPath))
                        {
                            if (line.StartsWith("agreement_url=", StringComparison.OrdinalIgnoreCase))
                            {
                                // 14 and 12 are the lengths of the "agreement_url=" and
                                // "privacy_url=" prefixes. A blank value or "-" leaves the
                                // configured link unchanged.
                                string val = line.Substring(14).Trim();
                                if (!string.IsNullOrEmpty(val) && val != "-") config.AgreementUrl = val;
                            }
                            else if (line.StartsWith("privacy_url=", StringComparison.OrdinalIgnoreCase))
                            {
                                string val = line.Substring(12).Trim();
                                if (!string.IsNullOrEmpty(val) && val != "-") config.PrivacyUrl = val;
                            }
                        }
                    }
                }
                catch { }
            }

            base.OnStartup(e);
            // The window is created only after the configuration and the setup path are final,
            // because the view model reads both.
            MainWindow = new MainWindow(config);
            MainWindow.Show();

            // Uninstall mode ignores "-auto" and stays interactive.
            if (config.IsUninstallMode)
                return;

            if (e.Args.Length > 0 && e.Args[0] == "-auto")
            {
                if (MainWindow.DataContext is ViewModels.InstallerViewModel vm)
                {
                    // Awaits the unattended install. The setup's exit code becomes the process
                    // exit code.
                    int code = await vm.RunAutoAsync();
                    Current.Shutdown(code);
                }
                return;
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            DeleteUnpackedSetup();
            base.OnExit(e);
        }

        /// <summary>Every exit after unpacking, a crash included, removes the setup and the lp_setup_* folder it was unpacked into.</summary>
        private static void DeleteUnpackedSetup()
        {
            TryDeleteFileQuietly(SetupExePath);
            try { Directory.Delete(Path.GetDirectoryName(SetupExePath)); } catch { /* 未解压或仍被占用 */ }
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show("Unhandled error: " + e.Exception.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            MessageBox.Show("App error: " + e.ExceptionObject.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            if (e.IsTerminating) DeleteUnpackedSetup();
        }

        /// <summary>静默清理临时 NSIS 安装器，失败不抛出。</summary>
        public static void TryDeleteFileQuietly(string? path)
        {
            // Null or empty paths are ignored, so callers can pass SetupExePath before it has been
            // set.
            if (string.IsNullOrEmpty(path)) return;
            try { if (File.Exists(path)) File.Delete(path); } catch { /* 文件可能仍被进程占用，OS 会在下次清理时兜底删除 */ }
        }
    }
}
