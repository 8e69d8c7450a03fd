/*
 * Encrypts configuration text with AES-256-CBC and a fresh random IV per call. The output has a
 * header of four magic bytes and a version byte, then the 16-byte IV, then the PKCS7-padded
 * ciphertext. The key is the SHA-256 hash of the UTF-8 bytes of Passphrase and is recomputed on
 * each access. DecodeToString accepts either form: data with the header is decrypted, and anything
 * else is read as UTF-8 text with a leading BOM removed.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PCLauncher.Services
{
    public static class ConfigCrypto
    {
        public const string Passphrase = "PCLauncher.Config.v1";

        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("LSEC");
        private const byte Version = 1;

        /// <summary>
        /// SHA-256 yields exactly 32 bytes, which matches the 256-bit key size.
        /// </summary>
        private static byte[] Key
        {
            get
            {
                using (var sha = SHA256.Create())
                    return sha.ComputeHash(Encoding.UTF8.GetBytes(Passphrase));
            }
        }

        public static bool IsEncrypted(byte[] raw)
        {
            // The minimum length of 21 covers the 5-byte header plus the 16-byte IV. The magic
            // bytes and version must all match.
            return raw != null
                   && raw.Length >= 4 + 1 + 16
                   && raw[0] == Magic[0] && raw[1] == Magic[1]
                   && raw[2] == Magic[2] && raw[3] == Magic[3]
                   && raw[4] == Version;
        }

        public static byte[] EncryptString(string text)
        {
            return Encrypt(Encoding.UTF8.GetBytes(text ?? ""));
        }

        public static byte[] Encrypt(byte[] plain)
        {
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.KeySize = 256;
                aes.Key = Key;
                // Because the IV is new each call, encrypting the same text twice gives different
                // bytes, and the IV is stored in the output for Decrypt. Example: 10 plain bytes
                // pad to 16, so the output is 5 + 16 + 16 = 37 bytes.
                aes.GenerateIV();
                using (var enc = aes.CreateEncryptor())
                {
                    var body = enc.TransformFinalBlock(plain, 0, plain.Length);
                    var output = new byte[4 + 1 + aes.IV.Length + body.Length];
                    Buffer.BlockCopy(Magic, 0, output, 0, 4);
                    output[4] = Version;
                    Buffer.BlockCopy(aes.IV, 0, output, 5, aes.IV.Length);
                    Buffer.BlockCopy(body, 0, output, 5 + aes.IV.Length, body.Length);
                    return output;
                }
            }
        }

        public static string DecryptToString(byte[] raw)
        {
            return Encoding.UTF8.GetString(Decrypt(raw));
        }

        public static byte[] Decrypt(byte[] raw)
        {
            if (!IsEncrypted(raw)) throw new InvalidDataException("not encrypted payload");

            var iv = new byte[16];
            // The IV is read as 16 bytes at offset 5, the same place Encrypt writes it.
            Buffer.BlockCopy(raw, 5, iv, 0, 16);

            var body = new byte[raw.Length - 5 - 16];
            Buffer.BlockCopy(raw, 5 + 16, body, 0, body.Length);

            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.KeySize = 256;
                aes.Key = Key;
                aes.IV = iv;
                // No exceptions are caught here, so a damaged body or a wrong key surfaces to the
                // caller.
                using (var dec = aes.CreateDecryptor())
                    return dec.TransformFinalBlock(body, 0, body.Length);
            }
        }

        public static string DecodeToString(byte[] raw)
        {
            // A null or empty input gives an empty string instead of throwing.
            if (raw == null || raw.Length == 0) return "";
            if (IsEncrypted(raw)) return DecryptToString(raw);
            var text = Encoding.UTF8.GetString(raw);
            // A UTF-8 BOM decodes to U+FEFF at the front of the text and is stripped.
            if (text.Length > 0 && text[0] == '\uFEFF') text = text.Substring(1);
            return text;
        }
    }
}
