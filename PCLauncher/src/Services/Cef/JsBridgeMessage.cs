/*
 * Parses a page message into an action name and a map of raw JSON values, matching property names
 * case-insensitively. The getters read a value back as a string or an int.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace PCLauncher.Services.Cef
{
    /// <summary>网页经 CefSharp.PostMessage 发来的消息：{"action":"...","data":{...}}。</summary>
    public sealed class JsBridgeMessage
    {
        private static readonly JsonSerializerOptions Opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        public string Action { get; set; } = "";
        public Dictionary<string, JsonElement>? Data { get; set; }

        /// <summary>解析失败返回 null。</summary>
        public static JsBridgeMessage? Parse(string json)
        {
            // Malformed JSON gives null instead of an exception, and so does the literal "null".
            try { return JsonSerializer.Deserialize<JsBridgeMessage>(json, Opts); }
            catch (JsonException) { return null; }
        }

        /// <summary>字符串原样返回，数字等返回原文，缺失或 null 为 ""。</summary>
        public string GetDataString(string key)
        {
            if (Data == null || !Data.TryGetValue(key, out var v)) return "";
            return v.ValueKind switch
            {
                JsonValueKind.String => v.GetString()!,
                JsonValueKind.Null or JsonValueKind.Undefined => "",
                _ => v.GetRawText()
            };
        }

        /// <summary>
        /// A string "5" or a number 5 both give 5. Values such as 5.5, true, or a missing key give
        /// 0.
        /// </summary>
        public int GetDataInt(string key) => int.TryParse(GetDataString(key), out var n) ? n : 0;
    }
}
