/*
 * Brings a broken capture stream back by running the caller's restart a few times with growing
 * pauses. A restart that fails with a transient audio error (HResults.IsRecoverable) is tried
 * again; any other failure ends the recovery at once and is rethrown as it is. When every attempt
 * failed, StreamRecoveryExhaustedException carries the last failure.
 */
using Serilog;

namespace Ralsavex.Core.Audio;

public sealed class StreamRecovery
{
    /// <summary>The pause before each attempt; the first comes at once.</summary>
    internal static readonly TimeSpan[] DefaultDelays =
    [
        TimeSpan.Zero,
        TimeSpan.FromMilliseconds(500),
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(5),
    ];

    private readonly IReadOnlyList<TimeSpan> _delays;

    public StreamRecovery() : this(DefaultDelays) { }

    internal StreamRecovery(IReadOnlyList<TimeSpan> delays) => _delays = delays;

    public async Task AttemptRecoveryAsync(Func<CancellationToken, Task> restart, StreamKind kind, CancellationToken ct)
    {
        Exception? last = null;
        for (int attempt = 0; attempt < _delays.Count; attempt++)
        {
            if (_delays[attempt] > TimeSpan.Zero)
                await Task.Delay(_delays[attempt], ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            try
            {
                await restart(ct).ConfigureAwait(false);
                if (attempt > 0)
                    Log.Information("{Stream} stream recovered on attempt {Attempt}", kind, attempt + 1);
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex) when (HResults.IsRecoverable(ex))
            {
                last = ex;
                Log.Warning(ex, "{Stream} stream restart attempt {Attempt} of {Max} failed",
                    kind, attempt + 1, _delays.Count);
            }
        }
        throw new StreamRecoveryExhaustedException(kind, _delays.Count, last);
    }
}

/// <summary>Every restart attempt of a stream failed; InnerException is the last failure.</summary>
public sealed class StreamRecoveryExhaustedException(StreamKind kind, int attempts, Exception? inner)
    : Exception($"The {kind} stream could not be restarted after {attempts} attempts", inner)
{
    public StreamKind Kind { get; } = kind;
}
