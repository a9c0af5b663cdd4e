/*
 * Reads the switches Windows keeps for toast notifications (the ones ToastNotifier.Setting
 * reports) straight from the registry: the group policy that forbids application toasts, the
 * user's global notifications switch, and the per-app switch under the running process's explicit
 * AUMID when it has one. Any read failure gives Unknown.
 */
using Microsoft.Win32;
using Ralsavex.App.Notifications;
using Ralsavex.Core.Notifications;
using Serilog;

namespace Ralsavex.App.Tray;

/// <summary>Windows notification permission of Ralsavex, read from the registry.</summary>
public sealed class ToastNotifierPermissionProbe : INotificationPermissionProbe
{
    private const string PolicyKey = @"Software\Policies\Microsoft\Windows\CurrentVersion\PushNotifications";
    private const string UserKey = @"Software\Microsoft\Windows\CurrentVersion\PushNotifications";
    private const string AppSettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Notifications\Settings\";

    public NotificationPermission Check()
    {
        try
        {
            if (ReadDword(Registry.LocalMachine, PolicyKey, "NoToastApplicationNotification") == 1
                || ReadDword(Registry.CurrentUser, PolicyKey, "NoToastApplicationNotification") == 1)
            {
                return NotificationPermission.DisabledByPolicy;
            }

            // "Notifications" off in Settings → System → Notifications.
            if (ReadDword(Registry.CurrentUser, UserKey, "ToastEnabled") == 0)
            {
                return NotificationPermission.DisabledByUser;
            }

            // Ralsavex switched off in the per-app list.
            if (ToastAppRegistration.ExplicitAumid() is { } aumid
                && ReadDword(Registry.CurrentUser, AppSettingsKey + aumid, "Enabled") == 0)
            {
                return NotificationPermission.DisabledByUser;
            }

            return NotificationPermission.Enabled;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Notification permission could not be read");
            return NotificationPermission.Unknown;
        }
    }

    /// <summary>The DWORD value, or null when the key or value is missing or not a DWORD.</summary>
    private static int? ReadDword(RegistryKey hive, string subKey, string name)
    {
        using var key = hive.OpenSubKey(subKey);
        return key?.GetValue(name) is int value ? value : null;
    }
}
