/*
 * Defines the data shapes for the launcher's page content: social links, announcements and
 * carousel banners grouped into a feed, indicator dots, a configured background image or video,
 * and news tabs. Only NewsTabItem raises change notifications, and it does so for Title and
 * IsSelected alone.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace PCLauncher.Models
{
    /// <summary>侧边栏链接 / 远程 config 图标。</summary>
    public class SocialLink
    {
        public string Name { get; set; } = "";
        public string Url { get; set; } = "";
        public string? Icon { get; set; }
    }

    /// <summary>一条公告/新闻。</summary>
    public class AnnouncementItem
    {
        public int TabId { get; set; }
        public string Title { get; set; } = "";
        public string Url { get; set; } = "";
        public string Date { get; set; } = "";
        public int Sort { get; set; }
    }

    /// <summary>轮播图。</summary>
    public class BannerItem
    {
        public string ImageUrl { get; set; } = "";
        public string Url { get; set; } = "";
    }

    /// <summary>轮播指示点。</summary>
    public class BannerDot
    {
        public int Index { get; set; }
        public bool IsSelected { get; set; }
    }

    /// <summary>公告 + 轮播（announcements.json 或远程 news/flash）。</summary>
    public class AnnouncementFeed
    {
        /// <summary>
        /// Both lists start empty, so a feed built in code can be enumerated without null checks.
        /// </summary>
        public List<AnnouncementItem> Items { get; set; } = new List<AnnouncementItem>();
        public List<BannerItem> Banners { get; set; } = new List<BannerItem>();
    }

    /// <summary>配置里的背景图/视频（http(s) 或相对启动器目录）。</summary>
    public class BackgroundAsset
    {
        public string? ImageUrl { get; set; }
        public string? VideoUrl { get; set; }
    }

    /// <summary>新闻面板页签；切换语言/选中时通知界面。</summary>
    public class NewsTabItem : INotifyPropertyChanged
    {
        private string _title = "";
        private bool _isSelected;

        public event PropertyChangedEventHandler PropertyChanged;

        public int Id { get; set; }
        public string TitleKey { get; set; } = "";

        public string Title
        {
            get => _title;
            // The event fires on every assignment, even when the value is unchanged.
            set { _title = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title))); }
        }

        public bool IsSelected
        {
            get => _isSelected;
            // Selection is kept per tab, and nothing here clears the other tabs when one is
            // selected.
            set { _isSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); }
        }
    }
}
