/*
 * Turns a notification state into a short reason for hidden banners, or null when the state lets
 * banners show.
 */
namespace Ralsavex.Core.Notifications;

/// <summary>
/// Banner-condition vocabulary for <see cref="IUserNotificationStateProbe"/>: maps a user
/// notification state to the log-safe reason text for hidden banners, or null when banners
/// are shown.
/// </summary>
public static class UserNotificationStates
{
    /// <summary>
    /// AcceptsNotifications and any state not listed here fall to the discard arm and yield null.
    /// </summary>
    public static string? BannerHiddenReason(UserNotificationState state) => state switch
    {
        UserNotificationState.NotPresent => "not-present",
        UserNotificationState.Busy => "busy",
        UserNotificationState.RunningDirect3DFullScreen => "fullscreen-d3d",
        UserNotificationState.PresentationMode => "presentation",
        UserNotificationState.QuietTime => "quiet-time",
        UserNotificationState.App => "store-app",
        _ => null,
    };
}
