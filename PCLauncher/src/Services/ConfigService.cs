/*
 * Loads launcher settings from an encoded launcher_config.json and lays the whitelisted player
 * fields from the plain user_config.json over them. It then settles the install root, applies the
 * command-line root, and mirrors the root into the current user's uninstall registry key, in that
 * order. Because of this order the command-line value wins, but root resolution never writes it
 * back to user_config.json. Saving splits the same object: SaveLauncherConfig writes every field
 * encoded, while SaveUserConfig writes only PlayerEditableFields, the list that also drives both
 * merge paths. The same JsonOpts are used for package_version.json, game_runtime_config.json and
 * launcher_manifest.json.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using PCLauncher.Models;

namespace PCLauncher.Services;

public sealed class ConfigService
{
    /// <summary>
    /// Shared by every read and write here. Case-insensitive names let hand-edited JSON bind
    /// whatever its casing, and null properties are left out when writing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        // 允许 NaN/Infinity 这类命名浮点字面量，否则序列化时会被
        // System.Text.Json 拒绝，导致用户点保存没反应。
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    /// <summary>玩家可编辑、记在 user_config.json 里的字段。</summary>
    private static readonly HashSet<string> PlayerEditableFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "Language", "InstallRoot", "InstallRootUserPicked", "AllowOfflineLaunch", "AutoCheckUpdate", "AutoStartOnBoot",
        "SingleInstanceLauncher", "MinimizeToTray", "CloseToTray",
        "DownloadLimitKBps", "ReservedDiskSpaceMB", "DownloadThreads",
        "ProxyMode", "ProxyAddress", "ProxyUser", "ProxyPass",
        "ScreenWidth", "ScreenHeight", "Fullscreen", "GraphicsApi",
        "MainWindowLeft", "MainWindowTop", "MainWindowState"
    };

    /// <summary>
    /// Base folder for launcher_config.json, user_config.json and launcher_manifest.json alike.
    /// </summary>
    public string AppDir { get; }
    public string LauncherConfigPath { get; }
    private string UserConfigPath => Path.Combine(AppDir, "user_config.json");

    /// <summary>
    /// A null appDir falls back to the application base directory, so every path here is rooted
    /// there by default.
    /// </summary>
    public ConfigService(string? appDir = null)
    {
        AppDir = appDir ?? AppContext.BaseDirectory;
        LauncherConfigPath = Path.Combine(AppDir, "launcher_config.json");
    }

    // ---------- 启动器配置 ----------

    public LauncherConfig LoadLauncherConfig()
    {
        // Any failure in this block (unreadable file, failed decode, invalid JSON) is logged and
        // falls through to the defaults path below instead of propagating.
        try
        {
            if (File.Exists(LauncherConfigPath))
            {
                byte[] bytes = File.ReadAllBytes(LauncherConfigPath);
                // Checked before decoding so that a plaintext file can be rewritten encoded, but
                // only after it has parsed into a config.
                bool wasPlain = !ConfigCrypto.IsEncrypted(bytes);
                string json = ConfigCrypto.DecodeToString(bytes);
                // A file whose JSON is the literal null deserializes to null and skips this
                // branch. It then reaches the defaults path with the file still present, so that
                // file is not overwritten.
                LauncherConfig? cfg = JsonSerializer.Deserialize<LauncherConfig>(json, JsonOpts);
                if (cfg is not null)
                {
                    if (wasPlain)
                    {
                        // If the encoded rewrite fails, the parsed config is still used and the
                        // file stays plain, so the next load tries again.
                        try { File.WriteAllBytes(LauncherConfigPath, ConfigCrypto.EncryptString(json)); } catch { }
                    }
                    // 安装目录是玩家自己的选择，单独记在 user_config.json，
                    // 启动器更新时会整体替换 launcher_config.json，两者分开，
                    // 玩家改过的路径才不会在升级后丢失。
                    MergeUserOverlay(cfg);
                    // Must run after the overlay merge, because it starts from the player's
                    // InstallRoot.
                    ResolveInstallRoot(cfg);
                    ApplyCliOverrides(cfg);  // 命令行参数优先级最高(临时试用路径)
                    PersistGameInstallLocation(cfg);    // 同步到卸载信息里
                    return cfg;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"读取 {LauncherConfigPath} 失败，使用默认配置", ex);
        }

        // Reached when the file is missing, holds null, or threw while loading. The player overlay
        // is still applied so that player choices survive a broken launcher file.
        var defaults = new LauncherConfig();
        MergeUserOverlay(defaults);
        // Defaults are written only when no file exists, so a corrupt file is kept as it is. The
        // saved copy holds the overlay values and the pre-resolution InstallRoot, because
        // resolution runs afterwards.
        if (!File.Exists(LauncherConfigPath))
        {
            try { SaveLauncherConfig(defaults); } catch { }
        }
        ResolveInstallRoot(defaults);
        ApplyCliOverrides(defaults);
        PersistGameInstallLocation(defaults);
        return defaults;
    }

    /// <summary>把 user_config.json 盖在 launcher_config.json 上。
    /// 优先整份 JSON 反序列化；若文件里有非法值（如 DownloadThreads:-5）导致整份失败，
    /// 则退回逐字段尝试，避免升级后安装目录等被默认值冲掉。</summary>
    private void MergeUserOverlay(LauncherConfig cfg)
    {
        // The outer catch covers I/O errors; the inner catch only turns a JSON failure into the
        // field-by-field path.
        try
        {
            if (!File.Exists(UserConfigPath)) return;
            string json = File.ReadAllText(UserConfigPath);
            LauncherConfig? user = null;
            try
            {
                user = JsonSerializer.Deserialize<LauncherConfig>(json, JsonOpts);
            }
            catch (JsonException ex)
            {
                Logger.Warn($"user_config.json 整份解析失败，按字段合并: {ex.Message}");
                MergeUserOverlayLoose(cfg, json);
                Logger.Info($"[Config] 合并后 InstallRoot={cfg.InstallRoot} (playerOverlay=loose)");
                return;
            }

            // A user file containing the literal null changes nothing.
            if (user is null) return;
            CopyPlayerFields(user, cfg);
            Logger.Info($"[Config] 合并后 InstallRoot={cfg.InstallRoot} (playerOverlay=yes)");
        }
        catch (Exception ex)
        {
            Logger.Warn($"合并 user_config.json 失败(忽略): {ex.Message}");
        }
    }

    /// <summary>逐字段解析 user_config.json，跳过导致反序列化失败的值。</summary>
    private static void MergeUserOverlayLoose(LauncherConfig cfg, string json)
    {
        using JsonDocument doc = JsonDocument.Parse(json);
        // Each whitelisted name is looked up on LauncherConfig by reflection; names with no
        // matching writable property are skipped.
        foreach (string name in PlayerEditableFields)
        {
            var prop = typeof(LauncherConfig).GetProperty(name);
            if (prop is null || !prop.CanWrite) continue;
            if (!TryGetPropertyIgnoreCase(doc.RootElement, name, out JsonElement el)) continue;
            try
            {
                // Each value is deserialized on its own from its raw text into the property's
                // type, so a bad value throws only for that field. For example, with
                // "ScreenWidth":"abc", only ScreenWidth keeps its launcher value.
                object? value = JsonSerializer.Deserialize(el.GetRawText(), prop.PropertyType, JsonOpts);
                // These filters match CopyPlayerFields: null, blank strings and NaN or infinite
                // doubles never replace the launcher value.
                if (value is null) continue;
                if (value is string s && string.IsNullOrWhiteSpace(s)) continue;
                if (value is double d && (double.IsNaN(d) || double.IsInfinity(d))) continue;
                prop.SetValue(cfg, value);
            }
            catch { /* 单字段非法则保留 launcher_config 默认 */ }
        }
    }

    /// <summary>
    /// Non-nullable properties are never null, so their values are always copied from the user
    /// object; only nullable and string fields can be skipped.
    /// </summary>
    private static void CopyPlayerFields(LauncherConfig user, LauncherConfig cfg)
    {
        foreach (string name in PlayerEditableFields)
        {
            var prop = typeof(LauncherConfig).GetProperty(name);
            if (prop is null || !prop.CanRead || !prop.CanWrite) continue;
            object? value = prop.GetValue(user);
            if (value is null) continue;
            if (value is string s && string.IsNullOrWhiteSpace(s)) continue;
            if (value is double d && (double.IsNaN(d) || double.IsInfinity(d))) continue;
            prop.SetValue(cfg, value);
        }
    }

    /// <summary>
    /// Tries an exact-case match first, then scans the object and takes the first name that matches
    /// without regard to case, in document order.
    /// </summary>
    private static bool TryGetPropertyIgnoreCase(JsonElement root, string name, out JsonElement el)
    {
        if (root.TryGetProperty(name, out el)) return true;
        foreach (JsonProperty p in root.EnumerateObject())
        {
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                el = p.Value;
                return true;
            }
        }
        el = default;
        return false;
    }

    private void ResolveInstallRoot(LauncherConfig cfg)
    {
        // Kept so that a changed root can be detected and written back to user_config.json.
        string? before = cfg.InstallRoot;
        // 启动器所在目录，用于下面判断是否沿用启动器旁的旧游戏目录。
        string launcherDir = Path.GetFullPath(AppDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        // 优先级 1：玩家在 user_config.json 里主动指定的路径；能在
        // 那里/子目录找到游戏主程序时按主程序位置校正。
        string? raw = cfg.InstallRoot;
        if (!string.IsNullOrWhiteSpace(raw))
        {
            // GetFullPath makes the path absolute, and trailing separators are trimmed. A path
            // that cannot be normalized becomes "" and falls to the launcher-folder check.
            try { raw = Path.GetFullPath(raw).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
            catch { raw = ""; }
        }
        if (!string.IsNullOrWhiteSpace(raw))
        {
            // Only a non-empty result counts as a located install; otherwise the normalized path
            // is still used as the default target.
            string? localExe = GameExeResolver.FindAbsolute(raw, cfg);
            if (!string.IsNullOrEmpty(localExe))
            {
                // A drive root is replaced with the root that InstallRootFromExe derives from the
                // found executable.
                if (GameExeResolver.IsDriveRoot(raw))
                    raw = GameExeResolver.InstallRootFromExe(localExe, cfg);

                cfg.InstallRoot = raw;
                Logger.Info($"[Config] 使用游戏目录 {cfg.InstallRoot}");
                // Normalization alone counts as a change, so "D:\Games\" in user_config.json is
                // rewritten as "D:\Games".
                TryPersistRebasedRoot(before, cfg);
                return;
            }

            // With no executable found, the normalized path is used in memory but not written
            // back.
            cfg.InstallRoot = raw;
            Logger.Info($"[Config] 游戏默认目录 {raw}");
            return;
        }

        // 优先级 2：旧版游戏装在启动器同目录 → 用 LooksLikeGameRoot
        // 做一次真实检查：这个目录里真有游戏内容(package_version.json 或
        // 游戏 exe) 才用，否则走下面的兜底。
        if (LooksLikeGameRoot(launcherDir, cfg))
        {
            cfg.InstallRoot = launcherDir;
            Logger.Info($"[Config] 沿用启动器旁的旧游戏目录 {launcherDir}");
            TryPersistRebasedRoot(before, cfg);
            return;
        }

        // 优先级 3：玩家从没指定、也没有旧游戏目录可沿用 → InstallRoot 留
        // 空（不是猜一个目录）。
        cfg.InstallRoot = "";
        // With an empty root, PackageVersionCandidates yields nothing, so LoadPackageVersion
        // reports NotInstalled.
        Logger.Warn("[Config] InstallRoot 为空：请在「设置→更改安装路径」或「定位游戏」中指定，否则无法下载/启动游戏");
    }

    /// <summary>安装目录被校正过时回写到 user_config.json。</summary>
    private void TryPersistRebasedRoot(string? before, LauncherConfig cfg)
    {
        // Null counts as empty and the comparison ignores case, so a change in casing only is not
        // saved.
        if (string.Equals(before ?? "", cfg.InstallRoot ?? "", StringComparison.OrdinalIgnoreCase))
            return;
        try
        {
            // SaveUserConfig also updates the registry and calls App.SyncConfig; any failure is
            // only logged.
            SaveUserConfig(cfg);
        }
        catch (Exception ex)
        {
            Logger.Warn($"回写修正后的安装路径失败: {ex.Message}");
        }
    }

    /// <summary>这个目录看起来是不是真有游戏装在里面：有 package_version.json
    /// 或能找到游戏主程序。</summary>
    private static bool LooksLikeGameRoot(string path, LauncherConfig cfg)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return false;
        return File.Exists(Path.Combine(path, "package_version.json")) ||
               GameExeResolver.FindAbsolute(path, cfg) != null;
    }

    /// <summary>
    /// Writes every field encoded; exceptions propagate to the caller.
    /// </summary>
    public void SaveLauncherConfig(LauncherConfig cfg)
    {
        string json = JsonSerializer.Serialize(cfg, JsonOpts);
        File.WriteAllBytes(LauncherConfigPath, ConfigCrypto.EncryptString(json));
    }

    /// <summary>只把玩家可编辑的字段写进 user_config.json。</summary>
    public void SaveUserConfig(LauncherConfig cfg)
    {
        // The file gets only the whitelisted fields, written as plain JSON and not encoded.
        var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (string name in PlayerEditableFields)
        {
            var prop = typeof(LauncherConfig).GetProperty(name);
            if (prop is null || !prop.CanRead) continue;
            object? value = prop.GetValue(cfg);
            // Unlike the merge, blank strings are written here (for example an empty InstallRoot);
            // on load they are skipped, so the launcher value applies.
            if (value is null) continue;
            if (value is double d && (double.IsNaN(d) || double.IsInfinity(d))) continue;
            values[name] = value;
        }
        // The file is written first; if that throws, the registry update and App.SyncConfig do not
        // run.
        File.WriteAllText(UserConfigPath, JsonSerializer.Serialize(values, JsonOpts));
        PersistGameInstallLocation(cfg);
        App.SyncConfig(cfg);
    }

    private void PersistGameInstallLocation(LauncherConfig cfg)
    {
        // A null root is stored as an empty string.
        string root = (cfg.InstallRoot ?? "").Trim();
        try
        {
            // The key is opened writable but never created; if it does not exist, nothing is
            // written.
            string productId = AutoStartService.ValueName(cfg);
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                $@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{productId}", true);
            if (key is null) return;
            key.SetValue("GameInstallLocation", root, Microsoft.Win32.RegistryValueKind.String);
        }
        catch (Exception ex)
        {
            Logger.Warn($"同步卸载用游戏路径失败: {ex.Message}");
        }
    }

    /// <summary>命令行参数优先级最高——想临时试一个装在别的盘里的
    /// 游戏副本，点快捷方式时加个 --install-root=E:\game 就行，
    /// 不需要去翻 user_config.json。</summary>
    private static void ApplyCliOverrides(LauncherConfig cfg)
    {
        string? cliRoot = App.Cli.InstallRootOverride;
        if (!string.IsNullOrWhiteSpace(cliRoot))
            cfg.InstallRoot = cliRoot;
    }

    /// <summary>package_version.json 写在 InstallRoot 下。</summary>
    private static string PackageVersionPath(LauncherConfig cfg)
    {
        // An empty InstallRoot makes this resolve relative to the current directory, and
        // SavePackageVersion's CreateDirectory("") throws, so a root must be resolved before
        // saving.
        return Path.Combine(cfg.InstallRoot, "package_version.json");
    }

    /// <summary>读 package_version.json 的候选路径：主位置 InstallRoot\package_version.json 取不到时往父目录再试一次——
    /// 已有安装的 marker 可能还躺在父目录里；
    /// 给读取加这个回落，升级后不再立刻判成"未安装"。
    ///
    /// 仅当父目录不是驱动器根（如 D:\）才回落；InstallRoot 本身是驱动器根则主位置即正确结构。
    /// InstallRoot 最后一段文件名若跟游戏目录名对不上就不读（防止误读其它游戏/用户随意放的文件）。</summary>
    private static IEnumerable<string> PackageVersionCandidates(LauncherConfig cfg)
    {
        // For example, with InstallRoot "D:\Games\MyGame" and game folder "MyGame", this yields
        // D:\Games\MyGame\package_version.json and then D:\Games\package_version.json. With
        // "D:\MyGame", the parent is a drive root and only the first path is yielded.
        if (string.IsNullOrWhiteSpace(cfg.InstallRoot)) yield break;
        yield return PackageVersionPath(cfg);
        string? parent = null;
        try { parent = Path.GetDirectoryName(cfg.InstallRoot.TrimEnd('\\', '/')); }
        catch { parent = null; }
        if (string.IsNullOrEmpty(parent) || GameExeResolver.IsDriveRoot(parent)) yield break;
        string leaf = Path.GetFileName(cfg.InstallRoot.TrimEnd('\\', '/'));
        string gameDir = GameExeResolver.GetGameDir(cfg);
        // StartsWith also accepts a leaf name such as "MyGame_old" for game folder "MyGame".
        if (string.Equals(leaf, gameDir, StringComparison.OrdinalIgnoreCase) ||
            leaf.StartsWith(gameDir, StringComparison.OrdinalIgnoreCase))
            yield return Path.Combine(parent, "package_version.json");
    }

    public PackageVersionInfo LoadPackageVersion(LauncherConfig cfg)
    {
        try
        {
            // Returns the first candidate that exists and parses to non-null. Because the catch
            // sits outside the loop, one unreadable candidate ends the search with NotInstalled.
            foreach (string path in PackageVersionCandidates(cfg))
            {
                if (!File.Exists(path)) continue;
                var info = JsonSerializer.Deserialize<PackageVersionInfo>(File.ReadAllText(path), JsonOpts);
                if (info is not null) return info;
            }
        }
        catch (Exception ex)
        {
            Logger.Error("读取 package_version.json 失败", ex);
        }
        return PackageVersionInfo.NotInstalled;
    }

    public void SavePackageVersion(LauncherConfig cfg, PackageVersionInfo info)
    {
        // Creates the folder if it is missing, so a fresh install root can receive its marker.
        Directory.CreateDirectory(cfg.InstallRoot);
        File.WriteAllText(PackageVersionPath(cfg), JsonSerializer.Serialize(info, JsonOpts));
    }

    /// <summary>写入游戏目录下的 game_runtime_config.json。</summary>
    public void WriteGameRuntimeConfig(LauncherConfig cfg, object runtimeCfg)
    {
        Directory.CreateDirectory(cfg.InstallRoot);
        File.WriteAllText(Path.Combine(cfg.InstallRoot, "game_runtime_config.json"),
                          JsonSerializer.Serialize(runtimeCfg, JsonOpts));
    }

    // ---------- 启动器版本/更新 ----------

    public LauncherManifest LoadLauncherManifest()
    {
        try
        {
            if (File.Exists(LauncherManifestPath))
            {
                var m = JsonSerializer.Deserialize<LauncherManifest>(File.ReadAllText(LauncherManifestPath), JsonOpts);
                if (m is not null) return m;
            }
        }
        catch (Exception ex)
        {
            Logger.Error("读取 launcher_manifest.json 失败，使用默认", ex);
        }
        return new LauncherManifest();
    }

    private string LauncherManifestPath => Path.Combine(AppDir, "launcher_manifest.json");

    /// <summary>关于说明里"启动器版本"那栏实际显示的字符串。
    ///
    /// 优先读 launcher_manifest.json 里的 Version 字段（即玩家从更新通道
    /// 看到的那个版本号）；manifest 缺失或没有版本号时回落到程序集的
    /// AssemblyInformationalVersion，再回落到程序集版本。</summary>
    public string GetLauncherDisplayVersion()
    {
        // The existence check avoids loading a default manifest. A manifest that exists but cannot
        // be read still yields an object; if its Version is blank, the assembly fallbacks apply.
        if (File.Exists(LauncherManifestPath))
        {
            LauncherManifest manifest = LoadLauncherManifest();
            if (!string.IsNullOrWhiteSpace(manifest.Version))
                return FormatLauncherDisplayVersion(manifest.Version);
        }

        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        string? info = asm
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
            return FormatLauncherDisplayVersion(info);
        // A missing assembly version reaches the formatter as null and is shown as "1.0.0".
        return FormatLauncherDisplayVersion(asm.GetName().Version?.ToString());
    }

    /// <summary>InformationalVersion 附带的 +commit-hash 仅内部追踪用，对外显示时剥掉；
    /// 四段版本（1.1.8.0）展示为 1.1.8，让用户更易读。</summary>
    public static string FormatLauncherDisplayVersion(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
            return "1.0.0";

        string display = version.Trim();
        int plus = display.IndexOf('+');
        if (plus >= 0)
            display = display.Substring(0, plus);

        string[] parts = display.Split('.');
        if (parts.Length >= 4 && parts[3] == "0")
            return $"{parts[0]}.{parts[1]}.{parts[2]}";

        return display;
    }

    public void SaveLauncherManifest(LauncherManifest m)
        => File.WriteAllText(LauncherManifestPath, JsonSerializer.Serialize(m, JsonOpts));
}
