/*
 * Stale toasts from an earlier run are withdrawn synchronously at host start, and a background
 * wait then ends the center's startup hold once a fixed window has passed. The wait and the host
 * share one cancellation source, so stopping the host before the window elapses skips ending the
 * hold.
 */
using Microsoft.Extensions.Hosting;

namespace Ralsavex.Core.Notifications;

/// <summary>
/// Withdraw toasts a previous session left behind, so a relaunch starts from a clean tray, and
/// end the center's startup hold once the startup window has passed.
/// </summary>
public sealed class NotificationStartupService(INotificationCenter center)
    : IHostedService, IDisposable
{
    private readonly TimeSpan _window = NotificationCenter.StartupWindow;
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Lets tests set the window. The primary constructor's field initializer runs first, and this
    /// assignment then replaces the default.
    /// </summary>
    internal NotificationStartupService(INotificationCenter center, TimeSpan window) : this(center)
    {
        _window = window;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        center.WithdrawStale();
        // End the hold once the window has passed; stopping the host cancels the wait.
        _ = EndHoldLaterAsync(_cts.Token);
        return Task.CompletedTask;
    }

    private async Task EndHoldLaterAsync(CancellationToken ct)
    {
        try
        {
            // A zero window completes almost at once, so the hold ends right after start.
            await Task.Delay(_window, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return; // host stopping
        }

        center.EndStartupHold();
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _cts.Cancel();
        return Task.CompletedTask;
    }

    public void Dispose() => _cts.Dispose();
}
