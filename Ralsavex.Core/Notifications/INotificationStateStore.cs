/*
 * Declares where the notification center keeps its throttle and snooze times between runs.
 */
namespace Ralsavex.Core.Notifications;

/// <summary>Loads and saves the <see cref="NotificationState"/>.</summary>
public interface INotificationStateStore
{
    /// <summary>The saved state; an empty state when there is none.</summary>
    NotificationState Load();

    /// <summary>Replace the saved state with <paramref name="state"/>.</summary>
    void Save(NotificationState state);
}
