/*
 * Sends heartbeats through an IChannelTelemetry and turns each response into a player command,
 * which is raised as an event. Start builds one context per session and runs the loop on the
 * thread pool. Stop cancels the current loop's token, and Start calls Stop first, so a restart
 * ends the previous session. Errors other than cancellation are logged, and the loop carries on.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PCLauncher.Models.Telemetry;
using PCLauncher.Services.Sdk;

namespace PCLauncher.Services.Telemetry
{
    /// <summary>
    /// 心跳引擎：Start 后立即发一次，之后每 60 秒一次，直到 Stop。
    /// 每次的响应映射为 <see cref="PlayerCommand"/>，非 None 时抛出 PlayerCommandReceived。
    /// </summary>
    public sealed class HeartbeatEngine : IDisposable
    {
        private const int IntervalSeconds = 60;
        private readonly IChannelTelemetry _telemetry;
        private CancellationTokenSource? _cts;

        public event EventHandler<PlayerCommand>? PlayerCommandReceived;

        public HeartbeatEngine(IChannelTelemetry telemetry)
        {
            _telemetry = telemetry;
        }

        public void Start(SdkUserInfo user, string os, string uuid, string version, string resolution, int mtype)
        {
            // An earlier loop is cancelled before the new session starts, and it exits at its next
            // cancellation check.
            Stop();
            var cts = new CancellationTokenSource();
            _cts = cts;
            // sTime 与 random 整个会话固定，hToken 因此稳定
            var ctx = new HeartbeatContext
            {
                AppId = user.AppId ?? "", UserId = user.UserId, UserName = user.UserName ?? "",
                STime = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), HSec = IntervalSeconds,
                Random = Guid.NewGuid().ToString("N"), MType = mtype,
                Os = os, Uuid = uuid, Version = version, Resolution = resolution
            };
            // The loop captures this session's token, so a later Start swaps in a new source
            // without affecting the new loop's token.
            _ = Task.Run(() => LoopAsync(ctx, cts.Token));
        }

        /// <summary>
        /// Exchange takes and clears the field atomically, so two concurrent Stop calls cannot both
        /// cancel the same source.
        /// </summary>
        public void Stop() => Interlocked.Exchange(ref _cts, null)?.Cancel();

        private async Task LoopAsync(HeartbeatContext ctx, CancellationToken ct)
        {
            while (true)
            {
                try
                {
                    // HTime is the only context field updated per beat; all the others stay as
                    // built in Start.
                    ctx.HTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    var cmd = MapCommand(await _telemetry.SendHeartbeatAsync(ctx, ct));
                    // The event is raised on the loop's thread-pool thread, so UI handlers must
                    // marshal to the dispatcher themselves.
                    if (cmd.Kind != PlayerCommandKind.None) PlayerCommandReceived?.Invoke(this, cmd);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                catch (Exception ex) { Logger.Warn("心跳失败: " + ex.Message); }

                // This wait also follows a failed send, so a retry happens only after the full 60
                // seconds; cancellation during the wait ends the loop.
                try { await Task.Delay(TimeSpan.FromSeconds(IntervalSeconds), ct); }
                catch (OperationCanceledException) { return; }
            }
        }

        /// <summary>NeedLogout 优先；其余按 playero 原文映射，未知指令为 Raw，空为 None。</summary>
        public static PlayerCommand MapCommand(HeartbeatResponse r)
        {
            // NeedLogout wins over playero, e.g. NeedLogout with playero dialog gives UserLogout;
            // matching is case-sensitive, so User_Logout maps to Raw.
            var kind = r.NeedLogout ? PlayerCommandKind.UserLogout : r.RawPlayero switch
            {
                null or "" => PlayerCommandKind.None,
                "user_logout" => PlayerCommandKind.UserLogout,
                "app_logout" => PlayerCommandKind.AppLogout,
                "game_role_logout" => PlayerCommandKind.GameRoleLogout,
                "dialog" => PlayerCommandKind.Dialog,
                "passportCheck" => PlayerCommandKind.PassportCheck,
                _ => PlayerCommandKind.Raw,
            };
            // Missing tip or button text becomes an empty string.
            return new PlayerCommand { Kind = kind, Message = r.DataTips ?? "", ButtonText = r.Button ?? "" };
        }

        public void Dispose() => Stop();
    }
}
