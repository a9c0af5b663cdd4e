/*
 * Stateless probe that answers every query with AcceptsNotifications, shared through one instance
 * because the constructor is private.
 */
namespace Ralsavex.Core.Notifications;

/// <summary>
/// Banner probe that always reports that notifications are accepted.
/// </summary>
public sealed class BannersAlwaysShown : IUserNotificationStateProbe
{
    public static readonly BannersAlwaysShown Instance = new();

    private BannersAlwaysShown()
    {
    }

    public UserNotificationState Query() => UserNotificationState.AcceptsNotifications;
}
