/*
 * Whether a notification may show its real text and act on a click right now: only while the
 * user's own desktop is the input desktop. On the lock screen (or the secure desktop) the input
 * desktop cannot be opened or is not "Default", and the balloon then shows a generic line instead.
 * A failed check counts as locked.
 */
using System.Runtime.InteropServices;
using Serilog;

namespace Ralsavex.App.Notifications;

/// <summary>Reads whether the Windows session is unlocked.</summary>
internal static class WindowsSessionPrivacy
{
    private const uint DESKTOP_READOBJECTS = 0x0001;
    private const int UOI_NAME = 2;

    /// <summary>True while the user's desktop receives input (the session is not locked).</summary>
    internal static bool CanShowDetails()
    {
        try
        {
            var desktop = OpenInputDesktop(0, false, DESKTOP_READOBJECTS);
            if (desktop == IntPtr.Zero)
            {
                return false;
            }

            try
            {
                var name = new char[256];
                return GetUserObjectInformation(desktop, UOI_NAME, name, name.Length * sizeof(char), out _)
                    && string.Equals(new string(name).TrimEnd('\0'), "Default", StringComparison.OrdinalIgnoreCase);
            }
            finally
            {
                CloseDesktop(desktop);
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Session lock state could not be read; treating the session as locked");
            return false;
        }
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr OpenInputDesktop(uint dwFlags, [MarshalAs(UnmanagedType.Bool)] bool fInherit, uint dwDesiredAccess);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetUserObjectInformation(IntPtr hObj, int nIndex, [Out] char[] pvInfo, int nLength, out int lpnLengthNeeded);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseDesktop(IntPtr hDesktop);
}
