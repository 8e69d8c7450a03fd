/*
 * Defines the payloads and results of the launcher's reporting. These cover heartbeat parameters
 * and the server's reply, commands a reply can carry to the player, install activation records,
 * and named tracking events with extra form fields. Every string property starts empty rather than
 * null, except the optional reply texts in HeartbeatResponse.
 */
using System.Collections.Generic;

namespace PCLauncher.Models.Telemetry
{
    /// <summary>一次心跳的参数；STime 与 Random 在一个会话内不变。</summary>
    public class HeartbeatContext
    {
        public string AppId { get; set; } = "";
        public string UserId { get; set; } = "";
        public string UserName { get; set; } = "";
        /// <summary>会话开始（Unix 秒）。</summary>
        public long STime { get; set; }
        /// <summary>本次心跳时刻（Unix 秒）。</summary>
        public long HTime { get; set; }
        /// <summary>心跳间隔（秒）。</summary>
        public int HSec { get; set; }
        public string Random { get; set; } = "";
        public int MType { get; set; }
        public string Os { get; set; } = "";
        public string Uuid { get; set; } = "";
        public string Version { get; set; } = "";
        public string Resolution { get; set; } = "";
    }

    /// <summary>
    /// The reply keeps the command as raw text next to separate tip, button and logout fields.
    /// </summary>
    public class HeartbeatResponse
    {
        public int Code { get; set; }
        /// <summary>服务端下发的指令原文（playero）。</summary>
        public string? RawPlayero { get; set; }
        public string? DataTips { get; set; }
        public string? Button { get; set; }
        public bool NeedLogout { get; set; }
    }

    public enum PlayerCommandKind
    {
        None,
        UserLogout,
        AppLogout,
        GameRoleLogout,
        Dialog,
        PassportCheck,
        Raw,
    }

    /// <summary>心跳下发给玩家的指令。</summary>
    public class PlayerCommand
    {
        public PlayerCommandKind Kind { get; set; }
        public string Message { get; set; } = "";
        public string ButtonText { get; set; } = "";
    }

    /// <summary>安装激活上报内容。</summary>
    public class InstallActivation
    {
        public string AppId { get; set; } = "";
        public string GameId { get; set; } = "";
        public string UserId { get; set; } = "";
        public string UserName { get; set; } = "";
        public string AgentId { get; set; } = "";
        public string PlaceId { get; set; } = "";
        public string SourceId { get; set; } = "";
        public string SystemVersion { get; set; } = "";
        public string Resolution { get; set; } = "";
        public string Uuid { get; set; } = "";
        /// <summary>
        /// The log time is kept as text, not as a date type.
        /// </summary>
        public string LogTime { get; set; } = "";
        public bool IsFirst { get; set; }
    }

    /// <summary>埋点事件；Extra 各项并入上报表单。</summary>
    public class DotContext
    {
        public string Event { get; set; } = "";
        /// <summary>
        /// Extra starts empty, so an event with no additional fields needs no setup.
        /// </summary>
        public Dictionary<string, string> Extra { get; set; } = new Dictionary<string, string>();
    }
}
