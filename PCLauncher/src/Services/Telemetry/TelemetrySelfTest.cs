/*
 * Runs in-process assertions over the telemetry code: heartbeat field generation, activation
 * reported only once for a base directory, and heartbeat command mapping. Assert throws
 * InvalidOperationException at the first failed check, and RunAll catches it and logs an error. A
 * failure therefore skips the remaining tests but never escapes. The Conditional attribute drops
 * calls to RunAll from builds without the DEBUG symbol.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using PCLauncher.Models;
using PCLauncher.Models.Telemetry;

namespace PCLauncher.Services.Telemetry
{
    /// <summary>
    /// 遥测算法自检（仅 DEBUG 构建下调用）。
    /// 覆盖：hToken 稳定性 / sign 复刻 / 激活幂等 / 指令映射。
    /// </summary>
    public static class TelemetrySelfTest
    {
        [Conditional("DEBUG")]
        public static void RunAll()
        {
            try
            {
                TestHeartbeatHtoken();
                TestActivationIdempotent();
                TestPlayerCommandMapping();
                Logger.Info("[TelemetrySelfTest] 全部断言通过");
            }
            catch (Exception ex)
            {
                Logger.Error("[TelemetrySelfTest] 失败", ex);
            }
        }

        private static void TestHeartbeatHtoken()
        {
            // BuildHeartbeatParams uses its appId argument, not ctx.AppId; both are "20048" here,
            // so either one gives the same tokens.
            var ctx = new HeartbeatContext
            {
                AppId = "20048", UserId = "u123", UserName = "testuser",
                STime = 1700000000L, Random = "abc", MType = 1,
                Os = "Windows 7", Uuid = "uuid-x", Version = "1.0.0", Resolution = "1920x1080"
            };
            var form = NorvefenTelemetry.BuildHeartbeatParams(ctx, "20048");
            // MD5 hex is 32 characters; IsHex accepts either letter case, so these checks do not
            // depend on SignHelper's casing.
            Assert(form.TryGetValue("hToken", out var h) && h.Length == 32 && IsHex(h), "hToken 应为 32 位 hex");
            Assert(form.TryGetValue("sign", out var s) && s.Length == 32 && IsHex(s), "sign 应为 32 位 hex");
            Assert(form.TryGetValue("code", out var c) && c.Length == 32 && IsHex(c), "code 应为 32 位 hex");
            Assert(form.TryGetValue("user_name", out var un) && un == "testuser", "user_name 应为 testuser");
            Assert(form.TryGetValue("rpType", out var rp) && rp == "yy_game", "rpType 应为 yy_game");
            var form2 = NorvefenTelemetry.BuildHeartbeatParams(ctx, "20048");
            // Two builds from one context: hToken must match because its inputs are fixed, while
            // sign must differ because each call hashes a new GUID into code.
            Assert(form["hToken"] == form2["hToken"], "同输入 hToken 应稳定");
            Assert(form["sign"]   != form2["sign"],   "sign 因 code 随机应不同");
            Logger.Info("[TelemetrySelfTest] hToken/sign/code/user_name/rpType OK");
        }

        private static void TestActivationIdempotent()
        {
            // A unique temp folder isolates whatever ActivationService stores under its base
            // directory, so state from earlier runs cannot make the first call look like a repeat.
            var tmp = Path.Combine(Path.GetTempPath(), "tel_self_test_" + Guid.NewGuid().ToString("N"));
            try
            {
                var svc = new ActivationService(tmp);
                var fake = new FakeTelemetry();
                var ctx = new InstallActivation { AppId = "20048", UserId = "u123", IsFirst = true };
                // GetResult blocks until the task completes; with the same context the first call
                // must return true and the second false.
                Assert(svc.EnsureReportedAsync(fake, ctx, CancellationToken.None).GetAwaiter().GetResult(), "首次应触发上报");
                Assert(!svc.EnsureReportedAsync(fake, ctx, CancellationToken.None).GetAwaiter().GetResult(), "二次应跳过（标记幂等）");
                // The count shows the second call skipped the telemetry call, rather than sending
                // it and returning false.
                Assert(fake.CallCount == 1, "ReportActivationAsync 仅调用一次");
                Logger.Info("[TelemetrySelfTest] 激活幂等 OK");
            }
            finally
            {
                // Cleanup errors are swallowed so they cannot replace an assertion failure thrown
                // from the try block.
                try { Directory.Delete(tmp, recursive: true); } catch { }
            }
        }

        private static void TestPlayerCommandMapping()
        {
            // Known RawPlayero strings map to their kinds; the dialog case also checks that
            // DataTips and Button become Message and ButtonText.
            Assert(HeartbeatEngine.MapCommand(new HeartbeatResponse { RawPlayero = "user_logout" }).Kind == PlayerCommandKind.UserLogout, "user_logout");
            Assert(HeartbeatEngine.MapCommand(new HeartbeatResponse { RawPlayero = "app_logout" }).Kind  == PlayerCommandKind.AppLogout, "app_logout");
            Assert(HeartbeatEngine.MapCommand(new HeartbeatResponse { RawPlayero = "game_role_logout" }).Kind == PlayerCommandKind.GameRoleLogout, "game_role_logout");
            var dlg = HeartbeatEngine.MapCommand(new HeartbeatResponse { RawPlayero = "dialog", DataTips = "维护中", Button = "确定" });
            Assert(dlg.Kind == PlayerCommandKind.Dialog && dlg.Message == "维护中" && dlg.ButtonText == "确定", "dialog 解析");
            Assert(HeartbeatEngine.MapCommand(new HeartbeatResponse { RawPlayero = "passportCheck" }).Kind == PlayerCommandKind.PassportCheck, "passportCheck");
            Assert(HeartbeatEngine.MapCommand(new HeartbeatResponse { RawPlayero = "weird_cmd" }).Kind == PlayerCommandKind.Raw, "未知指令落入 Raw");
            // A default response maps to None, while NeedLogout alone must give UserLogout even
            // without a command string.
            Assert(HeartbeatEngine.MapCommand(new HeartbeatResponse()).Kind == PlayerCommandKind.None, "空响应 None");
            Assert(HeartbeatEngine.MapCommand(new HeartbeatResponse { NeedLogout = true }).Kind == PlayerCommandKind.UserLogout, "NeedLogout 应强制 UserLogout");
            Logger.Info("[TelemetrySelfTest] 指令映射 OK");
        }

        /// <summary>
        /// Throwing, rather than returning false, is what makes RunAll stop at the first failed
        /// check.
        /// </summary>
        private static void Assert(bool cond, string msg) { if (!cond) throw new InvalidOperationException("断言失败: " + msg); }
        /// <summary>
        /// Accepts 0-9, a-f and A-F; an empty string passes, so callers check the length
        /// separately.
        /// </summary>
        private static bool IsHex(string s) { foreach (var ch in s) if (!(ch is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F')) return false; return true; }

        /// <summary>
        /// Stub that counts ReportActivationAsync calls and always succeeds; heartbeat and DOT
        /// calls return fixed results.
        /// </summary>
        private sealed class FakeTelemetry : IChannelTelemetry
        {
            public int CallCount { get; private set; }
            public SdkType Kind => SdkType.Norvefen;
            public System.Threading.Tasks.Task<HeartbeatResponse> SendHeartbeatAsync(HeartbeatContext ctx, CancellationToken ct = default)
                => System.Threading.Tasks.Task.FromResult(new HeartbeatResponse { Code = 0 });
            public System.Threading.Tasks.Task<bool> ReportActivationAsync(InstallActivation ctx, CancellationToken ct = default)
            { CallCount++; return System.Threading.Tasks.Task.FromResult(true); }
            public System.Threading.Tasks.Task<bool> ReportDotAsync(DotContext ctx, CancellationToken ct = default)
                => System.Threading.Tasks.Task.FromResult(true);
        }
    }
}
