using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Ralsavex.Core.Storage;

/// <summary>
/// Flushes settings at host shutdown, within a short window: a pending debounced save
/// whose write would otherwise sit out the full shutdown budget must reach
/// disk before the process is gone. The window is bounded on purpose - shutdown proceeds
/// either way, and an unfinished write goes on in the background.
/// </summary>
public sealed class SettingsFlushOnShutdown : IHostedService
{
    /// <summary>Short, since shutdown proceeds regardless.</summary>
    internal static readonly TimeSpan StoppingBudget = TimeSpan.FromSeconds(5);

    private readonly IHostApplicationLifetime _lifetime;
    private readonly ISettingsStore _settings;
    private readonly ILogger<SettingsFlushOnShutdown> _log;

    public SettingsFlushOnShutdown(
        IHostApplicationLifetime lifetime, ISettingsStore settings, ILogger<SettingsFlushOnShutdown> log)
    {
        _lifetime = lifetime;
        _settings = settings;
        _log = log;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The flush runs on ApplicationStopping, before hosted services are stopped, so it does
        // not wait behind the rest of shutdown.
        _lifetime.ApplicationStopping.Register(FlushSync);
        return Task.CompletedTask; // StopAsync is a no-op, never hangs on its token.
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>Flushes settings, waiting at most <paramref name="budget"/>: true when
    /// the write finished, false when the window passed first (the write goes on in the
    /// background). The shutdown hook and tests use it.</summary>
    public bool FlushNow(TimeSpan budget)
    {
        try
        {
            // Task.Run keeps the callback's synchronization context out of the await, so Wait
            // cannot deadlock; CancellationToken.None lets the write go on after the budget
            // passes.
            if (Task.Run(() => _settings.FlushAsync(CancellationToken.None)).Wait(budget))
                return true;
            _log.LogWarning(
                "Settings flush did not finish within {Ms} ms (file locked?) — it goes on in the background",
                budget.TotalMilliseconds);
            return false;
        }
        catch (Exception ex) { _log.LogWarning(ex, "Failed to flush settings on shutdown"); return false; }
    }

    private void FlushSync() => FlushNow(StoppingBudget);
}
