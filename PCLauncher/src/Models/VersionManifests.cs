/*
 * Describes version data: one VersionEntry shape serves both the game and the launcher manifests
 * under Latest. Latest starts as an empty entry, so a manifest without that field still yields an
 * entry. LauncherManifest holds the local launcher's version and code.
 */
namespace PCLauncher.Models
{
    /// <summary>远端版本清单里的一个版本（游戏包与启动器包同形）。</summary>
    public class VersionEntry
    {
        public string Version { get; set; } = "";
        public int VersionCode { get; set; }
        public string PackageUrl { get; set; } = "";
        public long PackageSize { get; set; }
        public string PackageSha256 { get; set; } = "";
        public string ReleaseNotes { get; set; } = "";
        public bool ForceUpdate { get; set; }
    }

    /// <summary>游戏版本清单 {"latest":{...}}。</summary>
    public class RemoteVersionManifest
    {
        public VersionEntry Latest { get; set; } = new VersionEntry();
    }

    /// <summary>启动器版本清单 launcher_version.json {"latest":{...}}。</summary>
    public class LauncherSelfManifest
    {
        public VersionEntry Latest { get; set; } = new VersionEntry();
    }

    /// <summary>启动器旁的 launcher_manifest.json：本地启动器版本。</summary>
    public class LauncherManifest
    {
        public string Version { get; set; } = "";
        public int VersionCode { get; set; }
    }
}
