/*
 * The notification center's platform in the full app: every toast becomes a balloon of the tray
 * icon. A balloon has no buttons and no quiet update, so a card the center wants updated without
 * a popup is not shown, and a click on the balloon carries the toast's own click action with its
 * arguments (none for a plain toast: the dispatcher's "body click on an info toast") through
 * IToastActionDispatcher to the command it names. Timely toasts (prompts) are real-time balloons:
 * Windows drops them rather than show them late. The tray view and the dispatcher are reached
 * lazily: the view needs the WPF application, and the dispatcher's collaborators themselves post
 * toasts through the center that owns this platform.
 */
using Ralsavex.App.Tray;
using Ralsavex.Core.Notifications;
using Microsoft.Extensions.Logging;

namespace Ralsavex.App.Notifications;

/// <summary><see cref="IToastPlatform"/> over the tray icon's balloon.</summary>
public sealed class TrayBalloonToastPlatform : IToastPlatform
{
    private static readonly IReadOnlyDictionary<string, string> NoArguments = new Dictionary<string, string>();

    private readonly Lazy<ITrayIconView> _view;
    private readonly Lazy<IToastActionDispatcher> _actions;
    private readonly ILogger<TrayBalloonToastPlatform> _log;
    private readonly object _gate = new();

    /// <summary>Tag of the last balloon asked for; Remove hides the balloon only for this tag.</summary>
    private string? _shownTag;

    public TrayBalloonToastPlatform(
        Lazy<ITrayIconView> view,
        Lazy<IToastActionDispatcher> actions,
        ILogger<TrayBalloonToastPlatform> log)
    {
        _view = view;
        _actions = actions;
        _log = log;
    }

    public void Show(ToastMessage message, string tag, bool popup)
    {
        if (!popup) return;
        ShowBalloon(tag, message.Title, message.Body, message.Silent, message.Urgency, "", null);
    }

    public void ShowInteractive(InteractiveToastMessage message, string tag, bool popup)
    {
        if (!popup) return;
        ShowBalloon(tag, message.Title, message.Body, message.Silent, message.Urgency,
            message.PrimaryAction ?? "", message.PrimaryArguments);
    }

    public void Remove(string tag, string? group)
    {
        lock (_gate)
        {
            if (!string.Equals(_shownTag, tag, StringComparison.Ordinal)) return;
            _shownTag = null;
        }
        _view.Value.HideBalloon();
    }

    /// <summary>A balloon leaves no card that can be listed afterwards.</summary>
    public IReadOnlyList<DeliveredToast> GetDelivered() => [];

    private void ShowBalloon(
        string tag,
        string title,
        string body,
        bool silent,
        NotificationUrgency urgency,
        string action,
        IReadOnlyDictionary<string, string>? arguments)
    {
        lock (_gate) _shownTag = tag;
        var invoked = new ToastActionInvoked(action, arguments ?? NoArguments);
        _view.Value.ShowBalloon(title, body, silent, urgency == NotificationUrgency.Timely,
            () => _ = DispatchAsync(tag, invoked));
    }

    private async Task DispatchAsync(string tag, ToastActionInvoked invoked)
    {
        lock (_gate)
        {
            // A clicked balloon is gone.
            if (string.Equals(_shownTag, tag, StringComparison.Ordinal)) _shownTag = null;
        }
        try
        {
            await _actions.Value.DispatchAsync(invoked, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Toast action {Action} failed", invoked.Action);
        }
    }
}
