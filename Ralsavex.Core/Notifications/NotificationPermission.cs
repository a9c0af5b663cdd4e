/*
 * Whether Windows lets this app show its notifications, as the permission probe reads it. Allowed
 * is another name some screens use for Enabled.
 */
namespace Ralsavex.Core.Notifications;

/// <summary>Разрешены ли уведомления Ralsavex в Windows.</summary>
public enum NotificationPermission
{
    /// <summary>The setting could not be read.</summary>
    Unknown,
    Enabled,
    /// <summary>Turned off by the user, for Windows or for this app.</summary>
    DisabledByUser,
    /// <summary>Turned off by group policy; the user cannot change it.</summary>
    DisabledByPolicy,
    Allowed = Enabled,
}
