/*
 * Records the install root, the file name of the setup that installed the launcher, and the local
 * install time as JSON in the install root. It returns false instead of throwing on any failure.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;

namespace Bootstrapper.Services
{
    public static class InstallParamWriter
    {
        /// <summary>写 &lt;root&gt;\install_param.json（启动器自更新时保留此文件）；从不抛出。</summary>
        public static bool TryWrite(string launcherRoot, string? setupExePath)
        {
            try
            {
                string json = new JavaScriptSerializer().Serialize(new
                {
                    InstallRoot = launcherRoot,
                    SetupFile = Path.GetFileName(setupExePath ?? ""),
                    InstallTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                });
                File.WriteAllText(Path.Combine(launcherRoot, "install_param.json"), json);
                return true;
            }
            catch { return false; }
        }
    }
}
