namespace Ralsavex.Core.Polling;

/// <summary>One delivery round over the pending transcript queue; the poll worker runs it after each poll.</summary>
public interface IPendingTranscriptDrain
{
    Task DrainAsync(CancellationToken cancellationToken);
}

/// <summary>Runs one poll now and waits for it — the "refresh" of the connection status.</summary>
public interface IServerStatusRefresher
{
    Task RefreshAsync(CancellationToken ct);
}
