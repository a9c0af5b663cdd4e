/*
 * What a quiet install asks Windows: how long since the user last touched the keyboard or mouse
 * (GetLastInputInfo against the tick count), and whether the session is locked (the input desktop
 * cannot be opened then: it is the secure Winlogon desktop). Nothing is asked before a property is
 * read.
 */
using System.Runtime.InteropServices;
using Ralsavex.Core.Updates;

namespace Ralsavex.App.Lifecycle;

/// <summary>Простой пользователя и блокировка сеанса.</summary>
public sealed class WindowsQuietWindowProbe : IQuietWindowProbe
{
    private const uint DesktopSwitchDesktop = 0x0100;

    public TimeSpan IdleFor
    {
        get
        {
            var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
            if (!GetLastInputInfo(ref info))
            {
                return TimeSpan.Zero;
            }

            // Both are 32-bit millisecond ticks; unsigned subtraction survives the wrap-around.
            return TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.Time));
        }
    }

    public bool IsLocked
    {
        get
        {
            var desktop = OpenInputDesktop(0, false, DesktopSwitchDesktop);
            if (desktop == IntPtr.Zero)
            {
                return true;
            }

            CloseDesktop(desktop);
            return false;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr OpenInputDesktop(uint flags, [MarshalAs(UnmanagedType.Bool)] bool inherit, uint desiredAccess);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseDesktop(IntPtr desktop);
}
