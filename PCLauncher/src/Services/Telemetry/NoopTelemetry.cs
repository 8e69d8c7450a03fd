/*
 * Channel telemetry that sends nothing: heartbeats return code 0, and activation and DOT reports
 * return true, all as completed tasks.
 */
using System.Threading;
using System.Threading.Tasks;
using PCLauncher.Models;
using PCLauncher.Models.Telemetry;

namespace PCLauncher.Services.Telemetry
{
    public sealed class NoopTelemetry : IChannelTelemetry
    {
        public SdkType Kind => SdkType.None;
        /// <summary>
        /// Only Code is set, so the response carries no command, dialog text or logout flag.
        /// </summary>
        public Task<HeartbeatResponse> SendHeartbeatAsync(HeartbeatContext ctx, CancellationToken ct = default)
            => Task.FromResult(new HeartbeatResponse { Code = 0 });
        public Task<bool> ReportActivationAsync(InstallActivation ctx, CancellationToken ct = default)
            => Task.FromResult(true);
        public Task<bool> ReportDotAsync(DotContext ctx, CancellationToken ct = default)
            => Task.FromResult(true);
    }
}
