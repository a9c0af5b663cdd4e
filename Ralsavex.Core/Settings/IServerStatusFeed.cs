/*
 * Gives the settings UI a read-only view of the server status, plus a fallback feed that always
 * reports Unknown, never raises Changed and keeps the false RequiresPairing default.
 */
namespace Ralsavex.Core.Settings;

/// <summary>
/// Read view over the server connection status for the settings UI.
/// </summary>
public interface IServerStatusFeed
{
    ServerStatus Current { get; }

    DateTimeOffset? LastSuccessfulPollAt { get; }

    string? LastError { get; }

    // Raised when the status changes, so the tab can refresh.
    event EventHandler? Changed;

    // Default, not a required member: feeds that know nothing of pairing report false.
    public bool RequiresPairing => false;
}

/// <summary>
/// No-op <see cref="IServerStatusFeed"/> used when no real feed is registered.
/// </summary>
public sealed class StubServerStatusFeed : IServerStatusFeed
{
    public ServerStatus Current => ServerStatus.Unknown;

    public DateTimeOffset? LastSuccessfulPollAt => null;

    public string? LastError => null;

    /// <summary>
    /// Subscriptions are discarded, so handlers attached to this feed are never called.
    /// </summary>
    public event EventHandler? Changed
    {
        add { }
        remove { }
    }
}
