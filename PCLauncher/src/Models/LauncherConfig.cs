/*
 * Gathers every launcher setting into one object: player preferences, the channel list, update and
 * report addresses, folder names, download, install and launch options, and interface assets. The
 * constructor supplies a default for every setting, so anything not filled from the input keeps
 * that default. A few computed members turn raw values into usable ones: they pick the QA or
 * normal game manifest address, choose the install folder name, and turn the cache and log folder
 * settings into absolute paths under the launcher directory.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PCLauncher.Models
{
    /// <summary>
    /// launcher_config.json（加密）+ user_config.json（玩家字段）合并后的启动器配置。
    /// 属性名即 JSON 字段名；ConfigService 按名字反射玩家字段。
    /// </summary>
    public class LauncherConfig
    {
        // ---- 玩家字段（user_config.json）----
        /// <summary>界面语言 zh-CN / en；空 = 跟随系统。</summary>
        public string Language { get; set; }
        public string InstallRoot { get; set; }
        public bool InstallRootUserPicked { get; set; }
        public bool AllowOfflineLaunch { get; set; }
        public bool AutoCheckUpdate { get; set; }
        public bool AutoStartOnBoot { get; set; }
        public bool SingleInstanceLauncher { get; set; }
        public bool MinimizeToTray { get; set; }
        public bool CloseToTray { get; set; }
        /// <summary>下载限速 KB/s，0 = 不限。</summary>
        public int DownloadLimitKBps { get; set; }
        public long ReservedDiskSpaceMB { get; set; }
        public int DownloadThreads { get; set; }
        /// <summary>system | manual（其它值 = 不走代理）。</summary>
        public string ProxyMode { get; set; }
        public string ProxyAddress { get; set; }
        public string ProxyUser { get; set; }
        public string ProxyPass { get; set; }
        public int ScreenWidth { get; set; }
        public int ScreenHeight { get; set; }
        public bool Fullscreen { get; set; }
        /// <summary>auto | d3d11 | d3d12 | vulkan</summary>
        public string GraphicsApi { get; set; }
        /// <summary>NaN = 未记录，窗口居中。</summary>
        public double MainWindowLeft { get; set; }
        public double MainWindowTop { get; set; }
        public string MainWindowState { get; set; }

        // ---- 渠道 ----
        public string ChannelId { get; set; }
        public List<ChannelConfig> Channels { get; set; }
        public bool UseQaTrack { get; set; }

        // ---- 更新地址 ----
        public string VersionManifestUrl { get; set; }
        public string QaVersionManifestUrl { get; set; }
        public string LauncherVersionManifestUrl { get; set; }

        // ---- 上报地址（空 = 内置地址）----
        public string? HeartbeatUrl { get; set; }
        public string? ActivationUrl { get; set; }
        public string? DotUrl { get; set; }
        /// <summary>Norvefen 账户服务器（空 = 内置主机）。</summary>
        public string? NorvefenApiHost { get; set; }

        // ---- 目录 ----
        /// <summary>安装目录名/注册表名后缀；空时用 ChannelId。</summary>
        public string InstallFolderName { get; set; }
        /// <summary>游戏子目录名；空 = "Game"。</summary>
        public string GameDir { get; set; }
        public string CacheDir { get; set; }
        public string LauncherLogDir { get; set; }
        /// <summary>强制下载缓存目录（可空，支持 %LOCALAPPDATA%）。</summary>
        public string? DownloadCacheDir { get; set; }
        public List<string> CacheExcludeDirs { get; set; }

        // ---- 下载/安装/启动 ----
        public string ExtractConcurrency { get; set; }
        public string VerifyEntryCrc { get; set; }
        public bool AutoLaunchAfterUpdate { get; set; }
        /// <summary>同时运行的游戏数上限，0 = 不限。</summary>
        public int MaxInstances { get; set; }
        public string LaunchArgs { get; set; }
        public List<Prerequisite> Prerequisites { get; set; }

        // ---- 界面 ----
        public BackgroundAsset? BackgroundAsset { get; set; }
        public string OfficialWebsiteUrl { get; set; }
        public string OfficialWeiboQrUrl { get; set; }
        public List<SocialLink> SocialLinks { get; set; }
        public bool ShowMainLogo { get; set; }

        /// <summary>
        /// Values not assigned here keep the type default. So AutoStartOnBoot, MinimizeToTray,
        /// Fullscreen, InstallRootUserPicked and UseQaTrack start false, DownloadLimitKBps starts
        /// at 0 (unlimited), and the report addresses, DownloadCacheDir and BackgroundAsset start
        /// null.
        /// </summary>
        public LauncherConfig()
        {
            Language = "";
            InstallRoot = "";
            AllowOfflineLaunch = true;
            AutoCheckUpdate = true;
            SingleInstanceLauncher = true;
            CloseToTray = true;
            ReservedDiskSpaceMB = 1024;
            DownloadThreads = 4;
            ProxyMode = "system";
            ProxyAddress = "";
            ProxyUser = "";
            ProxyPass = "";
            ScreenWidth = 1920;
            ScreenHeight = 1080;
            GraphicsApi = "auto";
            // NaN rather than 0 marks "not recorded", because 0 is a valid screen coordinate.
            MainWindowLeft = double.NaN;
            MainWindowTop = double.NaN;
            MainWindowState = "Normal";
            ChannelId = "";
            Channels = new List<ChannelConfig>();
            VersionManifestUrl = "";
            QaVersionManifestUrl = "";
            LauncherVersionManifestUrl = "";
            InstallFolderName = "";
            GameDir = "Game";
            CacheDir = "cache";
            LauncherLogDir = "logs";
            // The remote_ui folder is excluded unless the list is replaced.
            CacheExcludeDirs = new List<string> { "remote_ui" };
            ExtractConcurrency = "auto";
            VerifyEntryCrc = "auto";
            // A default of 1 allows one running game at a time; 0 would remove the limit.
            MaxInstances = 1;
            LaunchArgs = "";
            Prerequisites = new List<Prerequisite>();
            OfficialWebsiteUrl = "";
            OfficialWeiboQrUrl = "";
            SocialLinks = new List<SocialLink>();
            ShowMainLogo = true;
        }

        /// <summary>游戏版本清单地址：QA 通道有单独地址时用它。</summary>
        public string ResolveVersionManifestUrl(bool qa) =>
            qa && !string.IsNullOrWhiteSpace(QaVersionManifestUrl) ? QaVersionManifestUrl : VersionManifestUrl;

        /// <summary>
        /// A blank InstallFolderName falls back to ChannelId, and a null ChannelId gives "".
        /// </summary>
        public string ResolvedInstallFolderName =>
            string.IsNullOrWhiteSpace(InstallFolderName) ? ChannelId ?? "" : InstallFolderName;

        /// <summary>
        /// A blank CacheDir resolves as "cache". For example, "cache" becomes the cache folder
        /// inside AppContext.BaseDirectory.
        /// </summary>
        public string ResolvedCacheDir => ResolveDir(CacheDir, "cache");

        /// <summary>
        /// A blank LauncherLogDir resolves as "logs", through the same rules as the cache folder.
        /// </summary>
        public string ResolvedLauncherLogDir => ResolveDir(LauncherLogDir, "logs");

        // 支持环境变量；相对路径落在启动器目录下
        private static string ResolveDir(string dir, string fallback)
        {
            // Whitespace-only counts as blank, so "  " also uses the fallback.
            if (string.IsNullOrWhiteSpace(dir)) dir = fallback;
            // Environment variables are expanded before the slashes are turned, so
            // "%LOCALAPPDATA%/Game/cache" becomes a local application data path with backslashes.
            dir = Environment.ExpandEnvironmentVariables(dir).Replace('/', Path.DirectorySeparatorChar);
            // Path.Combine returns the second part unchanged when it is already rooted, so
            // absolute settings stay as they are. GetFullPath then resolves any ".." segments; for
            // example, "..\logs" ends up next to the launcher folder.
            return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, dir));
        }
    }
}
