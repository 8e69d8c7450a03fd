/*
 * Loads skin packs from subfolders of a Skins directory under the given app directory, or under
 * the app base directory when none is given. A plain id is joined onto that root and handed to
 * SkinPackLoader.LoadFromDirectory, and ListSkinIds reports the subfolders that contain
 * manifest.json. All work is synchronous, and results are wrapped in completed tasks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PCLauncher.Models.Skin;

namespace PCLauncher.Services.Skin
{
    /// <summary>
    /// 本地皮肤包 Provider：从 <c>Skins/{id}/</c> 目录加载（以 manifest.json 为准）。
    /// </summary>
    public sealed class LocalSkinProvider : ISkinProvider
    {
        private readonly string _skinsRoot;

        public string Name => "local";
        public bool IsLocal => true;

        public LocalSkinProvider(string? appDir = null)
        {
            _skinsRoot = Path.Combine(appDir ?? AppContext.BaseDirectory, "Skins");
        }

        public Task<SkinPack?> TryLoadAsync(string? idOrUrl, System.Threading.CancellationToken ct = default)
        {
            // Blank input, or anything beginning with "http" in any letter case, yields null; only
            // plain ids are resolved here.
            if (string.IsNullOrWhiteSpace(idOrUrl) || idOrUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                return Task.FromResult<SkinPack?>(null);

            var dir = Path.Combine(_skinsRoot, idOrUrl);
            if (!Directory.Exists(dir)) return Task.FromResult<SkinPack?>(null);
            return Task.FromResult(SkinPackLoader.LoadFromDirectory(dir));
        }

        public IEnumerable<string> ListSkinIds()
        {
            if (!Directory.Exists(_skinsRoot)) return Enumerable.Empty<string>();
            // Folders without manifest.json are skipped here, though TryLoadAsync does not check
            // for that file before passing the folder to the loader.
            return Directory.EnumerateDirectories(_skinsRoot)
                .Select(Path.GetFileName)
                .Where(n => !string.IsNullOrEmpty(n) && File.Exists(Path.Combine(_skinsRoot, n, "manifest.json")))!;
        }
    }
}
