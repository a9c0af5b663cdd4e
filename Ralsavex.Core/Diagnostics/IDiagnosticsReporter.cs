namespace Ralsavex.Core.Diagnostics;

/// <summary>
/// Sink for server-correlatable error codes and usage counters. Implementations drop what the
/// user's consent or the server's policy does not allow.
/// </summary>
public interface IDiagnosticsReporter
{
    /// <summary>Records one occurrence of a known error code.</summary>
    void RecordError(string code, Exception? error = null);

    /// <summary>Adds <paramref name="amount"/> to a non-error operational counter.</summary>
    void Increment(string counter, long amount = 1);
}

/// <summary>
/// The paired servers' answer whether they accept diagnostics, remembered per server origin from
/// each poll.
/// </summary>
public interface IServerDiagnosticsPolicy
{
    /// <summary>The answer of the current server.</summary>
    bool Enabled { get; }

    /// <summary>The answer remembered for <paramref name="origin"/>.</summary>
    bool EnabledFor(string origin);

    /// <summary>Stores the answer the server at <paramref name="origin"/> just gave.</summary>
    void Remember(bool enabled, string origin);

    /// <summary>Raised when a remembered answer changes.</summary>
    event EventHandler Changed;
}
