/*
 * Sends channel telemetry as form-encoded POSTs. Heartbeats, install activations and DOT events
 * each build a signed field dictionary and go through PostFormAsync, to a URL from LauncherConfig
 * or a built-in default. Ids missing from the per-call context are filled from ChannelConfig.
 * PostFormAsync turns network failures into (false, "") but rethrows cancellation. Heartbeat
 * bodies are parsed into a HeartbeatResponse, activation bodies are checked for a nonzero error
 * code, and DOT looks only at the HTTP status.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using PCLauncher.Models;
using PCLauncher.Models.Telemetry;
using PCLauncher.Services.Sdk;

namespace PCLauncher.Services.Telemetry
{
    /// <summary>
    /// 渠道遥测：心跳、激活、DOT 均以 POST 表单上报。
    /// 发包统一走 HttpClientFactory.Get 单例；
    /// 通过 <see cref="LauncherConfig"/> 实例配置心跳/激活/埋点 URL，未填走默认地址。
    /// </summary>
    public sealed class NorvefenTelemetry : IChannelTelemetry
    {
        /// <summary>
        /// Supplies the default app, channel and place ids, and the DOT signing key.
        /// </summary>
        private readonly ChannelConfig _channel;
        private readonly string        _heartbeatUrl;
        private readonly string        _activationUrl;
        private readonly string        _dotUrl;

        /// <summary>心跳签名密钥。</summary>
        private const string HeartbeatKey = "HEARTBEAT_KEY_PLACEHOLDER";

        /// <summary>激活签名：sign = md5(unixTime + 前缀 + gameId + 后缀)。</summary>
        private const string ActivationKeyPrefix = "ACTIVATION_KEY_PREFIX_PLACEHOLDER#";
        private const string ActivationKeySuffix = "#ACTIVATION_KEY_SUFFIX_PLACEHOLDER";

        public NorvefenTelemetry(HttpClient http, ChannelConfig channel, LauncherConfig cfg)
        {
            // http 形参未使用；本类的实际发包走 HttpClientFactory.Get 单例。
            _channel       = channel;
            // A blank or whitespace config value falls back to the built-in endpoint; a set value
            // is used as given.
            _heartbeatUrl  = string.IsNullOrWhiteSpace(cfg.HeartbeatUrl)  ? "http://heartbeat-log.example/wap/heart"               : cfg.HeartbeatUrl;
            _activationUrl = string.IsNullOrWhiteSpace(cfg.ActivationUrl) ? "https://sdk-install.example/web/installLog.php"       : cfg.ActivationUrl;
            _dotUrl        = string.IsNullOrWhiteSpace(cfg.DotUrl)        ? "https://pcweb-api.example/pcweb/log/dot"              : cfg.DotUrl;
        }

        /// <summary>实际发包使用的 HttpClient；统一走 <see cref="HttpClientFactory.Get"/> 单例。</summary>
        private HttpClient Http => HttpClientFactory.Get(null);

        public SdkType Kind => SdkType.Norvefen;

        // ------------------------------------------------------------------
        // 心跳
        // ------------------------------------------------------------------

        /// <summary>
        /// 心跳：
        ///   hToken = md5(appid + user_id + "yy_game" + random + sTime)
        ///   code   = md5(随机 GUID)
        ///   sign   = md5(appid + sTime + code + 心跳密钥)
        /// </summary>
        public async Task<HeartbeatResponse> SendHeartbeatAsync(HeartbeatContext ctx, CancellationToken ct = default)
        {
            // An empty context AppId falls back to the channel's resolved app id, and that one
            // value feeds hToken, sign and the appid field.
            var appId = string.IsNullOrEmpty(ctx.AppId) ? _channel.ResolvedAppId : ctx.AppId;
            var form = BuildHeartbeatParams(ctx, appId);

            // A network failure arrives as ok=false with an empty body, which ParseHeartbeat
            // returns as Code -1.
            var (ok, body) = await PostFormAsync(_heartbeatUrl, form, ct);
            return ParseHeartbeat(body, ok);
        }

        /// <summary>组装心跳参数。</summary>
        public static Dictionary<string, string> BuildHeartbeatParams(HeartbeatContext ctx, string appId)
        {
            // hToken depends only on its inputs, so equal contexts give equal tokens. code hashes
            // a fresh GUID on each call, so sign differs between calls even for identical input.
            var hToken = SignHelper.Md5Hex($"{appId}{ctx.UserId}yy_game{ctx.Random}{ctx.STime}");
            var code   = SignHelper.Md5Hex(Guid.NewGuid().ToString("N"));
            var form = new Dictionary<string, string>
            {
                ["appid"]      = appId,
                ["user_id"]    = ctx.UserId,
                ["user_name"]  = ctx.UserName,
                ["hToken"]     = hToken,
                ["code"]       = code,
                ["sTime"]      = ctx.STime.ToString(),
                ["hTime"]      = ctx.HTime.ToString(),
                ["hSec"]       = ctx.HSec.ToString(),
                ["time"]       = ctx.STime.ToString(),
                ["os"]         = ctx.Os,
                ["uuid"]       = ctx.Uuid,
                ["version"]    = ctx.Version,
                ["resolution"] = ctx.Resolution,
                ["mtype"]      = ctx.MType.ToString(),
                ["rpType"]     = "yy_game"
            };
            // Added after code exists; the signature covers only appid, sTime, code and the key,
            // not the other fields.
            form["sign"] = SignHelper.Md5Hex($"{appId}{ctx.STime}{code}{HeartbeatKey}");
            return form;
        }

        // ------------------------------------------------------------------
        // 激活上报
        // ------------------------------------------------------------------

        /// <summary>
        /// 激活上报：
        ///   sign = md5(unixTime + 前缀 + gameId + 后缀)
        /// </summary>
        public async Task<bool> ReportActivationAsync(InstallActivation ctx, CancellationToken ct = default)
        {
            // Empty context fields fall back in turn: the game id takes the resolved app id, the
            // agent id the channel id, and the place id the channel's place id.
            var appId   = string.IsNullOrEmpty(ctx.AppId)   ? _channel.ResolvedAppId : ctx.AppId;
            var gameId  = string.IsNullOrEmpty(ctx.GameId)  ? appId : ctx.GameId;
            var agentId = string.IsNullOrEmpty(ctx.AgentId) ? _channel.ResolvedChannelId : ctx.AgentId;
            var placeId = string.IsNullOrEmpty(ctx.PlaceId) ? _channel.ResolvedPlaceId : ctx.PlaceId;
            // Unix seconds in UTC. This one string is both hashed into sign and sent as time, so
            // both must use the same value.
            var timeStamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();

            var signRaw = ActivationKeyPrefix + gameId + ActivationKeySuffix;
            // E.g. at time 1700000000 the hashed text is "1700000000", then the prefix, the game
            // id and the suffix.
            var sign    = SignHelper.Md5Hex(timeStamp + signRaw);

            var form = new Dictionary<string, string>
            {
                ["game_id"]    = gameId,
                ["time"]       = timeStamp,
                ["agent_id"]   = agentId,
                ["site_id"]    = placeId,
                ["data_type"]  = "2",
                ["is_first"]   = ctx.IsFirst ? "1" : "0",
                ["ip"]         = DeviceInfo.GetLocalIPv4(),
                ["log_time"]   = ctx.LogTime
            };
            // Optional fields are added only when non-empty, so the server sees them as absent
            // rather than blank.
            if (!string.IsNullOrEmpty(ctx.UserId))           form["uid"]           = ctx.UserId;
            if (!string.IsNullOrEmpty(ctx.UserName))         form["user_name"]     = ctx.UserName;
            if (!string.IsNullOrEmpty(ctx.Uuid))             form["uuid"]          = ctx.Uuid;
            if (!string.IsNullOrEmpty(ctx.SystemVersion))    form["system_version"] = ctx.SystemVersion;
            if (!string.IsNullOrEmpty(ctx.Resolution))       form["resolution"]    = ctx.Resolution;
            // Set after the optional fields, though the signature itself depends only on the
            // timestamp and game id.
            form["sign"]   = sign;

            var (ok, body) = await PostFormAsync(_activationUrl, form, ct);
            // Success needs both a 2xx status and a body without a nonzero code or error_code.
            return ok && !IsErrorBody(body);
        }

        // ------------------------------------------------------------------
        // DOT 上报
        // ------------------------------------------------------------------

        public async Task<bool> ReportDotAsync(DotContext ctx, CancellationToken ct = default)
        {
            // appid always comes from the channel here; unlike heartbeat and activation, the
            // context cannot override it.
            var form = new Dictionary<string, string>
            {
                ["appid"]          = _channel.ResolvedAppId,
                ["event"]          = ctx.Event,
                ["time"]           = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString()
            };
            // Extra entries overwrite same-named base fields, e.g. an Extra "time" replaces the
            // generated timestamp. All of them are in the form before signing.
            foreach (var kv in ctx.Extra)
                form[kv.Key] = kv.Value;
            // Signs over the whole form, extras included; a null NorvefenAppKey is replaced with
            // an empty key.
            form["sign"] = SignHelper.NorvefenSign(form, _channel.NorvefenAppKey ?? "");

            // The response body is ignored; only the HTTP status counts.
            var (ok, _) = await PostFormAsync(_dotUrl, form, ct);
            return ok;
        }

        // ==================================================================
        // 共用：POST 表单 + 解析
        // ==================================================================

        private async Task<(bool Ok, string Body)> PostFormAsync(string url, Dictionary<string, string> form, CancellationToken ct)
        {
            // A non-2xx response still returns its body so callers can parse it; any exception
            // other than cancellation is logged and returned as (false, "").
            try
            {
                using var content = new FormUrlEncodedContent(form);
                // Any OperationCanceledException is rethrown, including the TaskCanceledException
                // HttpClient raises on its own timeout, so a timed-out post reaches the caller as
                // an exception.
                using var resp    = await Http.PostAsync(url, content, ct);
                var body = await resp.Content.ReadAsStringAsync();
                return (resp.IsSuccessStatusCode, body);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Logger.Warn($"遥测 POST 失败 {url}: {ex.Message}");
                return (false, "");
            }
        }

        private static HeartbeatResponse ParseHeartbeat(string body, bool ok)
        {
            // Code starts at 0 for HTTP success and -1 otherwise; a numeric code in the body
            // overrides it, so a failed status with body {"code":0} ends as 0.
            var resp = new HeartbeatResponse { Code = ok ? 0 : -1 };
            if (string.IsNullOrWhiteSpace(body)) return resp;
            try
            {
                // A body that is not a JSON object makes TryGetProperty throw; the catch below
                // logs it and returns the status-based code.
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                if (root.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.Number) resp.Code = c.GetInt32();
                // Each field takes the first key in its list whose value is a string or number,
                // e.g. a body with only "cmd":"dialog" sets RawPlayero to "dialog".
                resp.RawPlayero = ReadStr(root, "playero") ?? ReadStr(root, "playero_cmd") ?? ReadStr(root, "cmd");
                resp.DataTips   = ReadStr(root, "data_tips") ?? ReadStr(root, "msg") ?? ReadStr(root, "message");
                resp.Button     = ReadStr(root, "button");
                // logout is true for 1, JSON true, or the string "1" or "true" in any case;
                // anything else, such as 2 or false, gives false. A non-integer number throws, and
                // the fields already read are kept.
                if (root.TryGetProperty("logout", out var lo))
                    resp.NeedLogout = lo.ValueKind switch
                    {
                        JsonValueKind.Number => lo.GetInt32() == 1,
                        JsonValueKind.True   => true,
                        JsonValueKind.String => lo.GetString() == "1" || string.Equals(lo.GetString(), "true", StringComparison.OrdinalIgnoreCase),
                        _ => false
                    };
            }
            catch (Exception ex)
            {
                Logger.Warn($"心跳响应解析失败: {ex.Message}");
            }
            return resp;
        }

        /// <summary>激活响应体含 error_code/code != 0 时视为业务失败（HTTP 200 也可能携带）。</summary>
        private static bool IsErrorBody(string body)
        {
            // An empty or unparsable body counts as no error, so success then rests on the HTTP
            // status alone.
            if (string.IsNullOrWhiteSpace(body)) return false;
            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                // error_code is checked before code; a nonzero number in either marks failure,
                // while string values are ignored.
                if (root.TryGetProperty("error_code", out var ec) && ec.ValueKind == JsonValueKind.Number && ec.GetInt32() != 0) return true;
                if (root.TryGetProperty("code",       out var c)  && c.ValueKind  == JsonValueKind.Number && c.GetInt32()  != 0) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Numbers come back as raw JSON text, e.g. 5 becomes "5"; null, objects and other kinds
        /// give null, so the caller's ?? chain moves on to the next key.
        /// </summary>
        private static string? ReadStr(JsonElement root, string name)
        {
            if (root.TryGetProperty(name, out var e))
            {
                if (e.ValueKind == JsonValueKind.String) return e.GetString();
                if (e.ValueKind == JsonValueKind.Number) return e.GetRawText();
            }
            return null;
        }
    }
}
