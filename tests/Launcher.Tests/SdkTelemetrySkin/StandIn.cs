using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DevServer;
using PCLauncher.Models;

namespace Launcher.Tests.SdkTelemetrySkin
{
    /// <summary>The DevServer stand-in on a free port, plus temp folders removed afterwards.</summary>
    public sealed class StandIn : IDisposable
    {
        private readonly string _base = Path.Combine(Path.GetTempPath(), "sts_" + Guid.NewGuid().ToString("N"));

        public Server Server { get; }
        public string Root => Server.Root;

        public StandIn()
        {
            Server = new Server(Directory.CreateDirectory(Path.Combine(_base, "site")).FullName);
            Server.Start();
        }

        public string NewDir() => Directory.CreateDirectory(Path.Combine(_base, Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>A client that sends the SDK's fixed host to the stand-in.</summary>
        public HttpClient SdkClient() => new HttpClient(new ToStandIn(new Uri(Server.BaseUrl)));

        public RequestRecord Last(string path) => Server.Requests.Last(r => r.Path == path);
        public int Count(string path) => Server.Requests.Count(r => r.Path == path);

        public static ChannelConfig Channel() => new ChannelConfig
        {
            Id = "t", Sdk = SdkType.Norvefen, AppId = "20048", AgentId = "7", PlaceId = "9", NorvefenAppKey = "k"
        };

        public LauncherConfig Config() => new LauncherConfig
        {
            HeartbeatUrl = Server.BaseUrl + "wap/heart",
            ActivationUrl = Server.BaseUrl + "web/installLog.php",
            DotUrl = Server.BaseUrl + "pcweb/log/dot"
        };

        public void Dispose()
        {
            Server.Dispose();
            try { Directory.Delete(_base, true); } catch { }
        }

        private sealed class ToStandIn : DelegatingHandler
        {
            private readonly Uri _base;
            public ToStandIn(Uri b) : base(new HttpClientHandler { UseProxy = false }) { _base = b; }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
            {
                req.RequestUri = new Uri(_base, req.RequestUri.PathAndQuery);
                return base.SendAsync(req, ct);
            }
        }
    }
}
