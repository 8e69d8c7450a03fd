/*
 * Helps write batch scripts. It shortens paths to their 8.3 form and picks the current culture's
 * OEM code page as the encoding for script text.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace PCLauncher.Services
{
    /// <summary>批处理脚本用的路径与编码。</summary>
    internal static class WinPath
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetShortPathNameW(string longPath, StringBuilder shortPath, uint size);

        /// <summary>8.3 短路径（避开中文/空格）；路径须已存在，失败原样返回。</summary>
        public static string GetShortPath(string path)
        {
            try
            {
                var sb = new StringBuilder(1024);
                uint n = GetShortPathNameW(path, sb, (uint)sb.Capacity);
                // The API returns zero on failure, or the required size when the buffer is too
                // small, so any result of 0 or at least the capacity keeps the original path.
                return n > 0 && n < sb.Capacity ? sb.ToString() : path;
            }
            catch { return path; }
        }

        /// <summary>cmd.exe 按 OEM 代码页读 .bat（中文系统为 936），无 BOM。</summary>
        public static Encoding BatEncoding()
        {
            // If that code page is unavailable, the fallback is Encoding.Default.
            try { return Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage); }
            catch { return Encoding.Default; }
        }
    }
}
