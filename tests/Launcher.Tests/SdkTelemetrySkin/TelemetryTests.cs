using System.IO;
using System.Threading.Tasks;
using Launcher.Tests.Services;
using PCLauncher.Models.Telemetry;
using PCLauncher.Services.Sdk;
using PCLauncher.Services.Telemetry;
using Xunit;

namespace Launcher.Tests.SdkTelemetrySkin
{
    // Telemetry goes to the stand-in through the sample config's HeartbeatUrl, ActivationUrl and DotUrl.
    public class TelemetryTests : IClassFixture<Site>
    {
        private readonly Site _s;
        public TelemetryTests(Site s) { _s = s; }

        private NorvefenTelemetry Telemetry() => new NorvefenTelemetry(null!, _s.Channel(), _s.Config());

        /// <summary>The stand-in answers user_id's heartbeats with this body.</summary>
        private void HeartAnswer(string userId, string body) =>
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(_s.Dir, "heart")).FullName, userId + ".json"), body);

        /// <summary>
        /// Each row gives an answer body and the command expected from it. "playero":"dialog" gives
        /// a Dialog with data_tips and button, and "cmd" or "playero_cmd" name the logout kinds. A
        /// "logout":"1" flag turns a dialog into UserLogout but keeps msg, a non-string playero
        /// gives Raw, and no command field gives None.
        /// </summary>
        [Theory]
        [InlineData("{\"code\":0,\"playero\":\"dialog\",\"data_tips\":\"维护中\",\"button\":\"确定\"}", PlayerCommandKind.Dialog, "维护中", "确定")]
        [InlineData("{\"code\":0,\"cmd\":\"user_logout\"}", PlayerCommandKind.UserLogout, "", "")]
        [InlineData("{\"code\":0,\"playero_cmd\":\"app_logout\"}", PlayerCommandKind.AppLogout, "", "")]
        [InlineData("{\"code\":0,\"playero\":\"dialog\",\"msg\":\"x\",\"logout\":\"1\"}", PlayerCommandKind.UserLogout, "x", "")]
        [InlineData("{\"code\":0,\"playero\":42}", PlayerCommandKind.Raw, "", "")]
        [InlineData("{\"code\":0}", PlayerCommandKind.None, "", "")]
        public async Task HeartbeatAnswerBecomesPlayerCommand(string answer, PlayerCommandKind kind, string message, string button)
        {
            HeartAnswer("u1", answer);
            var ctx = new HeartbeatContext { AppId = "20048", UserId = "u1", UserName = "alice", STime = 1700000000, Random = "r", MType = 1 };

            var cmd = HeartbeatEngine.MapCommand(await Telemetry().SendHeartbeatAsync(ctx));
            Assert.Equal((kind, message, button), (cmd.Kind, cmd.Message, cmd.ButtonText));
            // hToken is the MD5 of AppId, UserId, the literal "yy_gamer" and STime joined
            // together: "20048" + "u1" + "yy_gamer" + "1700000000".
            Assert.Equal(SignHelper.Md5Hex("20048u1yy_gamer1700000000"), _s.Last("wap/heart").Form["hToken"]);
        }

        [Fact]
        public async Task SessionBeatsAtOnceRaisesCommandsAndReportsActivationOnce()
        {
            HeartAnswer("u1", "{\"code\":0,\"playero\":\"dialog\",\"data_tips\":\"hi\"}");
            string dir = _s.NewDir();
            var user = new SdkUserInfo { UserId = "u1", UserName = "alice", AppId = "20048", GameId = "g1", ChannelId = "7" };
            // dir is where the coordinator keeps its _state folder; the activation marker file is
            // checked there below.
            using var tc = new TelemetryCoordinator(Telemetry(), "1.0.0", "uuid-1", "Windows 10/11", dir);
            var got = new TaskCompletionSource<PlayerCommand>();
            tc.PlayerCommandReceived += (_, c) => got.TrySetResult(c);

            await tc.BeginSessionAsync(user, "1920x1080");
            // The first heartbeat's command must arrive within 10 s of BeginSessionAsync. If it
            // times out, WhenAny returns the delay task and the assertion fails.
            Assert.Same(got.Task, await Task.WhenAny(got.Task, Task.Delay(10000)));
            tc.EndSession();
            var cmd = await got.Task;
            Assert.Equal((PlayerCommandKind.Dialog, "hi"), (cmd.Kind, cmd.Message));
            var beat = _s.Last("wap/heart").Form;
            // The beat carries the resolution passed to BeginSessionAsync and the uuid given to
            // the coordinator.
            Assert.Equal(("u1", "uuid-1", "1920x1080", "60"), (beat["user_id"], beat["uuid"], beat["resolution"], beat["hSec"]));
            var act = _s.Last("web/installLog.php").Form;
            Assert.Equal(("g1", "u1", "7", "1"), (act["game_id"], act["uid"], act["agent_id"], act["is_first"]));
            // The activation_<AppId> file marks the activation as reported, which is why the
            // second session below sends no report.
            Assert.True(File.Exists(Path.Combine(dir, "_state", "activation_20048")));

            // A second session beats again but does not report the activation again.
            int reports = _s.Requests("web/installLog.php").Count, beats = _s.Requests("wap/heart").Count;
            await tc.BeginSessionAsync(user);
            // Polls up to 100 × 100 ms = 10 s for the second session's first beat before ending
            // it.
            for (int i = 0; i < 100 && _s.Requests("wap/heart").Count == beats; i++) await Task.Delay(100);
            tc.EndSession();
            Assert.Equal(beats + 1, _s.Requests("wap/heart").Count);
            Assert.Equal(reports, _s.Requests("web/installLog.php").Count);
        }

        [Fact]
        public async Task ActivationIsMarkedOnlyAfterASuccessfulReport()
        {
            var svc = new ActivationService(_s.NewDir());
            var t = Telemetry();
            var ctx = new InstallActivation { AppId = "30001", GameId = "g2", IsFirst = true };

            var standIn = _s.Server.Api["/web/installLog.php"];
            // A handler that answers code 1 makes EnsureReportedAsync return false. After the real
            // handler is restored, the same service reports successfully.
            _s.Server.Api["/web/installLog.php"] = _ => "{\"code\":1}";
            Assert.False(await svc.EnsureReportedAsync(t, ctx, default));
            _s.Server.Api["/web/installLog.php"] = standIn;
            Assert.True(await svc.EnsureReportedAsync(t, ctx, default));
        }

        [Fact]
        public async Task DotReportCarriesEventAndExtra()
        {
            var dot = new DotContext { Event = "launch_click" };
            dot.Extra["scene"] = "main";
            Assert.True(await Telemetry().ReportDotAsync(dot));
            var form = _s.Last("pcweb/log/dot").Form;
            // Entries in Extra are sent as their own form fields next to appid and event.
            Assert.Equal(("1001", "launch_click", "main"), (form["appid"], form["event"], form["scene"]));
        }
    }
}
