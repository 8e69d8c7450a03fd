/*
 * Abstracts the channel's reporting calls: a heartbeat returns a response to map into commands,
 * while activation and dot reports return a success flag.
 */
using System.Threading;
using System.Threading.Tasks;
using PCLauncher.Models.Telemetry;

namespace PCLauncher.Services.Telemetry
{
    /// <summary>渠道遥测：心跳、安装激活、埋点。</summary>
    public interface IChannelTelemetry
    {
        Task<HeartbeatResponse> SendHeartbeatAsync(HeartbeatContext ctx, CancellationToken ct = default);
        Task<bool> ReportActivationAsync(InstallActivation ctx, CancellationToken ct = default);
        Task<bool> ReportDotAsync(DotContext ctx, CancellationToken ct = default);
    }
}
