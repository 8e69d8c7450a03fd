/*
 * Holds a skin in two forms. The manifest form holds file names or web addresses as written, with
 * empty strings by default. The loaded form holds local absolute paths, which stay null when a
 * resource is absent or could not be downloaded.
 */
using System.Collections.Generic;

namespace PCLauncher.Models.Skin
{
    /// <summary>已加载的皮肤：路径均为本地绝对路径（未能下载的远程资源为 null）。</summary>
    public class SkinPack
    {
        public string Id { get; set; } = "";
        public string DisplayName { get; set; } = "";
        /// <summary>皮肤目录（本地包目录或远程缓存目录），切图按文件名在此查找。</summary>
        public string Directory { get; set; } = "";
        public string? BackgroundImagePath { get; set; }
        public string? BackgroundVideoPath { get; set; }
        public string? LogoImagePath { get; set; }
    }

    /// <summary>皮肤清单 manifest.json；路径为相对皮肤目录的文件名或 http(s) 地址。</summary>
    public class SkinPackManifest
    {
        public string? Id { get; set; }
        public string? DisplayName { get; set; }
        public string BackgroundImage { get; set; } = "";
        public string BackgroundVideo { get; set; } = "";
        public string Logo { get; set; } = "";
        /// <summary>修饰切图（名称 → 地址）；远程地址按 URL 文件名下载到缓存目录。</summary>
        public Dictionary<string, string>? Assets { get; set; }
    }
}
