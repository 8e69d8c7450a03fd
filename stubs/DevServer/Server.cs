// Stand-in for the launcher's servers (not part of the product). Static files from a folder, with
// HEAD and single byte ranges (206, or 416 with "Content-Range: bytes */N"; a Range it cannot serve,
// such as several ranges or an end before its start, is ignored: 200 with the whole file), plus API
// paths that partial class files register in Api. Every request is recorded in Requests for tests.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DevServer
{
    /// <summary>One request as the server saw it.</summary>
    public sealed class RequestRecord
    {
        public string Method { get; set; } = "";
        public string Path { get; set; } = "";
        public string Query { get; set; } = "";
        public string? Range { get; set; }
        public string Body { get; set; } = "";
        public Dictionary<string, string> Form { get; set; } = new Dictionary<string, string>();
    }

    public sealed partial class Server : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private Thread? _thread;

        /// <summary>API handlers by path ("/v2023/web/login"); each returns the JSON answer.</summary>
        public Dictionary<string, Func<RequestRecord, string>> Api { get; } =
            new Dictionary<string, Func<RequestRecord, string>>(StringComparer.OrdinalIgnoreCase);

        public ConcurrentQueue<RequestRecord> Requests { get; } = new ConcurrentQueue<RequestRecord>();
        public string Root { get; }
        public int Port { get; }
        public string BaseUrl => "http://127.0.0.1:" + Port + "/";

        /// <param name="port">0 picks a free port.</param>
        public Server(string root, int port = 0)
        {
            Root = Path.GetFullPath(root);
            Port = port > 0 ? port : FreePort();
            _listener.Prefixes.Add(BaseUrl);
            RegisterApi();
        }

        partial void RegisterApi();

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        public void Start()
        {
            _listener.Start();
            _thread = new Thread(Loop) { IsBackground = true, Name = "DevServer" };
            _thread.Start();
        }

        private void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var res = ctx.Response;
            try
            {
                var rec = new RequestRecord
                {
                    Method = req.HttpMethod,
                    Path = Uri.UnescapeDataString(req.Url.AbsolutePath),
                    Query = req.Url.Query,
                    Range = req.Headers["Range"],
                };
                if (req.HasEntityBody)
                    using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) rec.Body = r.ReadToEnd();
                foreach (var pair in (rec.Body.Length > 0 && !rec.Body.TrimStart().StartsWith("{") ? rec.Body : rec.Query.TrimStart('?')).Split('&'))
                {
                    int eq = pair.IndexOf('=');
                    if (eq > 0) rec.Form[Uri.UnescapeDataString(pair.Substring(0, eq).Replace('+', ' '))] = Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
                }
                Requests.Enqueue(rec);

                if (Api.TryGetValue(rec.Path, out var handler))
                {
                    Send(res, 200, "application/json", Encoding.UTF8.GetBytes(handler(rec)));
                    return;
                }
                ServeFile(req, res, rec);
            }
            catch (Exception ex)
            {
                try { Send(res, 500, "text/plain", Encoding.UTF8.GetBytes(ex.Message)); } catch { }
            }
        }

        private void ServeFile(HttpListenerRequest req, HttpListenerResponse res, RequestRecord rec)
        {
            string full = Path.GetFullPath(Path.Combine(Root, rec.Path.TrimStart('/')));
            if (!full.StartsWith(Root, StringComparison.Ordinal) || !File.Exists(full))
            {
                Send(res, 404, "text/plain", Encoding.UTF8.GetBytes("not found"));
                return;
            }
            byte[] data = File.ReadAllBytes(full);
            long len = data.Length, start = 0, end = len - 1;
            int status = 200;
            res.AddHeader("Accept-Ranges", "bytes");
            var parts = rec.Range != null && rec.Range.StartsWith("bytes=") ? rec.Range.Substring(6).Split('-') : new string[0];
            long first = -1, last = -1;
            if (parts.Length == 2 && (parts[0].Length > 0 || parts[1].Length > 0)
                && (parts[0].Length == 0 || long.TryParse(parts[0], out first)) && (parts[1].Length == 0 || long.TryParse(parts[1], out last))
                && (first < 0 || last < 0 || first <= last))
            {
                start = first >= 0 ? first : Math.Max(0, len - last);
                if (first >= 0 && last >= 0) end = Math.Min(last, len - 1);
                if (start >= len)
                {
                    res.AddHeader("Content-Range", "bytes */" + len);
                    Send(res, 416, "text/plain", new byte[0]);
                    return;
                }
                status = 206;
                res.AddHeader("Content-Range", "bytes " + start + "-" + end + "/" + len);
            }
            var body = new byte[end - start + 1];
            Array.Copy(data, start, body, 0, body.Length);
            Send(res, status, ContentType(full), req.HttpMethod == "HEAD" ? null : body, body.Length);
        }

        private static string ContentType(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".json": return "application/json";
                case ".png": return "image/png";
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".html": return "text/html";
                default: return "application/octet-stream";
            }
        }

        private static void Send(HttpListenerResponse res, int status, string type, byte[]? body, long length = -1)
        {
            res.StatusCode = status;
            res.ContentType = type;
            res.ContentLength64 = length >= 0 ? length : body?.Length ?? 0;
            if (body != null && body.Length > 0) res.OutputStream.Write(body, 0, body.Length);
            res.Close();
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch { }
        }
    }
}
