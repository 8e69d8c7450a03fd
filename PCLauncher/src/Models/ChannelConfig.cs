/*
 * Describes one channel as read from JSON: display data, SDK type, skin, generic ids, Norvefen
 * account fields and remote page addresses. The Resolved members reconcile the dedicated numeric
 * Norvefen fields with the generic string ids, each side falling back to the other.
 */
using System.Text.Json.Serialization;

namespace PCLauncher.Models
{
    /// <summary>
    /// 一个渠道的定义（LauncherConfig.Channels 中 Id == ChannelId 的那项）。
    /// Resolved* 取专用字段，未填时回落到通用 id。
    /// </summary>
    public class ChannelConfig
    {
        public string Id { get; set; } = "";
        public string DisplayName { get; set; } = "";
        /// <summary>JSON 里写枚举名（"None" / "Norvefen"）。</summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public SdkType Sdk { get; set; }
        /// <summary>皮肤：本地皮肤 id，或 http(s) 皮肤清单地址。</summary>
        public string? Skin { get; set; }

        // ---- 通用 id（传给游戏/上报）----
        public string? AppId { get; set; }
        public string? AgentId { get; set; }
        public string? AdId { get; set; }
        public string? GameId { get; set; }
        public string? PlaceId { get; set; }

        // ---- Norvefen 账号接口 ----
        public int NorvefenAppId { get; set; }
        public long NorvefenAgentId { get; set; }
        public long NorvefenPlaceId { get; set; }
        /// <summary>签名密钥。</summary>
        public string? NorvefenAppKey { get; set; }

        // ---- 远程界面 ----
        public string? NewsUrl { get; set; }
        public string? FlashUrl { get; set; }
        public string? ConfigUrl { get; set; }
        public string? BgUrl { get; set; }
        /// <summary>整页网页启动器地址（有值时替换本地新闻面板）。</summary>
        public string? LauncherWebUrl { get; set; }
        public bool ShowNews { get; set; } = true;

        /// <summary>
        /// The numeric forms prefer the dedicated field when it is non-zero and otherwise parse the
        /// generic string. For example, NorvefenAppId 0 with AppId "1234" gives 1234, while AppId
        /// "abc" gives 0.
        /// </summary>
        public int ResolvedNorvefenAppId => NorvefenAppId != 0 ? NorvefenAppId : int.TryParse(AppId, out int v) ? v : 0;
        public long ResolvedNorvefenAgentId => NorvefenAgentId != 0 ? NorvefenAgentId : ParseId(AgentId);
        public long ResolvedNorvefenPlaceId => NorvefenPlaceId != 0 ? NorvefenPlaceId : ParseId(PlaceId);

        /// <summary>
        /// The string forms reverse that priority: a non-blank generic id wins, then a non-zero
        /// numeric field as text, then "". For example, AgentId null with NorvefenAgentId 88 gives
        /// "88".
        /// </summary>
        public string ResolvedAppId => Pick(AppId, NorvefenAppId);
        public string ResolvedChannelId => Pick(AgentId, NorvefenAgentId);
        public string ResolvedPlaceId => Pick(PlaceId, NorvefenPlaceId);
        /// <summary>
        /// This falls back through ResolvedAppId, so a blank GameId can end up as the Norvefen app
        /// id in text form. ResolvedAdId chains through ResolvedPlaceId the same way.
        /// </summary>
        public string ResolvedGameId => string.IsNullOrWhiteSpace(GameId) ? ResolvedAppId : GameId!;
        /// <summary>广告标识；未填时用投放位 id。</summary>
        public string ResolvedAdId => string.IsNullOrWhiteSpace(AdId) ? ResolvedPlaceId : AdId!;

        private static string Pick(string? id, long fallback) =>
            !string.IsNullOrWhiteSpace(id) ? id! : fallback != 0 ? fallback.ToString() : "";

        private static long ParseId(string? s) => long.TryParse(s, out long v) ? v : 0;
    }
}
