/*
 * Builds request signatures. Md5Hex hashes the UTF-8 bytes of a string into 32 lowercase hex
 * characters. NorvefenSign sorts the form fields, joins them, appends the key, and then hashes the
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PCLauncher.Services.Sdk
{
    public static class SignHelper
    {
        /// <summary>UTF-8 字节的 MD5，小写 hex。</summary>
        public static string Md5Hex(string s)
        {
            using var md5 = MD5.Create();
            var sb = new StringBuilder(32);
            // A null input is hashed as an empty string.
            foreach (var b in md5.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""))) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>sign = md5(除 sign 外各项按名字序数排序，name=value 用 &amp; 连接，再接 key)。</summary>
        public static string NorvefenSign(IEnumerable<KeyValuePair<string, string>> form, string key)
        {
            // The ordinal sort is case-sensitive, with uppercase before lowercase: {b=2, A=1,
            // sign=x} with key K hashes "A=1&b=2K". Values are joined as they are, and duplicate
            // names are all kept.
            var pairs = form.Where(kv => kv.Key != "sign")
                            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                            .Select(kv => kv.Key + "=" + kv.Value);
            return Md5Hex(string.Join("&", pairs) + key);
        }
    }
}
