/*
 * Keeps a single launcher process running. TryAcquire creates and holds a named mutex. When a
 * second process finds that mutex already taken, it calls WakeOther to broadcast a registered wake
 * message to top-level windows, so the running launcher can show itself.
 */
using System;
using System.Threading;

namespace PCLauncher.Services
{
    /// <summary>
    /// 单实例：命名互斥体占位；第二个实例广播 WakeMessage 唤醒已运行的主窗口后退出。
    /// </summary>
    public static class SingleInstance
    {
        private const string Name = "PCLauncher_SingleInstance";
        private static readonly IntPtr HwndBroadcast = (IntPtr)0xffff;
        private static Mutex _mutex;

        public static readonly int WakeMessage = Native.RegisterWindowMessage(Name + "_Wake");

        /// <summary>拿到互斥体返回 true（进程存活期间一直持有）。</summary>
        public static bool TryAcquire()
        {
            // The mutex is kept in a static field so it stays owned while the process lives;
            // created is false when another process already owns the name.
            _mutex = new Mutex(true, Name, out bool created);
            return created;
        }

        public static void WakeOther() => Native.PostMessage(HwndBroadcast, WakeMessage, IntPtr.Zero, IntPtr.Zero);
    }
}
