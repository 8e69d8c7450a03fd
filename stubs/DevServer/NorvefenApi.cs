// Stand-in for the Norvefen account web API (login, register, phone-code login, role report) and
// the launcher's telemetry endpoints (heartbeat, install activation, DOT); not part of the product.
// Accounts, sessions and phone codes live in memory. Sent passwords are unwrapped per the
// launcher's EncryptPwd rule; signs are not checked (the stand-in has no app key). A telemetry form
// that lacks a field the launcher always sends is refused; a heartbeat is answered with
// <root>/heart/<user_id>.json when that file exists (a player command), else {"code":0}.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace DevServer
{
    public sealed partial class Server
    {
        /// <summary>Registered accounts: user name → plain password.</summary>
        public ConcurrentDictionary<string, string> Accounts { get; } = new ConcurrentDictionary<string, string>();
        /// <summary>Phone codes sent: session id → "phone:code" (printed too, in place of an SMS).</summary>
        public ConcurrentDictionary<string, string> PhoneCodes { get; } = new ConcurrentDictionary<string, string>();
        /// <summary>Signed-in sessions: session id → uid.</summary>
        public ConcurrentDictionary<string, string> Sessions { get; } = new ConcurrentDictionary<string, string>();
        /// <summary>Each account's uid (user name or phone → uid), given on its first sign-in.</summary>
        public ConcurrentDictionary<string, string> Uids { get; } = new ConcurrentDictionary<string, string>();
        private int _lastUid = 10000;

        partial void RegisterApi()
        {
            Api["/v2023/web/login"] = r =>
            {
                string? pwd = DecodePwd(Field(r, "pwd"));
                if (pwd == null) return Error(1001, "密码格式错误");
                if (!Accounts.TryGetValue(Field(r, "uname"), out var known)) return Error(1002, "账号不存在");
                return known == pwd ? SignIn(Field(r, "uname")) : Error(1003, "账号或密码错误");
            };
            Api["/v2023/web/reg"] = r =>
            {
                string uname = Field(r, "uname"), pwd = DecodePwd(Field(r, "pwd")) ?? "";
                if (uname.Length == 0 || pwd.Length == 0) return Error(1001, "账号或密码为空");
                return Accounts.TryAdd(uname, pwd) ? SignIn(uname) : Error(1004, "账号已存在");
            };
            Api["/v2023/web/get_login_phone_code"] = r =>
            {
                string phone = Field(r, "phone");
                if (phone.Length != 11) return Error(1005, "手机号格式错误");
                string sid = "P" + Guid.NewGuid().ToString("N"), code = new Random().Next(100000, 1000000).ToString();
                PhoneCodes[sid] = phone + ":" + code;
                Console.WriteLine("DevServer: phone code for " + phone + " is " + code);
                return "{\"error_code\":0,\"error_message\":\"\",\"session_id\":\"" + sid + "\"}";
            };
            Api["/v2023/web/check_login_phone_code"] = r =>
            {
                if (!PhoneCodes.TryGetValue(Field(r, "sessionid"), out var sent) || sent != Field(r, "phone") + ":" + Field(r, "code"))
                    return Error(1006, "验证码错误");
                PhoneCodes.TryRemove(Field(r, "sessionid"), out _);
                return SignIn(Field(r, "phone"));
            };
            Api["/v2023/web/role/login"] = r =>
                Sessions.TryGetValue(Field(r, "sessionid"), out var uid) && uid == Field(r, "uid")
                    ? "{\"error_code\":0,\"error_message\":\"\"}" : Error(1007, "会话无效");
            Api["/wap/heart"] = r =>
            {
                string? missing = Missing(r, "appid", "user_id", "time", "sign");
                if (missing != null) return missing;
                string commandFile = Path.Combine(Root, "heart", Path.GetFileName(Field(r, "user_id")) + ".json");
                return File.Exists(commandFile) ? File.ReadAllText(commandFile) : "{\"code\":0}";
            };
            Api["/web/installLog.php"] = r => Missing(r, "game_id", "time", "sign") ?? "{\"code\":0}";
            Api["/pcweb/log/dot"] = r => Missing(r, "appid", "event", "time", "sign") ?? "{\"code\":0}";
        }

        /// <summary>The refusal for a form that lacks one of the fields; null when all are there.</summary>
        private static string? Missing(RequestRecord r, params string[] fields)
        {
            string? lack = fields.FirstOrDefault(f => Field(r, f).Length == 0);
            return lack == null ? null : "{\"code\":1,\"msg\":\"missing " + lack + "\"}";
        }

        private static string Field(RequestRecord r, string name) => r.Form.TryGetValue(name, out var v) ? v : "";

        /// <summary>Undoes EncryptPwd: Base64 of 8 random + p[:3] + 5 random + p[3:] + 2 random (short: 8 + p + 5 + 2).</summary>
        private static string? DecodePwd(string sent)
        {
            string s;
            try { s = Encoding.UTF8.GetString(Convert.FromBase64String(sent)); }
            catch (FormatException) { return null; }
            if (s.Length < 15) return null;
            string body = s.Substring(8, s.Length - 10);
            int n = body.Length - 5;
            return n < 4 ? body.Substring(0, n) : body.Substring(0, 3) + body.Substring(8);
        }

        /// <summary>Opens a session for the account (its own uid, kept in Uids) and answers as the login paths do.</summary>
        private string SignIn(string uname)
        {
            string uid = Uids.GetOrAdd(uname, _ => Interlocked.Increment(ref _lastUid).ToString()), sid = "S" + Guid.NewGuid().ToString("N");
            Sessions[sid] = uid;
            return "{\"error_code\":0,\"error_message\":\"\",\"session_id\":\"" + sid + "\",\"data\":{\"uid\":" + uid
                + ",\"uname\":" + Json(uname) + ",\"token\":\"T" + Guid.NewGuid().ToString("N") + "\"}}";
        }

        private static string Error(int code, string message) => "{\"error_code\":" + code + ",\"error_message\":" + Json(message) + "}";

        private static string Json(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
}
