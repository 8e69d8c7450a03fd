/*
 * Keeps one shared HttpClient behind a lock. Get builds it lazily from the first config it
 * receives and ignores later configs until Recreate replaces the client. Create turns the proxy
 * mode into handler settings.
 */
using System;
using System.Net;
using System.Net.Http;
using PCLauncher.Models;

namespace PCLauncher.Services
{
    /// <summary>
    /// 全局共用一个 HttpClient（首次 Get 时按传入的配置创建）；代理按配置 ProxyMode：system = 系统代理，manual = ProxyAddress（可带账号），其它 = 直连。
    /// </summary>
    public static class HttpClientFactory
    {
        private static readonly object Gate = new object();
        private static HttpClient _client;

        public static HttpClient Get(LauncherConfig cfg = null)
        {
            // The lock ensures that concurrent first calls create only one client; cfg matters
            // only on that first call.
            lock (Gate) return _client ??= Create(cfg);
        }

        /// <summary>代理设置改动后重建；旧实例不释放，进行中的请求照常完成。</summary>
        public static HttpClient Recreate(LauncherConfig cfg)
        {
            lock (Gate) return _client = Create(cfg);
        }

        private static HttpClient Create(LauncherConfig cfg)
        {
            var handler = new HttpClientHandler();
            // A null config or a null mode means the system proxy is used.
            string mode = cfg?.ProxyMode ?? "system";
            // Manual mode with a blank address falls to the next branch, and since "manual" is not
            // "system", it ends up as a direct connection.
            if (string.Equals(mode, "manual", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(cfg.ProxyAddress))
            {
                string addr = cfg.ProxyAddress.Trim();
                var proxy = new WebProxy(addr.Contains("://") ? addr : "http://" + addr);
                if (!string.IsNullOrEmpty(cfg.ProxyUser))
                    proxy.Credentials = new NetworkCredential(cfg.ProxyUser, cfg.ProxyPass);
                handler.Proxy = proxy;
            }
            else if (!string.Equals(mode, "system", StringComparison.OrdinalIgnoreCase))
            {
                // Any other mode, for example "none", turns the proxy off entirely.
                handler.UseProxy = false;
            }
            // 超时只管到响应头；大文件正文由 PackageDownloader 自己做停滞检测
            return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        }
    }
}
