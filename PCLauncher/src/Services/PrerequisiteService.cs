/*
 * Checks each configured runtime prerequisite in order and installs any that is missing. Detection
 * uses a marker file or a registry value. A missing item is confirmed with the user unless it is
 * marked silent. The installer comes from a bundled path, or else from a download cached under
 * _prereq next to the executable. It is then run and awaited, with one elevated retry on an access
 * error. Only required prerequisites that could not be installed or were declined come back to the
 * caller; optional failures are just logged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using PCLauncher.Localization;
using PCLauncher.Models;
using PCLauncher.Views;

namespace PCLauncher.Services
{
    public sealed class PrerequisiteService
    {
        private readonly HttpClient _http;

        public PrerequisiteService(HttpClient http)
        {
            _http = http;
        }

        /// <summary>
        /// Returns only the required prerequisites that ended up missing, so an empty list means
        /// the caller may proceed. A null or empty input also yields an empty list. Cancellation is
        /// checked before each item, and it also propagates out of InstallAsync.
        /// </summary>
        public async Task<List<Result>> EnsureAsync(List<Prerequisite> prereqs, IProgress<string> status, CancellationToken ct)
        {
            var failed = new List<Result>();
            if (prereqs == null || prereqs.Count == 0)
                return failed;

            foreach (var p in prereqs)
            {
                ct.ThrowIfCancellationRequested();

                if (IsInstalled(p))
                {
                    status?.Report(I18n.Get("Prereq_Ready", p.Name));
                    Logger.Info($"前置依赖已满足: {p.Name}");
                    continue;
                }

                // 未安装 → 弹窗询问
                if (!p.Silent && !PromptWindow.Confirm(I18n.Get("Msg_PrereqAskTitle"), I18n.Get("Msg_PrereqAskBody", p.Name)))
                {
                    // A declined optional prerequisite is dropped with no record. Silent items
                    // never reach the prompt and go straight to installation.
                    if (p.Required)
                    {
                        failed.Add(new Result { Def = p, Installed = false, Required = true, Message = I18n.Get("Msg_PrereqSkip") });
                        Logger.Warn($"用户跳过必需运行库: {p.Name}");
                    }
                    continue;
                }

                status?.Report(I18n.Get("Prereq_Installing", p.Name));
                Logger.Info($"开始安装运行库: {p.Name}");

                // exitCode is -1 when no installer could be resolved and -2 when launching threw;
                // otherwise it is the installer's own exit code.
                var (ok, exitCode) = await InstallAsync(p, ct);
                // A non-zero exit still counts as success when detection now passes, so the check
                // is repeated after installation.
                if (ok || IsInstalled(p))
                {
                    status?.Report(I18n.Get("Prereq_Done", p.Name));
                    Logger.Info($"运行库安装成功: {p.Name}");
                }
                else
                {
                    if (p.Required)
                    {
                        failed.Add(new Result
                        {
                            Def = p,
                            Installed = false,
                            Required = true,
                            Message = $"安装失败(退出码 {exitCode})"
                        });
                        Logger.Error($"必需运行库安装失败: {p.Name} 退出码={exitCode}");
                    }
                    else
                    {
                        Logger.Warn($"可选运行库安装失败(已忽略): {p.Name}");
                    }
                }
            }

            return failed;
        }

        // ─── 检测 ───

        private bool IsInstalled(Prerequisite p)
        {
            // The marker file wins outright; the registry is consulted only when the file is
            // absent or unset.
            if (!string.IsNullOrWhiteSpace(p.DetectFile) && File.Exists(p.DetectFile))
                return true;

            if (!string.IsNullOrWhiteSpace(p.DetectRegistryKey))
            {
                try
                {
                    // .NET Framework 使用 "HKEY_LOCAL_MACHINE\..." 形式
                    var key = NormalizeRegRoot(p.DetectRegistryKey);
                    // Registry.GetValue only accepts full root names such as HKEY_LOCAL_MACHINE,
                    // hence the normalisation first.
                    var v = Registry.GetValue(key, p.DetectRegistryValue, null);
                    // Only a DWORD equal to 1 or a non-blank string counts as installed. A DWORD
                    // of 0, other value types, or a missing value all mean not installed.
                    if (v is int i && i == 1) return true;
                    if (v is string s && !string.IsNullOrWhiteSpace(s)) return true;
                }
                catch (Exception ex)
                {
                    // Any registry exception is logged and treated as not installed, so
                    // installation will be attempted.
                    Logger.Warn($"注册表检测失败 {p.DetectRegistryKey}: {ex.Message}");
                }
            }

            return false;
        }

        /// <summary>
        /// Expands the short HKLM\ and HKCU\ prefixes; Substring(5) drops the five characters of
        /// the prefix. For example, HKLM\SOFTWARE\X becomes HKEY_LOCAL_MACHINE\SOFTWARE\X. Any
        /// other root is returned as given.
        /// </summary>
        private static string NormalizeRegRoot(string key)
        {
            if (key.StartsWith("HKLM\\", StringComparison.OrdinalIgnoreCase))
                return "HKEY_LOCAL_MACHINE\\" + key.Substring(5);
            if (key.StartsWith("HKCU\\", StringComparison.OrdinalIgnoreCase))
                return "HKEY_CURRENT_USER\\" + key.Substring(5);
            return key;
        }

        // ─── 安装 ───

        private async Task<(bool ok, int exitCode)> InstallAsync(Prerequisite p, CancellationToken ct)
        {
            // Resolving may download the installer, so this can take a while and honours
            // cancellation.
            var installer = await ResolveInstallerAsync(p, ct);
            if (installer == null)
            {
                Logger.Error($"找不到运行库安装包: {p.Name} (path={p.InstallerPath}, url={p.InstallerUrl})");
                return (false, -1);
            }

            try
            {
                // UseShellExecute must stay true, because the runas verb used for the retry below
                // only takes effect through the shell.
                var psi = new ProcessStartInfo(installer, p.InstallArgs)
                {
                    UseShellExecute = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                using var proc = Process.Start(psi) ?? throw new InvalidOperationException("无法启动安装程序");

                try
                {
                    await WaitExitAsync(proc, ct);
                }
                catch (OperationCanceledException)
                {
                    // On cancellation the installer is killed if still running before the
                    // exception is rethrown; kill failures are ignored.
                    try { if (!proc.HasExited) proc.Kill(); } catch { }
                    throw;
                }

                // The elevated retry happens at most once, because the verb check stops a second
                // runas launch.
                if ((proc.ExitCode == 740 || proc.ExitCode == 5) && psi.Verb != "runas") // 740 = 需要提权, 5 = 拒绝访问
                {
                    Logger.Warn($"运行库安装需要管理员权限，尝试提权: {p.Name}");
                    psi.Verb = "runas";
                    using var proc2 = Process.Start(psi) ?? throw new InvalidOperationException("提权启动失败");
                    try
                    {
                        await WaitExitAsync(proc2, ct);
                    }
                    catch (OperationCanceledException)
                    {
                        try { if (!proc2.HasExited) proc2.Kill(); } catch { }
                        throw;
                    }
                    return (proc2.ExitCode == 0, proc2.ExitCode);
                }

                return (proc.ExitCode == 0, proc.ExitCode);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown here so the general handler below does not turn it into
                // a -2 failure.
                throw;
            }
            catch (Exception ex)
            {
                Logger.Error($"运行库安装异常: {p.Name}", ex);
                return (false, -2);
            }
        }

        /// <summary>
        /// Polls every 200 ms rather than blocking. Task.Delay with the token throws on
        /// cancellation, which the caller uses to kill the process.
        /// </summary>
        private static async Task WaitExitAsync(Process proc, CancellationToken ct)
        {
            while (!proc.HasExited)
            {
                ct.ThrowIfCancellationRequested();
                await Task.Delay(200, ct);
            }
        }

        /// <summary>
        /// Returns a full installer path, or null when neither the local path nor the URL produces
        /// a file. Download errors other than cancellation are logged and give null.
        /// </summary>
        private async Task<string> ResolveInstallerAsync(Prerequisite p, CancellationToken ct)
        {
            // 1) 本地路径优先(相对 EXE 目录)
            if (!string.IsNullOrWhiteSpace(p.InstallerPath))
            {
                // The path is relative to the executable's directory, with forward slashes
                // converted; for example, redist/vc.exe becomes BaseDirectory\redist\vc.exe.
                // Path.Combine returns a rooted InstallerPath unchanged.
                var local = Path.Combine(AppContext.BaseDirectory,
                    p.InstallerPath.Replace('/', Path.DirectorySeparatorChar));
                if (File.Exists(local)) return local;
            }

            // 2) URL 并下载到 _prereq/
            if (!string.IsNullOrWhiteSpace(p.InstallerUrl))
            {
                try
                {
                    var cacheDir = Path.Combine(AppContext.BaseDirectory, "_prereq");
                    Directory.CreateDirectory(cacheDir);
                    // The cache name is the last segment of the URL path; a query string does not
                    // take part.
                    var fileName = Path.GetFileName(new Uri(p.InstallerUrl).LocalPath);
                    var dest = Path.Combine(cacheDir, fileName);
                    var tmp = dest + ".tmp";

                    if (File.Exists(dest))
                    {
                        // A cached installer is reused only if it is at least 4096 bytes and
                        // matches the server's Content-Length when one is reported.
                        var localLen = new FileInfo(dest).Length;
                        // 异常小的残缺版不用
                        if (localLen < 4096)
                        {
                            Logger.Warn($"运行库安装包过小，重新下载: {dest}");
                            try { File.Delete(dest); } catch { }
                        }
                        else
                        {
                        // A failed HEAD request keeps the cached file, so an offline machine can
                        // still install from cache.
                        try
                        {
                            using var head = new HttpRequestMessage(HttpMethod.Head, p.InstallerUrl);
                            using var r = await _http.SendAsync(head, ct);
                            if (r.IsSuccessStatusCode)
                            {
                                var expected = r.Content.Headers.ContentLength;
                                if (expected.HasValue && expected.Value > 0 && expected.Value != localLen)
                                {
                                    Logger.Warn($"运行库安装包大小不符 local={localLen} remote={expected.Value}，重新下载");
                                    try { File.Delete(dest); } catch { }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Warn($"运行库安装包 HEAD 校验失败，沿用本地: {ex.Message}");
                        }
                        }
                    }

                    if (!File.Exists(dest))
                    {
                        Logger.Info($"下载运行库安装包: {p.InstallerUrl}");
                        // Downloading goes to a .tmp file first, so an interrupted transfer never
                        // leaves a partial file under the final name.
                        try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }

                        using var resp = await _http.GetAsync(p.InstallerUrl, HttpCompletionOption.ResponseHeadersRead, ct);
                        resp.EnsureSuccessStatusCode();
                        var expected = resp.Content.Headers.ContentLength;
                        using var src = await resp.Content.ReadAsStreamAsync();
                        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            await src.CopyToAsync(fs, 81920, ct);
                        }

                        var actual = new FileInfo(tmp).Length;
                        // For example, if the header promised 2,000,000 bytes and 1,500,000
                        // arrived, the temp file is deleted and the IOException is logged below,
                        // so the method returns null. Files under 4096 bytes are rejected even
                        // without a length header.
                        if (actual < 4096 || (expected.HasValue && expected.Value > 0 && actual != expected.Value))
                        {
                            try { File.Delete(tmp); } catch { }
                            throw new IOException($"运行库安装包不完整: {actual} 字节");
                        }

                        // The move happens only after the size checks pass.
                        if (File.Exists(dest)) File.Delete(dest);
                        File.Move(tmp, dest);
                    }
                    return dest;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Logger.Error($"下载运行库安装包失败: {p.InstallerUrl}", ex);
                }
            }

            return null;
        }

        /// <summary>
        /// One entry per prerequisite that still needs attention. EnsureAsync fills Def, Installed,
        /// Required and Message.
        /// </summary>
        public sealed class Result
        {
            public Prerequisite Def { get; set; } = new();
            public bool Installed { get; set; }
            public bool Required { get; set; }
            public bool InstalledNow { get; set; }
            public string Message { get; set; } = "";
        }
    }
}
