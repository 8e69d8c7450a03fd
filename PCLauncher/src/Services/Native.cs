/*
 * Declares three user32 calls: bringing a window to the foreground, getting a message id for a
 * name, and posting a message to a window without waiting. RegisterWindowMessage returns the same
 * id for the same name in every process, so two processes can agree on a message.
 */
using System;
using System.Runtime.InteropServices;

namespace PCLauncher.Services
{
    internal static class Native
    {
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int RegisterWindowMessage(string name);

        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    }
}
