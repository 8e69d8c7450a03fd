/*
 * Reports an install activation at most once per app id. It checks for a marker file under the
 * _state folder first, and writes that marker only after the telemetry call reports success.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PCLauncher.Models.Telemetry;

namespace PCLauncher.Services.Telemetry
{
    /// <summary>
    /// 安装激活只报一次：上报成功后写标记 _state/activation_&lt;appid&gt;（baseDir 或启动器目录下），
    /// 标记存在则跳过。
    /// </summary>
    public sealed class ActivationService
    {
        private readonly string _stateDir;

        public ActivationService(string? baseDir)
        {
            _stateDir = Path.Combine(baseDir ?? AppContext.BaseDirectory, "_state");
        }

        /// <summary>true = 本次已上报；false = 已报过而跳过，或上报失败（下次再试）。</summary>
        public async Task<bool> EnsureReportedAsync(IChannelTelemetry telemetry, InstallActivation ctx, CancellationToken ct)
        {
            var marker = Path.Combine(_stateDir, "activation_" + ctx.AppId);
            if (File.Exists(marker)) return false;
            // A failed report writes no marker, so the next call tries again.
            if (!await telemetry.ReportActivationAsync(ctx, ct)) return false;
            Directory.CreateDirectory(_stateDir);
            // The marker holds the activation's log time, but only its existence is ever checked.
            File.WriteAllText(marker, ctx.LogTime);
            return true;
        }
    }
}
