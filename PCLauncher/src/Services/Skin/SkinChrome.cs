/*
 * Maps a UI image file name to a file of the same name in the active skin's directory when one
 * exists, otherwise to the pack URI of the bundled Assets copy.
 */
using System.IO;

namespace PCLauncher.Services.Skin
{
    /// <summary>界面切图：当前皮肤目录里有同名文件时用它，否则用包内 Assets。</summary>
    public static class SkinChrome
    {
        public static string Resolve(string file)
        {
            var dir = App.ActiveSkin?.Directory;
            if (!string.IsNullOrEmpty(dir))
            {
                var p = Path.Combine(dir, file);
                if (File.Exists(p)) return p;
            }
            return "pack://application:,,,/Assets/" + file;
        }
    }
}
