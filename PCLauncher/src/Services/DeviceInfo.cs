/*
 * Static helpers that report a persistent device id, an OS description, the primary screen size
 * and a local IPv4 address. Each one catches its own exceptions and returns a fallback string, so
 * callers never see a failure. The only persistent state is the id file under the application base
 * directory.
 */
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PCLauncher.Services;

/// <summary>设备标识与 OS 信息。
/// 设备 uuid 持久化至启动器目录下的 _state/uuid.txt。
/// 这样即便玩家挪动启动器文件夹，uuid 仍随启动器走而不是绑死系统。</summary>
public static class DeviceInfo
{
    private const string UuidFile = "_state/uuid.txt";

    /// <summary>首次调用时生成并保存 uuid，后续读文件。
    /// 启动器目录意外只读（如被装入 Program Files）时返回新生成的值，避免崩。</summary>
    public static string GetOrCreateUuid()
    {
        try
        {
            // The id lives under the application base directory, so it moves with the launcher
            // folder.
            var path = Path.Combine(AppContext.BaseDirectory, UuidFile);
            if (File.Exists(path))
            {
                var existing = File.ReadAllText(path).Trim();
                // Content shorter than 8 characters after trimming is replaced by a new
                // 32-character id and overwritten.
                if (existing.Length >= 8) return existing;
            }
            var fresh = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, fresh);
            return fresh;
        }
        catch
        {
            // This fallback is not saved, so each call in this situation returns a different id.
            return Guid.NewGuid().ToString("N");
        }
    }

    /// <summary>更友好的 OS 字符串：系统名加上服务包和 NT 版本号。</summary>
    public static string GetOsString()
    {
        try
        {
            var v = Environment.OSVersion.Version;
            // Major 6 with any other minor, and any other major, falls through to plain "Windows".
            string name = v.Major switch
            {
                10 => "Windows 10/11",
                6 when v.Minor == 1 => "Windows 7",
                6 when v.Minor == 2 => "Windows 8",
                6 when v.Minor == 3 => "Windows 8.1",
                _ => "Windows"
            };
            string sp = GetServicePack();
            // For example, version 10.0.19045 with no service pack value gives "Windows 10/11
            // (10.0.19045)".
            return $"{name} ({(sp.Length > 0 ? sp + " " : "")}{v.Major}.{v.Minor}.{v.Build})";
        }
        catch
        {
            return "Windows";
        }
    }

    public static string GetResolution()
    {
        try
        {
            // The double values are truncated to whole numbers; any failure yields an empty
            // string.
            int w = (int)System.Windows.SystemParameters.PrimaryScreenWidth;
            int h = (int)System.Windows.SystemParameters.PrimaryScreenHeight;
            return $"{w}x{h}";
        }
        catch { return ""; }
    }

    /// <summary>找一个非回环的 IPv4，找不到则返回 127.0.0.1。</summary>
    public static string GetLocalIPv4()
    {
        try
        {
            // Returns the first IPv4 address of the first interface that is up and not loopback,
            // in enumeration order.
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                {
                    if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    if (IPAddress.IsLoopback(addr.Address)) continue;
                    return addr.Address.ToString();
                }
            }
        }
        catch { /* fall through */ }
        return "127.0.0.1";
    }

    private static string GetServicePack()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            // A missing key, a missing value or a non-string value all give an empty string.
            return key?.GetValue("CSDVersion") as string ?? "";
        }
        catch { return ""; }
    }
}
