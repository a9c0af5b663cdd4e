namespace Ralsavex.Core.Notifications;

/// <summary>
/// A toast button was pressed.
/// </summary>
public sealed record ToastActionInvoked(
    string Action,
    IReadOnlyDictionary<string, string>? Arguments);
