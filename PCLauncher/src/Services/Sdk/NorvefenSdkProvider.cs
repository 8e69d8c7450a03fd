/*
 * Signs players in against the platform's web API by posting URL-encoded forms, signed in most
 * flows: password login, register-and-login, and a two-step phone-code flow. It also reports the
 * player's role after sign-in. InitAsync must run first, because every form reads the channel
 * config it stores. Both login paths end in PostLoginAsync and ParseLogin, which keep the returned
 * session id and uid in instance fields; ReportRoleAsync reads them back and LogoutAsync clears
 * them. All HTTP goes through PostFormAsync, which turns transport failures into a false flag with
 * an empty body but lets cancellation propagate.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PCLauncher.Models;

namespace PCLauncher.Services.Sdk
{
    /// <summary>
    /// NorvefenSDK 适配。
    /// 入口: pcwebapi.norvefen.com/v2023/web/*
    /// 参数: appid / agent_id / site_id / uname / pwd(加壳base64) / passType=1 / sign
    /// </summary>
    public sealed class NorvefenSdkProvider : ISdkProvider
    {
        /// <summary>
        /// When null, the Http property calls HttpClientFactory.Get() on every request instead of
        /// holding one client.
        /// </summary>
        private readonly HttpClient? _injected;
        /// <summary>
        /// Stays null until InitAsync assigns it, so any login or report call made earlier
        /// dereferences null.
        /// </summary>
        private ChannelConfig _channel = null!;

        // Norvefen 账户服务器: LauncherConfig.NorvefenApiHost, 空时走 pcwebapi.norvefen.com
        private readonly string WebApiHost;
        private const string RoleReportPath = "/v2023/web/role/login";

        // 记录上次登录返回的 sessionId + uid, 供 role/login 使用
        private string? _lastSessionId;
        /// <summary>
        /// Shared across calls on one instance: ParseLogin sets them on success and ReportRoleAsync
        /// reads them. A login that returns a nonzero error_code leaves the previous values
        /// untouched.
        /// </summary>
        private string? _lastUid;

        public SdkType Type => SdkType.Norvefen;

        public NorvefenSdkProvider(HttpClient? http = null, LauncherConfig? cfg = null)
        {
            _injected = http;
            WebApiHost = string.IsNullOrWhiteSpace(cfg?.NorvefenApiHost) ? "https://pcwebapi.norvefen.com" : cfg!.NorvefenApiHost!.TrimEnd('/');
        }

        private HttpClient Http => _injected ?? HttpClientFactory.Get();

        public Task InitAsync(ChannelConfig channel, CancellationToken ct = default)
        {
            _channel = channel;
            return Task.CompletedTask;
        }

        // Norvefen 不走通用 URL 拼接, 这里返回 null.
        public string? BuildLoginUrl(string lang, string launcherName) => null;

        /// <summary>
        /// Always reports failure, because this platform signs in through the form methods below
        /// rather than a callback URL.
        /// </summary>
        public Task<SdkLoginResult> ResolveLoginAsync(string? callback, CancellationToken ct = default)
            => Task.FromResult(new SdkLoginResult { Success = false, Error = "Norvefen 走表单登录，不使用 WebView 回调" });

        public Task LogoutAsync(CancellationToken ct = default)
        {
            // Logout is local only and sends no request. Later role reports then send an empty
            // sessionid, and their uid comes only from the request.
            _lastSessionId = null;
            _lastUid = null;
            return Task.CompletedTask;
        }

        /// <summary>账号密码登录 /v2023/web/login</summary>
        public async Task<SdkLoginResult> LoginAsync(string uname, string pwd, CancellationToken ct = default)
        {
            var c = _channel;
            // The sign is computed over the entries present when NorvefenSign runs, so it must be
            // added last. A field added after it would be sent but not covered by the sign.
            var form = new Dictionary<string, string>
            {
                ["appid"]    = c.ResolvedNorvefenAppId.ToString(),
                ["uname"]    = uname,
                ["pwd"]      = EncryptPwd(pwd),
                ["passType"] = "1",
                ["agent_id"] = c.ResolvedNorvefenAgentId.ToString(),
                ["site_id"]  = c.ResolvedNorvefenPlaceId.ToString(),
            };
            // A null NorvefenAppKey signs with an empty key instead of failing.
            form["sign"] = SignHelper.NorvefenSign(form, c.NorvefenAppKey ?? "");

            return await PostLoginAsync($"{WebApiHost}/v2023/web/login", form, ct);
        }

        /// <summary>注册并登录 /v2023/web/reg</summary>
        public async Task<SdkLoginResult> RegisterAndLoginAsync(string uname, string pwd, string serverId, CancellationToken ct = default)
        {
            var c = _channel;
            // Same as LoginAsync plus server_id and the local IPv4 address; the response goes
            // through the same ParseLogin.
            var form = new Dictionary<string, string>
            {
                ["appid"]     = c.ResolvedNorvefenAppId.ToString(),
                ["server_id"] = serverId,
                ["uname"]     = uname,
                ["pwd"]       = EncryptPwd(pwd),
                ["passType"]  = "1",
                ["client_ip"] = DeviceInfo.GetLocalIPv4(),
                ["agent_id"]  = c.ResolvedNorvefenAgentId.ToString(),
                ["site_id"]   = c.ResolvedNorvefenPlaceId.ToString(),
            };
            form["sign"] = SignHelper.NorvefenSign(form, c.NorvefenAppKey ?? "");

            return await PostLoginAsync($"{WebApiHost}/v2023/web/reg", form, ct);
        }

        /// <summary>发送手机验证码 /v2023/web/get_login_phone_code</summary>
        public async Task<NorvefenPhoneCodeResult> SendPhoneCodeAsync(string phone, CancellationToken ct = default)
        {
            var form = new Dictionary<string, string> { ["phone"] = phone };
            // First step of phone login: the session_id returned here must be passed to
            // PhoneLoginAsync together with the code. This form carries no app id or sign.
            var (ok, body) = await PostFormAsync($"{WebApiHost}/v2023/web/get_login_phone_code", form, ct);
            if (!ok) return new NorvefenPhoneCodeResult { Success = false, ErrorMessage = "网络错误", Phone = phone };

            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                // A missing or non-numeric error_code becomes -1 and counts as failure. A reply of
                // error_code 0 with no string session_id also fails, with the message "(0)"
                // followed by error_message or the default text.
                var code = root.TryGetProperty("error_code", out var ce) && ce.ValueKind == JsonValueKind.Number ? ce.GetInt32() : -1;
                var msg = root.TryGetProperty("error_message", out var me) && me.ValueKind == JsonValueKind.String ? me.GetString() : "未知错误";
                var sid = root.TryGetProperty("session_id", out var se) && se.ValueKind == JsonValueKind.String ? se.GetString() : null;

                if (code != 0 || sid == null)
                    return new NorvefenPhoneCodeResult { Success = false, ErrorMessage = $"({code}) {msg}", Phone = phone };
                return new NorvefenPhoneCodeResult { Success = true, SessionId = sid, Phone = phone };
            }
            catch (Exception ex)
            {
                Logger.Warn($"Norvefen 验证码响应解析失败: {ex.Message}");
                return new NorvefenPhoneCodeResult { Success = false, ErrorMessage = "响应解析异常", Phone = phone };
            }
        }

        /// <summary>手机验证码登录 /v2023/web/check_login_phone_code</summary>
        public async Task<SdkLoginResult> PhoneLoginAsync(string phone, string code, string sessionId, CancellationToken ct = default)
        {
            var c = _channel;
            // 注意: appid 为 0 时省略 appid 参数
            var form = new Dictionary<string, string>
            {
                ["code"]      = code,
                ["phone"]     = phone,
                ["sessionid"] = sessionId,
            };
            // Unlike the other forms, appid is left out when it resolves to 0, and the sign below
            // is added only when an app key is configured, so without a key the request goes
            // unsigned.
            if (c.ResolvedNorvefenAppId != 0) form["appid"] = c.ResolvedNorvefenAppId.ToString();

            string key = c.NorvefenAppKey ?? "";
            if (!string.IsNullOrEmpty(key))
                form["sign"] = SignHelper.NorvefenSign(form, key);

            return await PostLoginAsync($"{WebApiHost}/v2023/web/check_login_phone_code", form, ct);
        }

        /// <summary>角色上报 /v2023/web/role/login</summary>
        public async Task<bool> ReportRoleAsync(RoleReportRequest req, CancellationToken ct = default)
        {
            var c = _channel;
            // uid prefers the request's UserId, then the last login uid, then empty. The time
            // field is UTC Unix seconds. Balance uses "F2" under the invariant culture, so 12.5
            // becomes "12.50" whatever the decimal separator of the machine.
            var form = new Dictionary<string, string>
            {
                ["appid"]      = c.ResolvedNorvefenAppId.ToString(),
                ["agent_id"]   = c.ResolvedNorvefenAgentId.ToString(),
                ["placeid"]    = c.ResolvedNorvefenPlaceId.ToString(),
                ["time"]       = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(),
                ["client_ip"]  = DeviceInfo.GetLocalIPv4(),
                ["uid"]        = !string.IsNullOrEmpty(req.UserId) ? req.UserId : (_lastUid ?? ""),
                ["sessionid"]  = _lastSessionId ?? "",
                ["server_id"]  = req.ServerId,
                ["server_name"]= req.ServerName,
                ["role_id"]    = req.RoleId,
                ["role_name"]  = req.RoleName,
                ["role_level"] = req.RoleLevel.ToString(),
                ["vip_level"]  = req.VipLevel.ToString(),
                ["balance"]    = req.Balance.ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
            };
            form["sign"] = SignHelper.NorvefenSign(form, c.NorvefenAppKey ?? "");

            var (ok, body) = await PostFormAsync($"{WebApiHost}{RoleReportPath}", form, ct);
            // Succeeds only on a 2xx status with a body that IsErrorBody does not flag, so an
            // empty or non-JSON 2xx reply counts as success.
            return ok && !IsErrorBody(body);
        }

        // ---------- 网页面板 ----------

        public IEnumerable<WebPageEntry> GetWebPages() => Array.Empty<WebPageEntry>();

        public Task<string?> FetchWebPageUrlAsync(string pageKey, CancellationToken ct = default)
            => Task.FromResult<string?>(null);

        // ---------- 内部工具 ----------------------------------------------------------------

        private async Task<SdkLoginResult> PostLoginAsync(string url, Dictionary<string, string> form, CancellationToken ct)
        {
            var (ok, body) = await PostFormAsync(url, form, ct);
            // PostFormAsync also returns false for non-2xx statuses, so any error message in such
            // a body is dropped here.
            if (!ok) return new SdkLoginResult { Success = false, Error = "网络错误" };

            return ParseLogin(body);
        }

        private SdkLoginResult ParseLogin(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
                return new SdkLoginResult { Success = false, Error = "空响应" };

            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;

                int code = root.TryGetProperty("error_code", out var ce) && ce.ValueKind == JsonValueKind.Number ? ce.GetInt32() : -1;
                string? msg = root.TryGetProperty("error_message", out var me) && me.ValueKind == JsonValueKind.String ? me.GetString() : "未知错误";
                // An error_code that is absent or non-numeric is treated as -1, so only an
                // explicit 0 reaches the success path.
                if (code != 0)
                    return new SdkLoginResult { Success = false, Error = $"({code}) {msg}" };

                // 抓 session_id(供 role/login 用)
                if (root.TryGetProperty("session_id", out var sid) && sid.ValueKind == JsonValueKind.String)
                    _lastSessionId = sid.GetString();

                // session_id has already been stored at this point. A reply with session_id but no
                // data object therefore updates _lastSessionId, leaves _lastUid unchanged, and
                // still returns failure.
                if (root.TryGetProperty("data", out var dataEl) && dataEl.ValueKind == JsonValueKind.Object)
                {
                    var extra = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var p in dataEl.EnumerateObject())
                        extra[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString()! : p.Value.ToString();
                    if (root.TryGetProperty("session_id", out var sid2) && sid2.ValueKind == JsonValueKind.String)
                        extra["session_id"] = sid2.GetString()!;

                    // Norvefen uid 常为 number, 统一字符串化; 缺失则置 ""
                    string uid = dataEl.TryGetProperty("uid", out var uidEl)
                        ? (uidEl.ValueKind != JsonValueKind.Number ? uidEl.GetString() ?? "" : uidEl.GetInt64().ToString())
                        : "";
                    // For the uid above, a number goes through GetInt64, so 10086 becomes "10086",
                    // and a JSON null gives "". A fractional number or a boolean throws and ends
                    // in the catch as a parse error. A missing uname or token becomes "".
                    string uname = dataEl.TryGetProperty("uname", out var un) && un.ValueKind == JsonValueKind.String ? un.GetString()! : "";
                    string token = dataEl.TryGetProperty("token", out var tk) && tk.ValueKind == JsonValueKind.String ? tk.GetString()! : "";
                    _lastUid = uid;

                    // Sign carries the login token. AppId, ChannelId and GameId come from the
                    // general resolved channel values, not the platform-specific ids sent in the
                    // forms. Timestamp is the moment of parsing.
                    return new SdkLoginResult
                    {
                        Success = true,
                        User = new SdkUserInfo
                        {
                            UserId    = uid,
                            UserName  = uname,
                            AppId     = _channel.ResolvedAppId,
                            ChannelId = _channel.ResolvedChannelId,
                            GameId    = _channel.ResolvedGameId,
                            Sign      = token,
                            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                            Extra     = extra
                        }
                    };
                }

                return new SdkLoginResult { Success = false, Error = "响应缺少 data" };
            }
            catch (Exception ex)
            {
                Logger.Warn($"Norvefen 登录响应解析失败: {ex.Message}");
                return new SdkLoginResult { Success = false, Error = "响应解析异常" };
            }
        }

        /// <summary>
        /// The body is read even on non-2xx statuses. An HttpClient timeout raises
        /// TaskCanceledException, which derives from OperationCanceledException, so it propagates
        /// like a cancel instead of becoming a network error.
        /// </summary>
        private async Task<(bool Ok, string Body)> PostFormAsync(string url, Dictionary<string, string> form, CancellationToken ct)
        {
            try
            {
                using var content = new FormUrlEncodedContent(form);
                using var resp = await Http.PostAsync(url, content, ct);
                string body = await resp.Content.ReadAsStringAsync();
                return (resp.IsSuccessStatusCode, body);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Logger.Warn($"Norvefen POST 失败 {url}: {ex.Message}");
                return (false, "");
            }
        }

        /// <summary>
        /// True only for a JSON object whose error_code or code is a nonzero number. Empty text,
        /// unparsable text, or a non-object root (where TryGetProperty throws) all fall through to
        /// false.
        /// </summary>
        private static bool IsErrorBody(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return false;
            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                if (root.TryGetProperty("error_code", out var ec) && ec.ValueKind == JsonValueKind.Number && ec.GetInt32() != 0) return true;
                if (root.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.Number && c.GetInt32() != 0) return true;
            }
            catch {}
            return false;
        }

        /// <summary>
        /// Norvefen 密码加壳。
        /// 规则: 前 8 位随机 + 明文[:3] + 5 位随机 + 明文[3:] + 2 位随机 → UTF-8 → Base64
        /// 明文不足 4 位时: 8 位随机 + 明文 + 5 位随机 + 2 位随机
        /// </summary>
        public static string EncryptPwd(string plain)
        {
            // The padding has fixed lengths. For "abcdef" the result is 8 random + "abc" + 5
            // random + "def" + 2 random, 21 characters in all, then Base64 of the UTF-8 bytes.
            // "ab" gives 8+2+5+2 = 17 characters, and null is treated as empty, giving 15 random
            // characters.
            const string alnum = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

            string RandomAlnum(int n)
            {
                var bytes = new byte[n];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
                var sb = new StringBuilder(n);
                // Each random byte picks a character by its remainder modulo 62. For example, byte
                // 200 gives 200 % 62 = 14, which is 'O'.
                for (int i = 0; i < n; i++) sb.Append(alnum[bytes[i] % alnum.Length]);
                return sb.ToString();
            }

            plain ??= "";
            // A 3-character password produces the same layout in either branch: 8 random, the
            // plaintext, then 7 random.
            string body = plain.Length < 4
                ? RandomAlnum(8) + plain + RandomAlnum(5) + RandomAlnum(2)
                : RandomAlnum(8) + plain.Substring(0, 3) + RandomAlnum(5) + plain.Substring(3) + RandomAlnum(2);

            return Convert.ToBase64String(Encoding.UTF8.GetBytes(body));
        }
    }
}
