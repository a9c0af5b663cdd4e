namespace Ralsavex.Core.Notifications;

/// <summary>Snapshot identity of one OS toast currently in Action Center.</summary>
public readonly record struct DeliveredToast(string Tag, string Group);
