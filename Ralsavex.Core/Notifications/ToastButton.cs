namespace Ralsavex.Core.Notifications;

/// <summary>Action button on a toast. Arguments travel back in ToastActionInvoked.</summary>
public sealed record ToastButton(
    string Label,
    string Action,
    IReadOnlyDictionary<string, string>? Arguments = null);
