/*
 * Reads display modes from the Windows API and offers a fixed list of preset sizes. GetResolutions
 * walks mode indices from zero until EnumDisplaySettings fails, filtering, deduplicating and
 * sorting what it finds. GetCurrentResolution asks for the active mode instead. Both pass a null
 * device name, so they query the display the calling thread runs on.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PCLauncher.Services
{
    /// <summary>
    /// Win32 display resolution enumeration (EnumDisplaySettings).
    /// </summary>
    public static class DisplayResolutions
    {
        /// <summary>
        /// Managed mirror of the native DEVMODE layout; only dmPelsWidth and dmPelsHeight are read,
        /// but dmSize must be set before each call so the API knows the structure size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
            public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
            public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
            public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
            public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2;
            public int dmPanningWidth, dmPanningHeight;
        }

        /// <summary>
        /// Passing -1 as the mode index asks for the active mode rather than an entry in the mode
        /// list.
        /// </summary>
        private const int ENUM_CURRENT_SETTINGS = -1;

        /// <summary>
        /// Returns false once the index runs past the last mode, which is what ends the enumeration
        /// loop.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Ansi)]
        private static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);

        /// <summary>启动器预设档位（3840×2160 / 2560×1440 / 1920×1080 / 1600×900 / 1280×720 / 960×540，降序）。</summary>
        public static IReadOnlyList<Resolution> GetLauncherPresets() => new[]
        {
            new Resolution { Width = 3840, Height = 2160 },
            new Resolution { Width = 2560, Height = 1440 },
            new Resolution { Width = 1920, Height = 1080 },
            new Resolution { Width = 1600, Height = 900 },
            new Resolution { Width = 1280, Height = 720 },
            new Resolution { Width = 960, Height = 540 },
        };

        /// <summary>Unique modes (at least 640×480) the current display supports, sorted by width then height, descending.</summary>
        public static List<Resolution> GetResolutions()
        {
            var set = new HashSet<long>();
            var list = new List<Resolution>();
            // The same struct is reused for every index; only dmSize has to be set beforehand.
            var dm = new DEVMODE { dmSize = (short)Marshal.SizeOf(typeof(DEVMODE)) };
            for (int i = 0; EnumDisplaySettings(null, i, ref dm); i++)
            {
                int w = dm.dmPelsWidth, h = dm.dmPelsHeight;
                if (w < 640 || h < 480) continue;
                // Width fills the upper 32 bits and height the lower, so each pair maps to one
                // key, and modes differing only in colour depth or refresh rate collapse into one
                // entry.
                long key = ((long)w << 32) | (uint)h;
                // HashSet.Add returns false for a repeated pair, so only the first occurrence is
                // kept.
                if (set.Add(key)) list.Add(new Resolution { Width = w, Height = h });
            }
            // Descending by width, ties by height: 1920 × 1200 comes before 1920 × 1080, which
            // comes before 1680 × 1050.
            list.Sort((a, b) => a.Width == b.Width ? b.Height.CompareTo(a.Height) : b.Width.CompareTo(a.Width));
            return list;
        }

        /// <summary>Current primary-display resolution; returns 0x0 if it cannot be read.</summary>
        public static Resolution GetCurrentResolution()
        {
            var dm = new DEVMODE { dmSize = (short)Marshal.SizeOf(typeof(DEVMODE)) };
            // A failed call yields 0 × 0 rather than null, so callers must check for zero width.
            return EnumDisplaySettings(null, ENUM_CURRENT_SETTINGS, ref dm)
                ? new Resolution { Width = dm.dmPelsWidth, Height = dm.dmPelsHeight }
                : new Resolution { Width = 0, Height = 0 };
        }
    }
}
