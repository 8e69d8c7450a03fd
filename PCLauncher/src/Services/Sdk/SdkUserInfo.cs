/*
 * Plain data for a logged-in user. GameLauncher passes it to LoginInfoSerializer.Write for the
 * game's login file, and a null user makes the launcher delete that file instead. UserId and Sign
 * default to "", while the other identifiers may be null.
 */
using System.Collections.Generic;

namespace PCLauncher.Services.Sdk
{
    /// <summary>SDK 登录成功后的用户信息；交给心跳、激活上报和游戏登录文件。</summary>
    public class SdkUserInfo
    {
        public string UserId { get; set; } = "";
        public string? UserName { get; set; }
        public string? AppId { get; set; }
        public string? ChannelId { get; set; }
        public string? GameId { get; set; }
        /// <summary>登录令牌。</summary>
        public string Sign { get; set; } = "";
        /// <summary>登录时刻（Unix 秒）。</summary>
        public long Timestamp { get; set; }
        /// <summary>登录响应 data 的全部字段，外加 session_id。</summary>
        public Dictionary<string, string>? Extra { get; set; }
    }
}
