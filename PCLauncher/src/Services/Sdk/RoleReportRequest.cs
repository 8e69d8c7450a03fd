/*
 * Plain data for one role report, naming the game, channel, app, user, server and role along with
 * its levels and balance. ISdkProvider.ReportRoleAsync receives it. String fields default to "",
 * so none of them is null when left unset.
 */
namespace PCLauncher.Services.Sdk
{
    /// <summary>角色上报内容（网页桥 role_report）。</summary>
    public class RoleReportRequest
    {
        public string GameId { get; set; } = "";
        public string ChannelId { get; set; } = "";
        public string AppId { get; set; } = "";
        public string UserId { get; set; } = "";
        public string ServerId { get; set; } = "";
        public string ServerName { get; set; } = "";
        public string RoleId { get; set; } = "";
        public string RoleName { get; set; } = "";
        public int RoleLevel { get; set; }
        public int VipLevel { get; set; }
        /// <summary>
        /// Decimal keeps currency amounts exact, with no binary rounding.
        /// </summary>
        public decimal Balance { get; set; }
    }
}
