namespace Ralsavex.Core.Notifications;

/// <summary>Maps the user-notification state to the one-line reason recording banners log (observability).</summary>
public static class UserNotificationStates
{
    /// <summary>Returns the stable lowercase reason phrase for a non-accepting state, or null for AcceptsNotifications.</summary>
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
