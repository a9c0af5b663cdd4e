/*
 * Records the latest poll outcome and raises Changed after every update, once all properties are
 * set. A success clears the error and the pairing flag; an error keeps LastSuccessfulPollAt, so
 * the time of the last good poll survives failures.
 */
using Ralsavex.Core.Settings;

namespace Ralsavex.Core.Polling;

public sealed class ProductionServerStatusFeed : IServerStatusFeed
{
    public event EventHandler? Changed;

    /// <summary>
    /// Holds the enum's default value until the first SetSuccess or SetError call.
    /// </summary>
    public ServerStatus Current { get; private set; }
    public DateTimeOffset? LastSuccessfulPollAt { get; private set; }
    public string? LastError { get; private set; }
    public bool RequiresPairing { get; private set; }

    public void SetSuccess(DateTimeOffset at)
    {
        Current = ServerStatus.Online;
        LastSuccessfulPollAt = at;
        LastError = null;
        RequiresPairing = false;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void SetError(string err, bool requiresPairing = false)
    {
        Current = ServerStatus.Error;
        LastError = err;
        RequiresPairing = requiresPairing;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
