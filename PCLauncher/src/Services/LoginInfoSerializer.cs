// 游戏登录态 JSON 序列化：把 LoginWindow 返回的 SdkUserInfo 写到 launcher_login.json，
// 供游戏读取 token/channel 等登录字段。
//
// 行为约定：
//   - 文件路径 = <GameExePath 所在目录>/launcher_login.json
//   - 写之前先删旧文件（防止游戏看到上一局的老 token）
//   - tmp 文件 + Move 替换，避免游戏启动瞬间读到一半
//   - Cleanup 删除该文件
//
// 字段说明：
//   sdk        - SDK 标识
//   channel    - 渠道号
//   ad         - 广告 ID（字符串）
//   ts         - SDK 端时间戳
//   exp        - 写入时刻 + 10 分钟的 Unix 秒时间戳
//   data       - 其它 SDK 字段

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using PCLauncher.Services.Sdk;

namespace PCLauncher.Services
{
    public static class LoginInfoSerializer
    {
        const string FileName = "launcher_login.json";

        public static bool Write(string gameExePath, SdkUserInfo user, string sdk, string channel, string ad)
        {
            // GetDirectoryName returns null for a root or null path, and the current directory is
            // used then.
            string dir = Path.GetDirectoryName(gameExePath) ?? ".";
            string file = Path.Combine(dir, FileName);
            string tmp = file + ".tmp";

            // 先清掉旧的，避免游戏瞬时读到上一局
            try { if (File.Exists(file)) File.Delete(file); } catch { }

            // The old file was already removed above, so if serialising fails below no earlier
            // login remains for the game. A missing Extra becomes an empty dictionary, so data is
            // always a JSON object.
            var data = new Dictionary<string, object>
            {
                { "sdk",     sdk ?? "" },
                { "channel", channel ?? "" },
                { "ad",      ad ?? "" },
                { "ts",      user.Timestamp },
                // 10 分钟过期时间
                { "exp",     DateTimeOffset.UtcNow.AddMinutes(10).ToUnixTimeSeconds() },
                { "data",    user.Extra ?? new Dictionary<string, string>() },
            };
            var opts = new JsonSerializerOptions
            {
                // 不做 HTML 转义，非 ASCII 字符原样输出
                WriteIndented = false,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            };

            try
            {
                string json = JsonSerializer.Serialize(data, opts);
                File.WriteAllText(tmp, json);
                // File.Move on .NET Framework throws if the target exists, so any file that
                // appeared since the first delete is removed just before the move.
                if (File.Exists(file)) File.Delete(file);
                File.Move(tmp, file);
                return true;
            }
            catch (Exception ex)
            {
                // 写登录态文件失败不阻断启动，游戏未登录态启动。
                Logger.Warn("写入登录态失败（游戏将不带登录态启动）: " + ex.Message);
                // Only the temp file is removed here; the caller learns of the failure from the
                // false result.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                return false;
            }
        }

        public static void Cleanup(string gameExePath)
        {
            // Errors are swallowed so cleanup never interrupts the caller.
            try
            {
                string dir = Path.GetDirectoryName(gameExePath) ?? ".";
                string file = Path.Combine(dir, FileName);
                if (File.Exists(file)) File.Delete(file);
            }
            catch { }
        }
    }
}
