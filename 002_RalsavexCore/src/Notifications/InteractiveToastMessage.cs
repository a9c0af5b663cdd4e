/*
 * Describes a toast that carries buttons. Positional values give the title, body, buttons, an
 * optional primary action, tag and group. Init-only properties add topic, cause, urgency, silence,
 * popup suppression and a summary line for platform code to render.
 */
namespace Ralsavex.Core.Notifications;

/// <summary>
/// Cross-platform intent for a notification that needs a fixed set of controls.
/// Platform code decides how to render it; no Windows types belong here.
/// </summary>
public sealed record InteractiveToastMessage(
    string Title,
    string Body,
    IReadOnlyList<ToastButton> Buttons,
    string? PrimaryAction = null,
    string? Tag = null,
    string? Group = null)
{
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
