/*
 * Ties one login session to channel telemetry. BeginSessionAsync starts the heartbeat for the
 * user, then asks ActivationService to report the install activation; EndSession stops the
 * heartbeat. An interlocked 0/1 flag makes a second begin stop the running heartbeat first, and
 * makes a repeated end do nothing. Commands from the heartbeat engine are re-raised from this
 * object, and activation and DOT errors are logged, never thrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PCLauncher.Models.Telemetry;
using PCLauncher.Services.Sdk;

namespace PCLauncher.Services.Telemetry
{
    /// <summary>
    /// 渠道遥测统一编排：激活上报（幂等）+ 心跳引擎 + 指令回调。
    /// 注销/退出时 <see cref="EndSession"/>。
    /// </summary>
    public sealed class TelemetryCoordinator : IDisposable
    {
        private readonly IChannelTelemetry _telemetry;
        private readonly HeartbeatEngine   _heartbeat;
        private readonly ActivationService _activation;
        private readonly string _launcherVersion;
        private readonly string _uuid;
        private readonly string _os;

        private int _sessionActive; // 0/1 防重入

        public event EventHandler<PlayerCommand>? PlayerCommandReceived;

        public TelemetryCoordinator(IChannelTelemetry telemetry, string launcherVersion, string uuid, string os, string baseDir = null)
        {
            _telemetry        = telemetry;
            _heartbeat        = new HeartbeatEngine(telemetry);
            _activation       = new ActivationService(baseDir);
            _launcherVersion  = launcherVersion;
            _uuid             = uuid;
            _os               = os;

            // Re-raised with this coordinator as sender; the outer event is read on each command,
            // so handlers attached later still receive commands.
            _heartbeat.PlayerCommandReceived += (_, cmd) => PlayerCommandReceived?.Invoke(this, cmd);
        }

        /// <summary>
        /// 在登录成功后调用：先启动心跳，再发激活（幂等，由 <see cref="ActivationService.EnsureReportedAsync"/> 判定）。
        /// 传入 <paramref name="resolution"/> 作为屏幕分辨率。
        /// </summary>
        public async Task BeginSessionAsync(SdkUserInfo user, string resolution = "", int mtype = 1, CancellationToken ct = default)
        {
            // Exchange returns the old value: 1 means a session was already running, so its
            // heartbeat is stopped before the new start, and the flag stays 1.
            if (Interlocked.Exchange(ref _sessionActive, 1) == 1)
                StopInternal(); // 防重入，先停旧心跳

            // The heartbeat starts before activation, so it keeps running even if activation
            // throws or is cancelled.
            _heartbeat.Start(user, _os, _uuid, _launcherVersion, resolution, mtype);

            try
            {
                // GameId falls back to AppId and then to empty. PlaceId is left empty, which
                // NorvefenTelemetry replaces with the channel's place id. IsFirst is always true;
                // whether to report at all is left to ActivationService.
                var ctx = new InstallActivation
                {
                    AppId         = user.AppId ?? "",
                    GameId        = user.GameId ?? user.AppId ?? "",
                    UserId        = user.UserId,
                    UserName      = user.UserName ?? "",
                    AgentId       = user.ChannelId ?? "",
                    PlaceId       = "",
                    SourceId      = "",
                    IsFirst       = true,
                    SystemVersion = _os,
                    Resolution    = resolution,
                    Uuid          = _uuid,
                    LogTime       = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString()
                };
                // Every exception here, cancellation included, is caught below and only logged.
                await _activation.EnsureReportedAsync(_telemetry, ctx, ct);
            }
            catch (Exception ex)
            {
                Logger.Warn("激活上报编排失败: " + ex.Message);
            }
        }

        public void EndSession()
        {
            // Swapping in 0 returns the prior state, so only the first end after a begin stops the
            // heartbeat.
            if (Interlocked.Exchange(ref _sessionActive, 0) == 0) return;
            StopInternal();
        }

        /// <summary>业务 DOT 上报入口。</summary>
        public async Task ReportDotAsync(string eventName, CancellationToken ct = default)
        {
            // Only the event name is set; any exception, cancellation included, is logged and
            // swallowed.
            try { await _telemetry.ReportDotAsync(new DotContext { Event = eventName }, ct); }
            catch (Exception ex) { Logger.Warn($"埋点上报失败({eventName}): {ex.Message}"); }
        }

        private void StopInternal()
        {
            // Stop errors are swallowed, so a session switch or disposal still carries on.
            try { _heartbeat.Stop(); } catch { }
        }

        public void Dispose()
        {
            // Ends the session before disposing the engine, so the heartbeat is stopped first.
            EndSession();
            _heartbeat.Dispose();
        }
    }
}
