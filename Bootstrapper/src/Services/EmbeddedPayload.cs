/*
 * Copies the embedded setup.enc resource into a new file in the temp folder and returns that
 * file's path. App then hands the file to EncryptedPackage and deletes it.
 */
using System;
using System.IO;

namespace Bootstrapper.Services
{
    public static class EmbeddedPayload
    {
        /// <summary>打包步骤写入 payload\setup.enc，构建时以此名内嵌。</summary>
        private const string ResourceName = "setup.enc";

        /// <summary>把内嵌的加密安装包写到临时文件并返回路径；没有内嵌时返回 null。</summary>
        public static string? ExtractToTemp()
        {
            using (var s = typeof(EmbeddedPayload).Assembly.GetManifestResourceStream(ResourceName))
            {
                if (s == null) return null;
                // The random GUID in the name keeps parallel runs from writing to the same file.
                string path = Path.Combine(Path.GetTempPath(), $"lp_payload_{Guid.NewGuid():N}.enc");
                using (var f = File.Create(path))
                    s.CopyTo(f);
                return path;
            }
        }
    }
}
