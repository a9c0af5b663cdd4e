/*
 * Describes a toast that carries buttons. Constructor values give the title, body, buttons, an
 * optional click action with its arguments, and the topic tag. Init-only properties add group,
 * topic, cause, urgency, silence, popup suppression and a summary line for platform code to
 * render.
 */
namespace Ralsavex.Core.Notifications;

/// <summary>
/// Cross-platform intent for a notification that needs a fixed set of controls.
/// Platform code decides how to render it; no Windows types belong here.
/// </summary>
public sealed record InteractiveToastMessage
{
    /// <param name="title">The toast title.</param>
    /// <param name="body">The toast text.</param>
    /// <param name="actions">The buttons, in display order.</param>
    /// <param name="clickAction">The action a click on the toast body invokes.</param>
    /// <param name="topic">The route topic the toast is filed under; it becomes the toast's
    /// <see cref="Tag"/>.</param>
    /// <param name="clickArgument">The arguments the body click carries with its action.</param>
    public InteractiveToastMessage(
        string title,
        string body,
        IReadOnlyList<ToastButton> actions,
        string? clickAction = null,
        string? topic = null,
        IReadOnlyDictionary<string, string>? clickArgument = null)
    {
        Title = title;
        Body = body;
        Buttons = actions;
        PrimaryAction = clickAction;
        Tag = topic;
        PrimaryArguments = clickArgument;
    }

    public string Title { get; init; }

    public string Body { get; init; }

    public IReadOnlyList<ToastButton> Buttons { get; init; }

    /// <summary>Action of a click on the toast body; null when the body does nothing.</summary>
    public string? PrimaryAction { get; init; }

    /// <summary>Arguments sent with <see cref="PrimaryAction"/>.</summary>
    public IReadOnlyDictionary<string, string>? PrimaryArguments { get; init; }

    /// <summary>Explicit toast tag; a toast with the same tag replaces this one.</summary>
    public string? Tag { get; init; }

    /// <summary>Toast group; the platform's shared group when null.</summary>
    public string? Group { get; init; }

    public string? Topic { get; init; }
    public string? Cause { get; init; }

    /// <summary>How urgently the toast should be presented.</summary>
    public NotificationUrgency Urgency { get; init; }

    /// <summary>Present without a sound.</summary>
    public bool Silent { get; init; }

    /// <summary>
    /// Create a retrievable notification without showing it as a popup.
    /// </summary>
    public bool SuppressPopup { get; init; }

    public string? SummaryLine { get; init; }

}
