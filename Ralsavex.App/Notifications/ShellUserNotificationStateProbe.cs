/*
 * Queries the shell's user-notification state through shell32. Any failing HRESULT or thrown
 * interop error maps to Unknown.
 */
using System.Runtime.InteropServices;
using Ralsavex.Core.Notifications;
using Serilog;

namespace Ralsavex.App.Notifications;

/// <summary>
/// Reads the shell's system-wide user-notification state. Best-effort: a failure means "unknown", and
/// the caller must never treat that as permission to show.
/// </summary>
public sealed class ShellUserNotificationStateProbe : IUserNotificationStateProbe
{
    private const int S_OK = 0;

    [DllImport("shell32.dll", ExactSpelling = true)]
    private static extern int SHQueryUserNotificationState(out int state);

    public UserNotificationState Query()
    {
        try
        {
            var hr = SHQueryUserNotificationState(out var state);
            // The raw state integer is cast straight to the enum, so the enum's values must match
            // the shell's numbering. Any HRESULT other than zero yields Unknown.
            return hr == S_OK ? (UserNotificationState)state : UserNotificationState.Unknown;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "SHQueryUserNotificationState failed");
            return UserNotificationState.Unknown;
        }
    }
}
