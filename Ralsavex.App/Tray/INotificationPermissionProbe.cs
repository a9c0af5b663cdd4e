/*
 * Reads whether Windows lets Ralsavex show its notifications, for the tray's "notifications are
 * off" item and the General settings tab.
 */
using Ralsavex.Core.Notifications;

namespace Ralsavex.App.Tray;

/// <summary>Reads the Windows notification permission of this app.</summary>
public interface INotificationPermissionProbe
{
    /// <summary>The current permission; <see cref="NotificationPermission.Unknown"/> when it cannot be read.</summary>
    NotificationPermission Check();
}
