/*
 * Defines the failure record and the store contract that both stores implement.
 */
namespace Ralsavex.Core.Notifications;

/// <summary>A failure the user should know about — persisted as last-failure.json.</summary>
public sealed record LastFailureInfo(
    LastFailureKind Kind,
    string Message,
    DateTimeOffset At,
    string? FilePath = null);

/// <summary>Where the failure state lives.</summary>
public interface ILastFailureStore
{
    LastFailureInfo? Get();
    void Set(LastFailureInfo failure);

    void Clear();
    /// <summary>
    /// This default compares by value and then clears in a second call. Both stores shown override
    /// it with a check and clear done in one step.
    /// </summary>
    bool ClearIfCurrent(LastFailureInfo failure) {
        if (!Equals(Get(), failure)) return false;
        Clear();
        return true;
    }

    /// <summary>Fires when Set/Clear changed the stored state.</summary>
    event EventHandler? Changed;
}
