/*
 * Declares the probe for the system-wide notification state (Focus Assist, presentation mode,
 * full-screen games) and the values it reports, numbered as SHQueryUserNotificationState
 * numbers them so the shell's integer can be cast straight to the enum.
 */
namespace Ralsavex.Core.Notifications;

/// <summary>Reads whether Windows currently shows notification banners.</summary>
public interface IUserNotificationStateProbe
{
    /// <summary>The current state; <see cref="UserNotificationState.Unknown"/> when it cannot be read.</summary>
    UserNotificationState Query();
}

/// <summary>
/// The shell's QUERY_USER_NOTIFICATION_STATE values; <see cref="Unknown"/> (0) is ours for a
/// failed query.
/// </summary>
public enum UserNotificationState
{
    Unknown = 0,
    NotPresent = 1,
    Busy = 2,
    RunningDirect3DFullScreen = 3,
    PresentationMode = 4,
    AcceptsNotifications = 5,
    QuietTime = 6,
    App = 7,
}
