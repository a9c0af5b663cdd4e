/*
 * What a quiet install asks Windows: how long since the user last touched the keyboard or mouse
 * (GetLastInputInfo against the tick count), and whether the session is locked (the user's own
 * desktop is not the input desktop, as WindowsSessionPrivacy reads it). Nothing is asked before a
 * property is read.
 */
using System.Runtime.InteropServices;
using Ralsavex.App.Notifications;
using Ralsavex.Core.Updates;

namespace Ralsavex.App.Lifecycle;

/// <summary>Простой пользователя и блокировка сеанса.</summary>
public sealed class WindowsQuietWindowProbe : IQuietWindowProbe
{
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

    /// <summary>The user's own desktop does not take input: the lock screen is up.</summary>
    public bool IsLocked => !WindowsSessionPrivacy.CanShowDetails();

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);
}
