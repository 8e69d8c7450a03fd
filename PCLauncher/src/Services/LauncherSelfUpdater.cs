/*
 * Updates the launcher itself: it fetches a remote manifest, compares integer version codes, and
 * on approval downloads the package or reuses a leftover one, checks its SHA256, extracts it with
 * a path check, backs up the current files and starts a hidden batch script. The script waits for
 * this process to exit, copies the payload over, deletes program files the package no longer has,
 * and starts the new exe with verify arguments. It then restarts normally or rolls back from the
 * backup. A guard file next to the exe counts attempts per target version; it is cleared when a
 * check finds the launcher current and blocks the third attempt for the same version. Callers
 * either use PeekAsync and then ApplyUpdateAsync, or use CheckAndApplyAsync, and must exit the
 * process once the result is Updated.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PCLauncher.Localization;
using PCLauncher.Models;

namespace PCLauncher.Services
{
    /// <summary>
    /// 启动器自更新。
    /// 流程：拉远端 launcher_version.json → 比 versionCode → 下载 Launcher_update.zip →
    ///       SHA256 校验 → 解压到临时目录 → 备份当前文件到 _update\backup → 起批处理脚本：
    ///       等本进程退出 → 覆盖 → 删残留的旧程序文件(孤儿) → 启动新版 → 校验通过则正常重启，
    ///       判定失败则回滚。
    /// 关键性质：永不删 Game\(游戏本体)。
    /// </summary>
    public sealed class LauncherSelfUpdater
    {
        /// <summary>
        /// The caller supplies this client and this class never disposes it; it serves both the
        /// manifest fetch and the package download.
        /// </summary>
        private readonly HttpClient _http;

        // 防"新版本本身有问题 → 无限自更新"死循环。
        // 文件放在 launcher.exe 旁，格式一行:"<目标VersionCode>|<已尝试次数>"。
        private const string GuardFileName = "self_update_guard.txt";

        public LauncherSelfUpdater(HttpClient http) => _http = http;

        /// <summary>
        /// 只查询、不下载、不写脚本:拿远端 manifest + 判断是否有新版。
        /// 有新版由调用方决定怎么弹窗，确认后再调 ApplyUpdateAsync 落地。
        /// </summary>
        public async Task<(bool Success, bool HasUpdate, LauncherSelfManifest? Manifest, string Message)> PeekAsync(
            LauncherConfig cfg, LauncherManifest local, CancellationToken ct)
        {
            try
            {
                var remote = await FetchManifestAsync(cfg.LauncherVersionManifestUrl, ct);
                // Only the integer codes are compared, never the display Version strings; equal
                // codes count as current, so local 12 against remote 12 means no update.
                if (local.VersionCode >= remote.Latest.VersionCode)
                {
                    // This is what resets the guard after a successful update: once the new build
                    // runs a check and finds itself current, its attempt count is deleted.
                    ClearLoopGuard(); // 已是最新版:清掉计数
                    return (true, false, remote, I18n.Get("SelfUpdate_UpToDate", local.Version));
                }
                return (true, true, remote, I18n.Get("SelfUpdate_Found", remote.Latest.Version));
            }
            catch (Exception ex)
            {
                Logger.Warn($"获取启动器更新清单失败: {ex.Message}");
                // Success false with a null manifest lets callers tell a failed fetch apart from
                // "no update".
                return (false, false, null, I18n.Get("SelfUpdate_NoManifest", ex.Message));
            }
        }

        /// <summary>仅"拿远端 manifest"：有新版时返回它，否则返回 null。</summary>
        public async Task<LauncherSelfManifest?> CheckForUpdateAsync(LauncherConfig cfg, LauncherManifest local, CancellationToken ct)
        {
            var p = await PeekAsync(cfg, local, ct);
            // Failures collapse into null here as well, so a failed fetch looks the same as having
            // no update.
            return p.HasUpdate ? p.Manifest : null;
        }

        /// <summary>
        /// 执行已确认的自更新:下载 → 校验 → 解压 → 备份 → 写应用脚本 → 调用方 Environment.Exit(0) 即生效。
        /// </summary>
        public async Task<(Status Result, string Message)> ApplyUpdateAsync(
            LauncherConfig cfg, LauncherSelfManifest remote, IProgress<string>? status, CancellationToken ct,
            IProgress<double>? percent = null)
        {
            status?.Report(I18n.Get("SelfUpdate_Found", remote.Latest.Version));

            // 死循环熔断:这个 versionCode 已经自更新过好几次还没生效(=新版有问题)
            if (IsLoopFused(remote.Latest.VersionCode))
                return (Status.Failed, I18n.Get("SelfUpdate_Loop"));

            // All working files live under _update beside the exe; that folder is excluded from
            // both the backup and the orphan deletion, and the script is written there too.
            string launcherDir = AppContext.BaseDirectory;
            string updateRoot = Path.Combine(launcherDir, "_update");
            string extractDir = Path.Combine(updateRoot, "payload");
            string backupDir = Path.Combine(updateRoot, "backup");
            string zipPath = Path.Combine(updateRoot, "Launcher_update.zip");

            try
            {
                // The attempt is recorded before anything is downloaded, so a failed download, a
                // bad hash or a cancel each still count; for example, a guard holding "57|2" blocks
                // target 57, while target 58 is allowed and rewrites the guard as "58|1".
                NoteLoopAttempt(remote.Latest.VersionCode);

                // Creating payload also creates _update, so the folder for zipPath exists before
                // the leftover check and the download.
                Directory.CreateDirectory(extractDir);

                // 上次自更新可能残留 _update\Launcher_update.zip —— 大小匹配时先做 SHA 校验复用，不匹配就清掉。
                bool skipDownload = false;
                if (File.Exists(zipPath))
                {
                    long leftover = new FileInfo(zipPath).Length;
                    long expect = remote.Latest.PackageSize;
                    // A leftover is reused only when the manifest gives a positive size that
                    // matches and a hash is present; with PackageSize 0, or when the size matches
                    // but the hash does not, the file is deleted and downloaded again.
                    if (expect > 0 && leftover == expect && !string.IsNullOrWhiteSpace(remote.Latest.PackageSha256))
                    {
                        status?.Report(I18n.Get("SelfUpdate_Verifying"));
                        if ((await ComputeSha256Async(zipPath, ct)).Equals(remote.Latest.PackageSha256, StringComparison.OrdinalIgnoreCase))
                        {
                            Logger.Info("自更新残留包校验通过，跳过下载");
                            percent?.Report(100);
                            skipDownload = true;
                        }
                    }
                    if (!skipDownload)
                    {
                        Logger.Warn($"清除自更新残留 {leftover} 字节（期望 {expect}）");
                        // A failed delete is only logged, and the download then targets the same
                        // path.
                        try { File.Delete(zipPath); } catch (Exception e) { Logger.Warn("删除残留失败: " + e.Message); }
                    }
                }

                if (!skipDownload)
                {
                    // 1) 下载自更新压缩包(进度回调把百分比上抛)
                    try
                    {
                        var dl = new PackageDownloader(_http);
                        // PackageSize is passed on as the expected length, and Progress<T> raises
                        // its callback on the synchronization context that was captured when it
                        // was built.
                        await dl.DownloadAsync(remote.Latest.PackageUrl, zipPath, new Progress<DownloadProgress>(p =>
                        {
                            status?.Report(I18n.Get("SelfUpdate_Download", p.Percent.ToString("F0")));
                            percent?.Report(p.Percent);
                        }), ct, remote.Latest.PackageSize);
                        percent?.Report(100);
                    }
                    catch (OperationCanceledException)
                    {
                        Logger.Info("启动器自更新被用户取消");
                        return (Status.UserCancelled, I18n.Get("SelfUpdate_Cancelled"));
                    }
                }

                // 2) SHA256 校验
                if (string.IsNullOrWhiteSpace(remote.Latest.PackageSha256))
                    return (Status.Failed, I18n.Get("SelfUpdate_ShaMissing"));
                status?.Report(I18n.Get("SelfUpdate_Verifying"));
                // The hash is checked on every path, so a reused leftover is hashed a second time;
                // the comparison ignores case because ComputeSha256Async gives lowercase hex.
                var sha = await ComputeSha256Async(zipPath, ct);
                if (!sha.Equals(remote.Latest.PackageSha256, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Error("启动器更新包 SHA256 校验失败", null);
                    return (Status.Failed, I18n.Get("SelfUpdate_ShaFail"));
                }

                // 3) 解压到临时目录(切断 Zip Slip)
                status?.Report(I18n.Get("SelfUpdate_Extracting"));
                await Task.Run(() =>
                {
                    // The payload folder is emptied first so that stale files from an earlier
                    // attempt are neither copied by xcopy nor counted as package files by
                    // BuildLeftoverDeleteLines.
                    if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true);
                    Directory.CreateDirectory(extractDir);
                    ExtractZipSafe(zipPath, extractDir);
                }, ct);

                // 4) 备份当前启动器文件(为回滚准备，失败也不阻断更新)
                status?.Report(I18n.Get("SelfUpdate_BackingUp"));
                try
                {
                    // If the backup fails partway, the script's rollback can restore only the
                    // files that reached backupDir.
                    await Task.Run(() => BackupCurrent(launcherDir, backupDir, cfg.GameDir, ct), ct);
                }
                catch (Exception bex) { Logger.Warn("自更新备份失败(继续更新): " + bex.Message); }

                // 5) 写应用脚本 —— 真正的覆盖在"退出之后"才做（脚本等本进程消失）
                status?.Report(I18n.Get("SelfUpdate_Updating"));
                // The script is started right away but loops until this pid is gone, so nothing is
                // replaced until the caller ends the process.
                WriteApplyScript(extractDir, launcherDir, backupDir, remote.Latest.VersionCode, GameExeResolver.GetGameDir(cfg));

                // 返回 Updated;调用方应 Environment.Exit(0)，由脚本接管覆盖并重启。
                return (Status.Updated, I18n.Get("SelfUpdate_Updating"));
            }
            catch (OperationCanceledException)
            {
                Logger.Info("启动器自更新被用户取消");
                return (Status.UserCancelled, I18n.Get("SelfUpdate_Cancelled"));
            }
            catch (Exception ex)
            {
                Logger.Error("启动器自更新失败", ex);
                return (Status.Failed, I18n.Get("SelfUpdate_Fail", ex.Message));
            }
        }

        /// <summary>
        /// 一站式入口(拉清单 + 可选确认回调 + 下载/校验/写脚本）。
        /// </summary>
        public async Task<(Status Result, string Message)> CheckAndApplyAsync(
            LauncherConfig cfg, LauncherManifest local, IProgress<string>? status, CancellationToken ct,
            Func<LauncherSelfManifest, bool>? confirm = null)
        {
            LauncherSelfManifest remote;
            // Unlike PeekAsync, this path leaves the guard file alone when the launcher is already
            // current.
            try { remote = await FetchManifestAsync(cfg.LauncherVersionManifestUrl, ct); }
            catch (Exception ex)
            {
                Logger.Warn("获取启动器更新清单失败: " + ex.Message);
                return (Status.NoManifest, I18n.Get("SelfUpdate_NoManifest", ex.Message));
            }

            if (local.VersionCode >= remote.Latest.VersionCode)
                return (Status.UpToDate, I18n.Get("SelfUpdate_UpToDate", local.Version));

            if (confirm != null)
            {
                bool ok;
                try { ok = confirm(remote); }
                catch (Exception ex) { Logger.Warn("自更新确认回调异常(默认继续更新): " + ex.Message); ok = true; }
                if (!ok)
                {
                    Logger.Info("用户拒绝启动器自更新");
                    return (Status.UserCancelled, I18n.Get("SelfUpdate_Cancelled"));
                }
            }

            // No percent reporter is passed on, so this entry point reports status text only.
            return await ApplyUpdateAsync(cfg, remote, status, ct);
        }

        private async Task<LauncherSelfManifest> FetchManifestAsync(string url, CancellationToken ct)
        {
            // launcher_version.json 必须实时，带 cache-buster，绕 CDN
            string bust = url + (url.Contains('?') ? "&" : "?") + "_t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The Unix-seconds "_t" value makes each request URL unique, joined with '&' when the
            // URL already has a query, and the token only reaches GetAsync because the body read
            // that follows takes none.
            using var resp = await _http.GetAsync(bust, HttpCompletionOption.ResponseContentRead, ct);
            resp.EnsureSuccessStatusCode();
            string text = await resp.Content.ReadAsStringAsync();
            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            // Case-insensitive binding lets JSON names such as "versionCode" fill PascalCase
            // properties; a literal "null" body gives null and is turned into the exception below.
            var m = JsonSerializer.Deserialize<LauncherSelfManifest>(text, opts);
            return m ?? throw new InvalidDataException("launcher_version.json 解析为空");
        }

        private static void ExtractZipSafe(string zipPath, string destDir)
        {
            using var archive = ZipFile.OpenRead(zipPath);
            foreach (var entry in archive.Entries)
            {
                // An entry such as "../x.dll" resolves outside destDir and throws, which aborts
                // the whole extraction; ApplyUpdateAsync then returns Failed.
                string target = Path.GetFullPath(Path.Combine(destDir, entry.FullName));
                if (!target.StartsWith(Path.GetFullPath(destDir), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("非法压缩条目(路径穿越): " + entry.FullName);

                // Directory entries have an empty Name and a FullName that ends in '/'; they are
                // created so that empty folders survive.
                if (string.IsNullOrEmpty(entry.Name) && entry.FullName.EndsWith("/")) // 目录项
                {
                    Directory.CreateDirectory(target);
                    continue;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, true);
            }
        }

        /// <summary>
        /// 备份当前启动器文件（exe 所在目录）。
        /// 跳过 _update\（自身产物）、logs\、cache\、_download\、Game_staging\、计数文件与游戏目录。
        /// </summary>
        private static void BackupCurrent(string launcherDir, string backupDir, string gameDir, CancellationToken ct)
        {
            // The old backup is wiped so that a rollback restores only the launcher as it is now.
            if (Directory.Exists(backupDir)) Directory.Delete(backupDir, true);
            Directory.CreateDirectory(backupDir);

            foreach (var file in Directory.EnumerateFiles(launcherDir, "*", SearchOption.AllDirectories))
            {
                ct.ThrowIfCancellationRequested();
                // BaseDirectory normally ends with a separator, and TrimStart removes one if it is
                // left; for example, "C:\L\" plus "bin\a.dll" gives "bin\a.dll".
                string rel = file.Substring(launcherDir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (ShouldSkipBackup(rel, gameDir)) continue;

                string dest = Path.Combine(backupDir, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                File.Copy(file, dest, true);
            }
        }

        /// <summary>备份时是否跳过该相对路径。</summary>
        private static bool ShouldSkipBackup(string rel, string gameDir)
        {
            // 顶层路径分段判断
            string top = rel.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0];
            // A root-level file's top segment is its own name, so only the guard-file check below
            // can skip it.
            if (string.IsNullOrEmpty(top)) return false;

            // 跳过顶层目录: _update(自身) / logs / cache / _download
            if (top.Equals("_update", StringComparison.OrdinalIgnoreCase)) return true;
            if (top.Equals("logs", StringComparison.OrdinalIgnoreCase)) return true;
            if (top.Equals("cache", StringComparison.OrdinalIgnoreCase)) return true;
            if (top.Equals("_download", StringComparison.OrdinalIgnoreCase)) return true;
            if (top.Equals("Game_staging", StringComparison.OrdinalIgnoreCase)) return true; // 热切换暂存(游戏本体临时，绝不备份)

            // 跳过防死循环计数文件
            if (rel.Equals(GuardFileName, StringComparison.OrdinalIgnoreCase)) return true;

            // 跳过配置的游戏目录
            if (!string.IsNullOrWhiteSpace(gameDir) && top.Equals(gameDir.Trim(), StringComparison.OrdinalIgnoreCase))
                return true;

            // GameDir is compared only with the first segment, so it excludes files only when it
            // is a bare folder name such as "Game"; an absolute path never matches.
            return false;
        }

        /// <summary>
        /// 写批处理脚本 _update\apply_update.bat 并隐藏启动。
        ///
        /// 脚本流程：
        ///  1) 循环检测本进程(pid)是否已退出。
        ///  2) xcopy 覆盖；失败则回滚备份。
        ///  3) 删除新版本已不存在的孤儿程序文件（防冲突加载）。
        ///  4) 带校验参数启动新版；60 秒内出现 _update\verify_ok 则删掉它并以原参数重启，
        ///     否则记日志、回滚备份后重启。
        /// </summary>
        private static void WriteApplyScript(string extractDir, string launcherDir, string backupDir, int expectedVersionCode, string gameDir)
        {
            // 残留清理用"当前真正的 exe 文件名"(见 ResolveCurrentExeName)
            string exeName = ResolveCurrentExeName();
            // The orphan list is built before the short-path conversion, because it compares
            // relative names under the real long paths.
            string leftoverDelete = BuildLeftoverDeleteLines(extractDir, launcherDir, exeName, gameDir);
            extractDir = WinPath.GetShortPath(extractDir);
            launcherDir = WinPath.GetShortPath(launcherDir);
            backupDir = WinPath.GetShortPath(backupDir);
            // The restarted exe is assumed to keep the current file name, and the script launches
            // whatever lands at that path.
            string newExe = Path.Combine(launcherDir, exeName); // 新版启动器路径 = 我的 exe 路径(短路径)
            int pid = Process.GetCurrentProcess().Id;
            string restartArgs = BuildRestartArgs();
            // 新版首次启动时带校验参数
            string verifyArgs = $"--self-update-verify --self-update-expect={expectedVersionCode}";
            // Success means this file appears within the verify loop; the script itself never
            // creates it.
            string verifyFlag = Quote(Path.Combine(launcherDir, "_update", "verify_ok"));

            var bat = new StringBuilder();
            bat.AppendLine("@echo off");
            bat.AppendLine("setlocal enabledelayedexpansion");
            bat.AppendLine("set SRC=" + Quote(extractDir));
            bat.AppendLine("set DST=" + Quote(launcherDir));
            bat.AppendLine("set BAK=" + Quote(backupDir));
            bat.AppendLine("set EXE=" + Quote(newExe));

            // 1. 等本进程退出
            bat.AppendLine(":wait");
            // find succeeds only while tasklist still lists the pid; errorlevel 0 then sleeps one
            // second and polls again.
            bat.AppendLine($"tasklist /fi \"pid eq {pid}\" | find \"{pid}\" >nul");
            bat.AppendLine("if %errorlevel%==0 ( timeout /t 1 /nobreak >nul & goto wait )");

            // 2. 覆盖，失败回滚
            bat.AppendLine("xcopy %SRC%\\* %DST%\\ /s /e /y /q >nul");
            bat.AppendLine("if errorlevel 1 goto rollback");

            // 3. 删孤儿文件
            if (!string.IsNullOrEmpty(leftoverDelete))
                bat.Append(leftoverDelete);

            // 4. 启动新版 + 校验窗口
            bat.AppendLine("start \"\" %EXE% " + verifyArgs);
            // T counts ticks of about one second; when it reaches 60 without the flag, control
            // falls straight through into the rollback label below.
            bat.AppendLine("set /a T=0");
            bat.AppendLine(":verify");
            bat.AppendLine("if exist " + verifyFlag + " goto ok");
            bat.AppendLine("timeout /t 1 /nobreak >nul");
            bat.AppendLine("set /a T+=1");
            bat.AppendLine("if %T% lss 60 goto verify");

            // 回滚
            bat.AppendLine(":rollback");
            bat.AppendLine("echo 自更新校验失败，回滚到上一版本 >> %DST%\\_update\\rollback.log");
            // The rollback copies the backup over the folder but does not delete files that the
            // update added.
            bat.AppendLine("xcopy %BAK%\\* %DST%\\ /s /e /y /q >nul");
            bat.AppendLine("start \"\" %EXE% " + restartArgs);
            bat.AppendLine("goto end");

            bat.AppendLine(":ok");
            // The flag is removed so that the next update starts its verify window without it.
            bat.AppendLine("del " + verifyFlag + " >nul 2>&1");
            bat.AppendLine("start \"\" %EXE% " + restartArgs);
            bat.AppendLine(":end");
            bat.AppendLine("endlocal");

            string batPath = Path.Combine(launcherDir, "_update", "apply_update.bat");
            File.WriteAllText(batPath, bat.ToString(), WinPath.BatEncoding());
            // The script runs on its own and outlives this process; nothing waits for it here.
            Process.Start(new ProcessStartInfo(batPath)
            {
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true
            });
        }

        /// <summary>启动器真正的 exe 文件名(残留清理的保护依据)。优先取当前进程
        /// MainModule 的文件名，其次命令行首参，最后回落 Launcher.exe。</summary>
        private static string ResolveCurrentExeName()
        {
            try
            {
                // MainModule can throw or be null, and either case falls through to the
                // command-line argument.
                string name = Path.GetFileName(Process.GetCurrentProcess().MainModule?.FileName ?? "");
                if (!string.IsNullOrWhiteSpace(name)) return name;
            }
            catch { }
            try
            {
                string name = Path.GetFileName(Environment.GetCommandLineArgs()[0]);
                if (!string.IsNullOrWhiteSpace(name)) return name;
            }
            catch { }
            return "Launcher.exe";
        }

        /// <summary>
        /// 生成删除残留文件的批处理行：残留 = 启动器目录里可删(见 ShouldDeleteLeftover)
        /// 且更新包里*没有*的文件。
        /// </summary>
        private static string BuildLeftoverDeleteLines(string extractDir, string launcherDir, string exeName, string gameDir)
        {
            var sb = new StringBuilder();
            try
            {
                // A trailing separator is added so that Substring gives a relative path with no
                // leading separator; for example, "C:\L\_update\payload\" plus "bin\a.dll" gives
                // "bin\a.dll".
                string extractFull = Path.GetFullPath(extractDir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                string launcherFull = Path.GetFullPath(launcherDir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                var packageSet = new System.Collections.Generic.HashSet<string>(
                    Directory.EnumerateFiles(extractDir, "*", SearchOption.AllDirectories)
                        .Select(f => f.Substring(extractFull.Length)),
                    StringComparer.OrdinalIgnoreCase);

                foreach (var file in Directory.EnumerateFiles(launcherDir, "*", SearchOption.AllDirectories))
                {
                    string rel = file.Substring(launcherFull.Length);
                    if (!ShouldDeleteLeftover(rel, exeName, gameDir)) continue;
                    // A file is deleted only when it is eligible and absent from the payload; for
                    // example, "Old.dll" missing from the package gets a del line, while
                    // "bin\a.dll" present in it is kept.
                    if (packageSet.Contains(rel)) continue;
                    string shortPath = WinPath.GetShortPath(file);
                    sb.AppendLine("del /f /q " + Quote(shortPath) + " >nul 2>&1");
                }
            }
            catch (Exception e) { Logger.Warn("枚举自更新残留文件失败: " + e.Message); }
            return sb.ToString();
        }

        /// <summary>自更新脚本"更新包里没有就删"的范围：只删程序文件(*.dll/*.exe/*.pdb)，
        /// 下列目录与文件绝不动。</summary>
        private static bool ShouldDeleteLeftover(string rel, string exeName, string gameDir)
        {
            if (string.IsNullOrWhiteSpace(rel)) return false;
            string top = rel.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0];

            // The checks run in order and the first protected match wins, so nothing under these
            // folders or with these names is ever listed.
            if (top.Equals("Game", StringComparison.OrdinalIgnoreCase)) return false;          // 游戏本体
            if (top.Equals(gameDir, StringComparison.OrdinalIgnoreCase)) return false;         // 配置的游戏目录
            if (top.Equals("cache", StringComparison.OrdinalIgnoreCase)) return false;
            if (top.Equals("logs", StringComparison.OrdinalIgnoreCase)) return false;
            if (top.Equals("_update", StringComparison.OrdinalIgnoreCase)) return false;       // 更新中转区(脚本自身)
            if (top.Equals("_download", StringComparison.OrdinalIgnoreCase)) return false;     // 下载缓存
            if (top.Equals("Game_staging", StringComparison.OrdinalIgnoreCase)) return false;  // 热切换暂存
            if (top.Equals("UninstAssets", StringComparison.OrdinalIgnoreCase)) return false;  // 卸载器资源集
            if (rel.Equals("uninst.exe", StringComparison.OrdinalIgnoreCase)) return false;    // 卸载程序
            if (!string.IsNullOrWhiteSpace(exeName) && rel.Equals(exeName, StringComparison.OrdinalIgnoreCase)) return false; // 启动器自身(改名兼容)
            if (rel.Equals("install_param.json", StringComparison.OrdinalIgnoreCase)) return false;
            if (rel.Equals("user_config.json", StringComparison.OrdinalIgnoreCase)) return false;
            if (rel.Equals(GuardFileName, StringComparison.OrdinalIgnoreCase)) return false;   // 防死循环计数文件

            // Only program extensions remain deletable, so "readme.txt" is never removed while an
            // unmatched "plugins\x.pdb" is.
            string ext = Path.GetExtension(rel);
            return ext.Equals(".dll", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".exe", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".pdb", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>脚本重启新版时继承的启动参数（剥掉 --check-self-update，免得新版重复自更新检查陷入循环）。</summary>
        private static string BuildRestartArgs()
        {
            var parts = new System.Collections.Generic.List<string>();
            foreach (var a in App.RawArgs ?? Array.Empty<string>())
            {
                if (a.Equals("--check-self-update", StringComparison.OrdinalIgnoreCase)) continue;
                // Each argument goes through Quote, so embedded quotes are dropped and % is
                // doubled before it is written into the script.
                parts.Add(Quote(a));
            }
            return string.Join(" ", parts);
        }

        // 用于批处理脚本：去掉内嵌引号，% 转义为 %%，防止值破坏引号或被当作变量展开
        private static string Quote(string s) => "\"" + s.Replace("\"", "").Replace("%", "%%") + "\"";

        // ---------------- 死循环熔断 ----------------

        /// <summary>该 versionCode 是否已经自更新尝试过 ≥2 次(此时别再刷盘)。</summary>
        public static bool IsLoopFused(int targetVersionCode)
        {
            try
            {
                string path = Path.Combine(AppContext.BaseDirectory, GuardFileName);
                if (!File.Exists(path)) return false;
                var parts = File.ReadAllText(path).Trim().Split('|');
                if (parts.Length < 2) return false;
                if (!int.TryParse(parts[0], out int v) || !int.TryParse(parts[1], out int count)) return false;
                // A missing or malformed file, or a read error, counts as not fused; for example,
                // "57|1" gives false and "57|2" gives true for target 57.
                return v == targetVersionCode && count >= 2;
            }
            catch { return false; }
        }

        /// <summary>记一次自更新尝试(写在 launcher.exe 所在目录)。同一 versionCode 计数累加，换版本从 1 重新计。</summary>
        private static void NoteLoopAttempt(int targetVersionCode)
        {
            string path = Path.Combine(AppContext.BaseDirectory, GuardFileName);
            int count = 0;
            try
            {
                if (File.Exists(path))
                {
                    var parts = File.ReadAllText(path).Trim().Split('|');
                    if (parts.Length >= 2 && int.TryParse(parts[0], out int v) && v == targetVersionCode && int.TryParse(parts[1], out int c))
                        count = c;
                }
            }
            catch { }
            // The write is outside the try, so an error writing the guard file escapes to the
            // caller, which returns Failed.
            File.WriteAllText(path, $"{targetVersionCode}|{count + 1}");
        }

        /// <summary>确认"已是最新"时清掉计数。</summary>
        private static void ClearLoopGuard()
        {
            // A missing file or a failed delete is ignored.
            try { File.Delete(Path.Combine(AppContext.BaseDirectory, GuardFileName)); } catch { }
        }

        private static async Task<string> ComputeSha256Async(string path, CancellationToken ct)
        {
            // The file is hashed in 1 MB async reads with incremental TransformBlock calls, and
            // the zero-length TransformFinalBlock completes the digest; its 32 bytes become 64
            // lowercase hex characters.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, true);
            using var sha = SHA256.Create();
            var buffer = new byte[1024 * 1024];
            int read;
            while ((read = await fs.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                sha.TransformBlock(buffer, 0, read, null, 0);
            sha.TransformFinalBlock(buffer, 0, 0);
            var hash = sha.Hash ?? Array.Empty<byte>();
            var sb = new StringBuilder(hash.Length * 2);
            foreach (var b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// UpToDate and NoManifest come only from CheckAndApplyAsync; Updated means the script is
        /// already running and waiting for this process to exit.
        /// </summary>
        public enum Status
        {
            UpToDate,
            Updated,
            Failed,
            NoManifest,
            UserCancelled
        }
    }
}
