/*
 * Builds the resolution choices from the launcher's preset sizes, keeps those that fit the current
 * screen, and finds the configured one. When the configured size is missing from the list, the
 * first choice is written back into the config. GraphicsApiOption pairs a stored key with its
 * label.
 */
using System.Collections.Generic;
using System.Linq;
using PCLauncher.Services;

namespace PCLauncher.Models
{
    /// <summary>游戏分辨率选项（启动器预设档位）。</summary>
    public class ResolutionOption
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public string Display => $"{Width} × {Height}";

        public void ApplyTo(LauncherConfig cfg)
        {
            cfg.ScreenWidth = Width;
            cfg.ScreenHeight = Height;
        }

        /// <summary>预设档位中不超过当前屏幕的那些；屏幕读不到时全部给出。</summary>
        public static List<ResolutionOption> CreateList()
        {
            Resolution cur;
            try { cur = DisplayResolutions.GetCurrentResolution(); }
            catch { cur = new Resolution(); }
            var all = DisplayResolutions.GetLauncherPresets()
                .Select(r => new ResolutionOption { Width = r.Width, Height = r.Height }).ToList();
            // A preset fits only when both sides fit. On a 1920×1080 screen, 2560×1440 is dropped
            // and 1920×1080 stays.
            var fit = all.Where(o => o.Width <= cur.Width && o.Height <= cur.Height).ToList();
            // If no preset fits, the full list is returned rather than an empty one.
            return fit.Count > 0 ? fit : all;
        }

        /// <summary>配置里的分辨率；列表中没有时取第一项（最大档）并写入配置，游戏按显示的档位启动。</summary>
        public static ResolutionOption Pick(IList<ResolutionOption> list, LauncherConfig cfg)
        {
            var pick = list.FirstOrDefault(o => o.Width == cfg.ScreenWidth && o.Height == cfg.ScreenHeight);
            // With an empty list the result is null and the config is left unchanged.
            if (pick == null) (pick = list.FirstOrDefault())?.ApplyTo(cfg);
            return pick;
        }
    }

    /// <summary>图形 API 选项：Key 存进配置，Display 显示。</summary>
    public class GraphicsApiOption
    {
        public string Key { get; set; } = "";
        public string Display { get; set; } = "";
    }
}
