using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using DevServer;
using PCLauncher.Models;

namespace Launcher.Tests.Services
{
    /// <summary>
    /// A copy of stubs/site served by the DevServer stand-in on a free port (its URLs moved from
    /// port 8080 to that port), plus temp folders removed afterwards. Also a class fixture.
    /// </summary>
    public sealed class Site : IDisposable
    {
        private static readonly string Source = SiteDir();
        private readonly string _base = Path.Combine(Path.GetTempPath(), "svc_" + Guid.NewGuid().ToString("N"));

        public Server Server { get; }
        public string Dir => Server.Root;
        public HttpClient Http { get; } = new HttpClient(new HttpClientHandler { UseProxy = false });

        public Site()
        {
            Server = new Server(Path.Combine(_base, "site"));
            foreach (string file in Directory.GetFiles(Source, "*", SearchOption.AllDirectories))
            {
                string dest = Path.Combine(Dir, file.Substring(Source.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                if (file.EndsWith(".json")) File.WriteAllText(dest, File.ReadAllText(file).Replace("http://127.0.0.1:8080", Server.BaseUrl.TrimEnd('/')));
                else File.Copy(file, dest);
            }
            Server.Start();
        }

        public string Url(string path) => Server.BaseUrl + path;

        public string NewDir() => Directory.CreateDirectory(Path.Combine(_base, Guid.NewGuid().ToString("N"))).FullName;

        public List<RequestRecord> Requests(string path) => Server.Requests.Where(r => r.Path == "/" + path).ToList();

        public RequestRecord Last(string path) => Requests(path).Last();

        /// <summary>The sample launcher_config.json, its URLs on this server.</summary>
        public LauncherConfig Config() => JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(Path.Combine(Dir, "launcher_config.json")));

        /// <summary>The sample config's channel (the Norvefen one), as App picks it.</summary>
        public ChannelConfig Channel()
        {
            var cfg = Config();
            return cfg.Channels.First(c => c.Id == cfg.ChannelId);
        }

        /// <summary>The "latest" entry of a manifest in stubs/site.</summary>
        public JsonElement Latest(string rel) =>
            JsonDocument.Parse(File.ReadAllText(Path.Combine(Dir, rel))).RootElement.GetProperty("latest");

        public void Dispose()
        {
            Server.Dispose();
            Http.Dispose();
            try { Directory.Delete(_base, true); } catch { }
        }

        private static string SiteDir([CallerFilePath] string here = "") =>
            Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here), "..", "..", "..", "stubs", "site"));
    }

    /// <summary>Collects reports on the calling thread (Progress&lt;T&gt; would post them later).</summary>
    public sealed class Sink<T> : IProgress<T>
    {
        public List<T> Items { get; } = new List<T>();
        public void Report(T value) { lock (Items) Items.Add(value); }
    }
}
