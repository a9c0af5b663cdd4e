/*
 * Builds a notification's display copy lazily. The caller's enqueue receives a closure, and only
 * when that closure runs is the session privacy check made. Display then receives either the real
 * presentation or the generic one.
 */
using Ralsavex.Core.App;

namespace Ralsavex.App.Notifications;

/// <summary>
/// The policy of the app's own balloon, separated from the window-lifetime machinery: which copy a
/// notification shows is decided at display time, on the queue the caller provides.
/// </summary>
internal static class BalloonUiDispatch
{
    /// <summary>
    /// One notification's copy, with the content chosen at display time.
    /// </summary>
    internal sealed record Presentation(string Title, string Body, Action? Clicked);

    /// <summary>
    /// Enqueues one notification and chooses the copy when it is displayed. When the session does not
    /// allow details, a generic title and body replace the originals and the click action is dropped.
    /// </summary>
    internal static void Show(
        string title,
        string body,
        Action? clicked,
        Action<Action> enqueue,
        Action<Presentation> display,
        Func<bool>? canShowDetails = null)
    {
        var privacy = canShowDetails ?? WindowsSessionPrivacy.CanShowDetails;
        // The check is evaluated when the queued closure runs, so a lock between enqueue and
        // display still hides the copy. The generic fallback carries no click action.
        enqueue(() => display(privacy()
            ? new Presentation(title, body, clicked)
            : new Presentation("Ralsavex", "Откройте меню Ralsavex после разблокировки компьютера.", null)));
    }
}
