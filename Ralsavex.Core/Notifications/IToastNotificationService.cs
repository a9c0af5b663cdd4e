/*
 * Declares the toast service every producer talks to: show a plain or an interactive toast,
 * withdraw one by tag, and hold toasts for the length of a multi-step pass. The notification
 * center is the app-wide implementation; Mini's tray balloons and the no-op logger are the others.
 */
namespace Ralsavex.Core.Notifications;

/// <summary>
/// Shows and withdraws toasts. Callers ask; the implementation decides how (and whether) the
/// toast reaches the user.
/// </summary>
public interface IToastNotificationService
{
    /// <summary>Show a plain toast.</summary>
    Task ShowAsync(ToastMessage message, CancellationToken cancellationToken = default);

    /// <summary>Show a toast that carries buttons or a click action.</summary>
    Task ShowInteractiveAsync(InteractiveToastMessage message, CancellationToken cancellationToken = default);

    /// <summary>
    /// Withdraw the toast with <paramref name="tag"/>, on display or still held.
    /// <paramref name="reason"/> is a short log word. With <paramref name="pendingCausePrefix"/>
    /// only a toast whose cause starts with it is withdrawn.
    /// </summary>
    Task WithdrawAsync(string tag, string reason, string? pendingCausePrefix = null);

    /// <summary>
    /// Hold non-immediate toasts until the returned handle is disposed, so one multi-step pass
    /// produces a few toasts rather than one per step.
    /// </summary>
    IDisposable BeginBatch();
}
