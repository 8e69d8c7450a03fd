/*
 * Decrypts the payload file with ConfigCrypto.Decrypt and writes the result as setup.exe inside a
 * new lp_setup_<guid> folder under temp. App removes the file and the folder on exit.
 */
using System;
using System.IO;
using PCLauncher.Services;

namespace Bootstrapper.Services.EmbeddedSetup
{
    public static class EncryptedPackage
    {
        /// <summary>解密负载为临时目录下的 setup.exe 并返回其路径；数据不对时抛出。</summary>
        public static string ExtractToTemp(string payloadEncPath)
        {
            byte[] exe = ConfigCrypto.Decrypt(File.ReadAllBytes(payloadEncPath));
            // A separate folder for each run lets the file keep the fixed name setup.exe. Read,
            // decrypt and write errors propagate to the caller.
            string dir = Path.Combine(Path.GetTempPath(), $"lp_setup_{Guid.NewGuid():N}");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "setup.exe");
            File.WriteAllBytes(path, exe);
            return path;
        }
    }
}
