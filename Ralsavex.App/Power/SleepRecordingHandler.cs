/*
 * Ends a meeting recording when the computer goes to sleep or its battery becomes critical, so
 * what was recorded is saved and processed rather than cut off. Before sleep the capture flushes
 * its WAV headers at once (QuiesceForSuspend) and the stop runs on. After the wake the system is
 * given SleepWakeDecision.SettleDelay; then the auto-recorder, through SleepWakeContinuation,
 * decides how to go on with a call that is still running (resume, offer, or nothing). When it does
 * not take the wake, the plain notice says the recording was stopped by the sleep.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Ralsavex.Core.AutoRecord;
using Ralsavex.Core.Notifications;
using Ralsavex.Core.Pipeline;
using Ralsavex.Core.Power;

namespace Ralsavex.App.Power;

/// <summary>Stops the recording on sleep and on a critical battery; continues after the wake.</summary>
public sealed class SleepRecordingHandler : IHostedService
{
    private readonly IPowerEvents _power;
    private readonly IMeetingCoordinator _meeting;
    private readonly SleepWakeContinuation _continuation;
    private readonly IToastNotificationService _toast;
    private readonly ILogger<SleepRecordingHandler> _log;
    private readonly CancellationTokenSource _stopping = new();

    /// <summary>The stop begun before the sleep; the wake waits for it. Null when sleep stopped nothing.</summary>
    private Task? _sleepStop;

    public SleepRecordingHandler(
        IPowerEvents power,
        IMeetingCoordinator meeting,
        SleepWakeContinuation continuation,
        IToastNotificationService toast,
        ILogger<SleepRecordingHandler> log)
    {
        _power = power;
        _meeting = meeting;
        _continuation = continuation;
        _toast = toast;
        _log = log;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _power.Suspending += OnSuspending;
        _power.Resuming += OnResuming;
        _power.BatteryCritical += OnBatteryCritical;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _power.Suspending -= OnSuspending;
        _power.Resuming -= OnResuming;
        _power.BatteryCritical -= OnBatteryCritical;
        _stopping.Cancel();
        return Task.CompletedTask;
    }

    private void OnSuspending(object? sender, EventArgs e)
    {
        if (!_meeting.IsCaptureActive) return;
        _log.LogInformation("Sleep: the recording is stopped before the computer sleeps");
        try { _meeting.QuiesceForSuspend(); }
        catch (Exception ex) { _log.LogWarning(ex, "Sleep: the capture could not be quiesced"); }
        Volatile.Write(ref _sleepStop, StopRecordingAsync());
    }

    private void OnResuming(object? sender, EventArgs e)
    {
        var sleepStop = Interlocked.Exchange(ref _sleepStop, null);
        if (sleepStop is null) return;
        _ = ContinueAfterWakeAsync(sleepStop);
    }

    private async Task ContinueAfterWakeAsync(Task sleepStop)
    {
        try
        {
            await sleepStop.ConfigureAwait(false);
            await Task.Delay(SleepWakeDecision.SettleDelay, _stopping.Token).ConfigureAwait(false);
            if (await _continuation.TryContinueAsync(_stopping.Token).ConfigureAwait(false)) return;
            await _toast.ShowAsync(ToastTemplates.RecordingStoppedOnSleep()).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_stopping.IsCancellationRequested) { }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Sleep: going on after the wake failed");
        }
    }

    private async void OnBatteryCritical(object? sender, EventArgs e)
    {
        try
        {
            if (_meeting.State.Mode != CoordinatorMode.Recording) return;
            _log.LogWarning("Battery critical: the recording is stopped");
            await StopRecordingAsync().ConfigureAwait(false);
            await _toast.ShowAsync(ToastTemplates.RecordingStoppedOnBatteryCritical()).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Battery critical: stopping the recording failed");
        }
    }

    private async Task StopRecordingAsync()
    {
        try
        {
            // CancellationToken.None: what was recorded is saved even while the program exits.
            await _meeting.StopRecordingAsync(RecordingStopReason.Sleep, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "The recording could not be stopped — recovery takes it up at the next start");
        }
    }
}
