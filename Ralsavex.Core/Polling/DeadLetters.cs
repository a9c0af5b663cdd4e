using System.Runtime.ExceptionServices;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Ralsavex.Core.Polling;

/// <summary>The single <see cref="IDeadLetters"/> implementation: sums the sources and fans their changes out.</summary>
public sealed class DeadLetters : IDeadLetters, IHostedService, IDisposable
{
    private readonly IDeadLetterSource[] _sources;
    private readonly ILogger<DeadLetters> _log;

    public DeadLetters(IEnumerable<IDeadLetterSource> sources, ILogger<DeadLetters> log)
    {
        // Copied once, so the set of sources is fixed for this object's lifetime.
        _sources = sources.ToArray();
        _log = log;

        foreach (var source in _sources)
            source.Changed += OnSourceChanged;
    }

    /// <summary>Sums every source's current count, ignoring negative values.</summary>
    public int Count
    {
        get
        {
            var total = 0;
            foreach (var source in _sources)
                total += Math.Max(0, source.Count);
            return total;
        }
    }

    public event EventHandler? Changed;

    public async Task RetryAllAsync(CancellationToken cancellationToken)
    {
        // A failed source is reported but not allowed to strand the others, and the first failure is rethrown AFTER
        // every source has had its turn.
        ExceptionDispatchInfo? failure = null;

        foreach (var source in _sources)
        {
            try
            {
                var moved = await source.RetryAllAsync(cancellationToken).ConfigureAwait(false);
                _log.LogInformation("DeadLetters: {Count} item(s) of {Source} put back into the queue", moved, source.GetType().Name);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                throw;   // This app's quit, not a fault.
            }
            catch (Exception e)
            {
                _log.LogWarning(e, "DeadLetters: retry of {Source} failed", source.GetType().Name);
                // Keeps the first failure with its original stack trace; later ones are only
                // logged.
                failure ??= ExceptionDispatchInfo.Capture(e);
            }
        }

        failure?.Throw();
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Fire and forget: an unreadable source must not stop the host starting.
        _ = Task.Run(RefreshAllAsync, CancellationToken.None);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>Counts every source once at startup; a failing source is logged and does not stop the others.</summary>
    internal async Task RefreshAllAsync()
    {
        foreach (var source in _sources)
        {
            try
            {
                await source.RefreshAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _log.LogWarning(e, "DeadLetters: could not count {Source}", source.GetType().Name);
            }
        }
    }

    private void OnSourceChanged(object? sender, EventArgs e)
    {
        // Not our job to make the caller's mistakes fatal: a throwing subscriber would otherwise take the delivery
        // path this is sitting on with it.
        try
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception exception)
        {
            _log.LogWarning(exception, "DeadLetters: a Changed subscriber threw");
        }
    }

    public void Dispose()
    {
        foreach (var source in _sources)
            source.Changed -= OnSourceChanged;
    }
}

/// <summary>Refused transcripts, counted from the delivery ledger.</summary>
public sealed class TranscriptDeadLetterSource : IDeadLetterSource, IDisposable
{
    private readonly Storage.ITranscriptDeliveryLedger? _ledger;
    private readonly ILogger<TranscriptDeadLetterSource> _log;
    private int _count;

    public TranscriptDeadLetterSource(
        ILogger<TranscriptDeadLetterSource> log,
        Storage.ITranscriptDeliveryLedger? ledger = null)
    {
        _log = log;
        _ledger = ledger;
        if (_ledger is not null) _ledger.DeadLettersChanged += OnLedgerChanged;
    }

    /// <summary>
    /// Written from background recounts and read from any thread, hence the atomic read and
    /// exchange.
    /// </summary>
    public int Count => Volatile.Read(ref _count);

    public event EventHandler? Changed;

    public async Task RefreshAsync(CancellationToken cancellationToken)
    {
        if (_ledger is null) return;
        var count = await _ledger.CountDeadLettersAsync(cancellationToken).ConfigureAwait(false);
        // Changed fires only when the count actually differs from the previous value.
        if (Interlocked.Exchange(ref _count, count) != count) Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task<int> RetryAllAsync(CancellationToken cancellationToken)
    {
        if (_ledger is null) return 0;
        var moved = await _ledger.RetryDeadLettersAsync(cancellationToken).ConfigureAwait(false);
        // Recounts after retrying so Count reflects the items moved back without waiting for the
        // ledger event.
        await RefreshAsync(cancellationToken).ConfigureAwait(false);
        return moved;
    }

    private void OnLedgerChanged(object? sender, EventArgs e)
    {
        // Recount off the ledger's thread; a failure is logged, not thrown.
        _ = Task.Run(async () =>
        {
            try { await RefreshAsync(CancellationToken.None).ConfigureAwait(false); }
            catch (Exception exception) { _log.LogWarning(exception, "Could not count the refused transcripts"); }
        });
    }

    public void Dispose()
    {
        if (_ledger is not null) _ledger.DeadLettersChanged -= OnLedgerChanged;
    }
}

/// <summary>Fallback for hosts without dead-letter sources: always empty and never changes.</summary>
public sealed class NoDeadLetters : IDeadLetters
{
    public static readonly NoDeadLetters Instance = new NoDeadLetters();

    private NoDeadLetters()
    {
    }

    public int Count => 0;

    public event EventHandler? Changed { add { } remove { } }

    public Task RetryAllAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
