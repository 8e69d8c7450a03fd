/*
 * Reads a named embedded resource and accepts it only if ConfigCrypto reports it as encrypted. It
 * then decrypts the data to text and accepts the text only if it parses as a JSON object. App
 * stops with an error when the result is null.
 */
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using PCLauncher.Services;

namespace Bootstrapper.Services
{
    public static class ConfigExtractor
    {
        /// <summary>
        /// 读取本程序内嵌的加密配置并解密。只有能解密为 JSON 对象的 LSEC 数据才算通过，
        /// 缺失、未加密、被改动（解密失败或不是 JSON 对象）都返回 null。
        /// </summary>
        public static string? ExtractAndVerify(string resourceName)
        {
            try
            {
                using (var s = typeof(ConfigExtractor).Assembly.GetManifestResourceStream(resourceName))
                {
                    if (s == null) return null;
                    var ms = new MemoryStream();
                    s.CopyTo(ms);
                    byte[] raw = ms.ToArray();
                    // Unencrypted data is refused even when it holds valid JSON.
                    if (!ConfigCrypto.IsEncrypted(raw)) return null;
                    string json = ConfigCrypto.DecryptToString(raw);
                    // A JSON array or scalar also gives null. Any exception from decryption or
                    // parsing is caught below and gives null as well.
                    return new JavaScriptSerializer().DeserializeObject(json) is IDictionary<string, object> ? json : null;
                }
            }
            catch { return null; }
        }
    }
}
