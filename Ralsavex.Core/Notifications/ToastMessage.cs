namespace Ralsavex.Core.Notifications;

/// <summary>
/// A rendered toast, backend-neutral. Each platform renderer maps this into its own form.
/// </summary>
public sealed record ToastMessage
{
    /// <param name="title">The toast title.</param>
    /// <param name="body">The toast text.</param>
    /// <param name="topic">The route topic the toast is filed under; it becomes the toast's
    /// <see cref="Tag"/>.</param>
    public ToastMessage(string title, string body, string? topic = null)
    {
        Title = title;
        Body = body;
        Tag = topic;
    }

    public string Title { get; init; }

    public string Body { get; init; }

    /// <summary>Explicit toast tag; a toast with the same tag replaces this one.</summary>
    public string? Tag { get; init; }

    /// <summary>Route topic; used as the toast tag when no explicit <c>Tag</c> is set.</summary>
    public string? Topic { get; init; }

    /// <summary>Why the toast fired.</summary>
    public string? Cause { get; init; }

    /// <summary>Delivery urgency.</summary>
    public NotificationUrgency Urgency { get; init; }

    /// <summary>Whether the toast is silent.</summary>
    public bool Silent { get; init; }

    /// <summary>
    /// When true the event still contributes to the native attention aggregate but raises no
    /// popup.
    /// </summary>
    public bool SuppressPopup { get; init; }

    /// <summary>Optional line shown in the "N new messages" summary.</summary>
    public string? SummaryLine { get; init; }
}
