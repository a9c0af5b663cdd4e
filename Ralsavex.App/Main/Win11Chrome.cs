/*
 * Turns on the dark title bar for a WPF window through a DWM attribute call, acting only once the
 * window has a native handle.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Ralsavex.App.Main;

/// <summary>Asks DWM for a dark title bar on a window that already has a handle.</summary>
internal static class Win11Chrome
{
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_SYSTEMBACKDROP_TYPE = 38;
    private const int DWMSBT_AUTO = 0;
    private const int DWMSBT_NONE = 1;
    private const int DWMSBT_MAINWINDOW = 2;
    private const int DWMSBT_TRANSIENTWINDOW = 3;
    private const int DWMSBT_TABBEDWINDOW = 4;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int attrValue, int attrSize);

    public static void Apply(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        // WindowInteropHelper returns a zero handle until the native window exists, so a call made
        // too early does nothing; callers must apply this after the handle is created.
        if (hwnd == IntPtr.Zero) return;

        // The attribute takes a 32-bit value by reference, with 1 meaning on and its size passed
        // as sizeof(int).
        var enabled = 1;
        DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref enabled, sizeof(int));
    }
}
