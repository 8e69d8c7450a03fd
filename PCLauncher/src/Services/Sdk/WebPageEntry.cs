/*
 * Plain data for one web page link that an SDK offers: a title with either a fixed Url or a
 * PageKey to pass to FetchWebPageUrlAsync.
 */
namespace PCLauncher.Services.Sdk
{
    /// <summary>SDK 声明的网页入口；NeedsFetch 时点击那一刻按 PageKey 取 URL。</summary>
    public class WebPageEntry
    {
        public string Title { get; set; } = "";
        public string Url { get; set; } = "";
        public string PageKey { get; set; } = "";
        public bool NeedsFetch { get; set; }
    }
}
