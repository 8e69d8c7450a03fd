/*
 * Presents a WPF window's native handle as a WinForms IWin32Window; a null window, or one whose
 * handle has not been created yet, gives a zero handle.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace PCLauncher.Services
{
    /// <summary>让 WinForms 对话框（FolderBrowserDialog）以 WPF 窗口为所有者。</summary>
    public sealed class WpfWindowOwner : System.Windows.Forms.IWin32Window
    {
        public WpfWindowOwner(Window window)
        {
            Handle = window == null ? IntPtr.Zero : new WindowInteropHelper(window).Handle;
        }

        public IntPtr Handle { get; }
    }
}
