/*
 * Initializes CefSharp entirely through reflection, so nothing here refers to its types at compile
 * time. Initialize loads the CefSharp DLLs found in the app's base directory, finds Cef and a
 * settings type by name through ResolveCefType, adds GPU-related flags to the settings'
 * command-line args and invokes Cef.Initialize with them. Each failure is logged as a warning and
 * the method returns, from a missing type to an exception thrown inside Initialize. If Cef already
 * reports IsInitialized, the call stops there.
 */
using System;
using System.IO;
using System.Reflection;

namespace PCLauncher.Services
{
    public static class CefBootstrap
    {
        public static void Initialize()
        {
            try
            {
                var dir = AppContext.BaseDirectory;
                LoadAssembly(Path.Combine(dir, "CefSharp.Core.dll"));
                LoadAssembly(Path.Combine(dir, "CefSharp.dll"));
                LoadAssembly(Path.Combine(dir, "CefSharp.Wpf.dll"));

                var cefType = ResolveCefType("CefSharp.Cef");
                if (cefType == null)
                {
                    Logger.Warn("找不到 CefSharp.Cef，跳过 Cef 初始化（登录前需确认 DLL 已随包发布）");
                    return;
                }

                var isInitializedProp = cefType.GetProperty("IsInitialized");
                if (isInitializedProp != null && (bool)isInitializedProp.GetValue(null))
                    return;

                // The WPF settings type is preferred, and the core CefSettings is the fallback.
                var settingsType = ResolveCefType("CefSharp.Wpf.CefSettings")
                                ?? ResolveCefType("CefSharp.CefSettings");
                if (settingsType == null)
                {
                    Logger.Warn("找不到 CefSharp.Wpf.CefSettings，跳过 Cef 初始化");
                    return;
                }

                var settings = Activator.CreateInstance(settingsType);
                // CefCommandLineArgs is treated as a collection with Add(string, string). If the
                // property or method is missing, the null-conditional calls skip the flags and
                // initialization still goes ahead.
                var args = settingsType.GetProperty("CefCommandLineArgs")?.GetValue(settings);
                var addMeth = args?.GetType().GetMethod("Add", new[] { typeof(string), typeof(string) });
                addMeth?.Invoke(args, new object[] { "disable-gpu", "1" });
                addMeth?.Invoke(args, new object[] { "disable-software-rasterizer", "1" });

                MethodInfo initMeth = null;
                // Initialize may have several overloads, so the first one with a single parameter
                // that can accept the resolved settings type is chosen.
                foreach (var m in cefType.GetMethods())
                {
                    if (m.Name != "Initialize") continue;
                    var ps = m.GetParameters();
                    if (ps.Length == 1 && ps[0].ParameterType.IsAssignableFrom(settingsType))
                    {
                        initMeth = m;
                        break;
                    }
                }

                if (initMeth == null)
                {
                    Logger.Warn("找不到 Cef.Initialize(CefSettings)，跳过 Cef 初始化");
                    return;
                }

                initMeth.Invoke(null, new[] { settings });
            }
            catch (Exception ex)
            {
                Logger.Warn("Cef 初始化失败（不影响主流程，登录前需修复）: " + ex.Message);
            }
        }

        private static Type ResolveCefType(string fullName)
        {
            // Assembly-qualified lookups are tried first. Otherwise every loaded assembly is
            // scanned, which also reaches the assemblies brought in by LoadFrom. Exceptions from
            // individual assemblies are ignored.
            var t = Type.GetType(fullName + ", CefSharp.Core") ?? Type.GetType(fullName + ", CefSharp");
            if (t != null) return t;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    t = asm.GetType(fullName);
                    if (t != null) return t;
                }
                catch { }
            }
            return null;
        }

        private static void LoadAssembly(string path)
        {
            try
            {
                // Files that do not exist are skipped without a warning. Only load errors are
                // logged.
                if (File.Exists(path)) Assembly.LoadFrom(path);
            }
            catch (Exception ex)
            {
                Logger.Warn("加载 " + path + " 失败: " + ex.Message);
            }
        }
    }
}
