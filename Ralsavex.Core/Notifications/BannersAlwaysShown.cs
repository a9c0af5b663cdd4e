/*
 * Test probe with one shared instance whose Query always returns AcceptsNotifications, so banner
 * code under test behaves the same whatever the machine's real notification state.
 */
namespace Ralsavex.Core.Notifications;

/// <summary>
/// The fixture/test probe: always reports accepts-notifications. Use it where banner behavior
/// is under test so the machine's real Focus Assist / quiet-hours state can't flake the
/// assertions.
/// </summary>
public sealed class BannersAlwaysShown : IUserNotificationStateProbe
{
    public static readonly BannersAlwaysShown Instance = new();

    private BannersAlwaysShown() { }

    public UserNotificationState Query() => UserNotificationState.AcceptsNotifications;
}
