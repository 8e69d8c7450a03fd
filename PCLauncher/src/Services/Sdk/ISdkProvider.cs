/*
 * Contract that each account SDK implements: reporting role data, listing its web page entries,
 * and fetching a page URL by key when one is needed.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PCLauncher.Services.Sdk
{
    /// <summary>账号 SDK：角色上报与网页入口（登录表单见各实现）。</summary>
    public interface ISdkProvider
    {
        Task<bool> ReportRoleAsync(RoleReportRequest req, CancellationToken ct = default);
        IEnumerable<WebPageEntry> GetWebPages();
        /// <summary>
        /// Used for WebPageEntry items marked NeedsFetch; a null result means no URL was obtained.
        /// </summary>
        Task<string?> FetchWebPageUrlAsync(string pageKey, CancellationToken ct = default);
    }
}
