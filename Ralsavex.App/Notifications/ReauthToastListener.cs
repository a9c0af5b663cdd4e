/*
 * Shows the reauthorization toast when the server rejects the device, and withdraws the pairing
 * and setup toasts once the setup wizard completes. Event subscriptions are made in StartAsync and
 * removed in StopAsync. A lock-guarded timestamp throttles repeated signals.
 */
using Ralsavex.Core.Notifications;
using Ralsavex.Core.Server;
using Ralsavex.App.Onboarding;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Ralsavex.App.Notifications;

/// <summary>
/// Hosted service that translates <see cref="IReauthorizationNotifier.ReauthorizationRequired"/>
/// into a toast notification.
///
/// Dedup: only one toast per 5 seconds, so a delayed second 401 from an in-flight request does not
/// show the toast again.
///
/// When the setup wizard completes, the pairing and setup toasts are withdrawn.
/// </summary>
public sealed class ReauthToastListener : IHostedService
{
    private readonly IReauthorizationNotifier _notifier;
    private readonly IToastNotificationService _toast;
    private readonly ISetupWizardCoordinator? _wizard;
    private readonly ILogger<ReauthToastListener> _log;

    private static readonly TimeSpan ThrottleWindow = TimeSpan.FromSeconds(5);
    /// <summary>
    /// MinValue means nothing has been shown yet, so the first signal always passes the throttle.
    /// </summary>
    private DateTime _lastShownAt = DateTime.MinValue;
    private readonly object _throttleLock = new();

    public ReauthToastListener(
        IReauthorizationNotifier notifier,
        IToastNotificationService toast,
        ILogger<ReauthToastListener> log,
        ISetupWizardCoordinator? wizard = null)
    {
        _notifier = notifier;
        _toast = toast;
        _wizard = wizard;
        _log = log;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _notifier.ReauthorizationRequired += OnRequired;
        if (_wizard is not null)
            _wizard.Completed += OnWizardCompleted;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _notifier.ReauthorizationRequired -= OnRequired;
        if (_wizard is not null)
            _wizard.Completed -= OnWizardCompleted;
        return Task.CompletedTask;
    }

    // A completed wizard means the device is authorized, so the pairing-failure toast and a
    // leftover missing-token setup prompt go away.
    private void OnWizardCompleted(object? sender, EventArgs e)
    {
        // Both withdrawals are started without awaiting them, so the wizard's completion event
        // returns immediately.
        _ = _toast.WithdrawAsync("pairing", "paired");
        _ = _toast.WithdrawAsync("setup", "paired");
    }

    // `async void` is intentional: this is a fire-and-forget event handler, and the whole body after
    // the throttle check is wrapped in try/catch so no exception escapes into the event raiser.
    private async void OnRequired(object? sender, EventArgs e)
    {
        lock (_throttleLock)
        {
            var now = DateTime.UtcNow;
            // Example: a toast shown at t=0 suppresses a signal at t=3s, while a signal at t=6s
            // passes and moves the window forward.
            if (now - _lastShownAt < ThrottleWindow)
            {
                _log.LogDebug("Reauth toast suppressed by 5s throttle");
                return;
            }
            // The timestamp is claimed inside the lock before the toast is shown, so two signals
            // arriving together cannot both pass.
            _lastShownAt = now;
        }

        try
        {
            // The toast is shown outside the lock, so the lock is never held across an await.
            await _toast.ShowInteractiveAsync(ToastTemplates.ReauthorizationRequired(), default);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to show reauth toast (clearing throttle so next 401 retries)");
            // Clear the throttle on failure so the NEXT 401 will retry the toast.
            lock (_throttleLock)
            {
                // Resetting to MinValue makes the next difference far larger than the window, so
                // the next signal is shown again.
                _lastShownAt = DateTime.MinValue;
            }
        }
    }
}
