/*
 * Mirrors two flags, call active and recording, into the notification center and withdraws toasts
 * whose premise an event has just ended. Call and coordinator handlers update the flags and issue
 * withdrawals under one lock, always withdrawing before the following SetActivity, so each event
 * reaches the center as one unit. The model handler only withdraws and takes no lock. StartAsync
 * subscribes all four handlers before seeding the flags from current state, and StopAsync
 * unsubscribes them.
 */
using Ralsavex.Core.Detection;
using Ralsavex.Core.Pipeline;
using Ralsavex.Core.Transcription;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Ralsavex.Core.Notifications;

/// <summary>
/// Feeds call/recording state to the notification center and withdraws the toasts that a
/// call ending, a recording starting or stopping, or the model becoming ready makes stale.
/// </summary>
public sealed class NotificationActivityMonitor(
    INotificationCenter center,
    ICallDetector detector,
    IMeetingCoordinator meeting,
    ILogger<NotificationActivityMonitor> log) : IHostedService
{
    // Detector events and coordinator changes may arrive on different threads;
    // keep the center write atomic per event.
    private readonly object _gate = new();
    /// <summary>
    /// These are the last values pushed to the center, and they are read and written only under
    /// _gate.
    /// </summary>
    private bool _callActive;
    private bool _recording;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        detector.CallStarted += OnCallStarted;
        detector.CallEnded += OnCallEnded;
        meeting.PropertyChanged += OnMeetingChanged;
        // This is a static event, so without the matching unsubscribe in StopAsync this instance
        // would stay reachable and keep being called.
        GigaAmModel.VerificationCompleted += OnModelsChanged;
        // Seeding after subscribing means a change landing in between is still delivered: its
        // handler waits on the lock and then overwrites the seeded values.
        lock (_gate)
        {
            _callActive = detector.CurrentCall is not null;
            _recording = meeting.State.Mode == CoordinatorMode.Recording;
            center.SetActivity(_callActive, _recording);
        }
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        detector.CallStarted -= OnCallStarted;
        detector.CallEnded -= OnCallEnded;
        meeting.PropertyChanged -= OnMeetingChanged;
        GigaAmModel.VerificationCompleted -= OnModelsChanged;
        return Task.CompletedTask;
    }

    private void OnCallStarted(object? sender, DetectedCall call)
    {
        lock (_gate)
        {
            _callActive = true;
            center.SetActivity(_callActive, _recording);
        }
    }

    private void OnCallEnded(object? sender, DetectedCall call)
    {
        lock (_gate)
        {
            // The call is gone — a start prompt still on screen or queued would be about a call
            // that no longer exists. Scoped by the call-prompt cause prefix.
            center.WithdrawAsync(NotificationTopics.Prompt, "call-ended", NotificationTopics.CallPromptCausePrefix);
            _callActive = false;
            center.SetActivity(_callActive, _recording);
        }
    }

    private void OnMeetingChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Other coordinator properties are ignored, because only State carries the mode.
        if (e.PropertyName != nameof(IMeetingCoordinator.State)) return;
        lock (_gate)
        {
            var recording = meeting.State.Mode == CoordinatorMode.Recording;
            // Repeated State notifications within the same mode, for example Recording followed by
            // Recording, change nothing and withdraw nothing.
            if (recording == _recording) return;
            _recording = recording;
            if (recording)
            {
                // Any recording start means the prompt and older start failures are stale.
                center.WithdrawAsync(NotificationTopics.Prompt, "recording-started", pendingCausePrefix: null);
                center.WithdrawAsync(NotificationTopics.Recording, "recording-started", pendingCausePrefix: null);
                center.WithdrawAsync(NotificationTopics.Permissions, "recording-started", pendingCausePrefix: null);
                // The missing-model toast goes as well once a recording has started.
                center.WithdrawAsync(NotificationTopics.Model, "recording-started", NotificationTopics.ModelMissingCause);
            }
            else
            {
                // Only the recording-started toast goes when recording stops. This prefix equals
                // RecordingStartedCause, so start failures and other recording-topic toasts stay.
                center.WithdrawAsync(NotificationTopics.Recording, "recording-stopped",
                    $"{NotificationTopics.Recording}:started");
            }
            center.SetActivity(_callActive, _recording);
        }
    }

    /// <summary>
    /// The missing-model toast asks the user to go download — withdraw it once
    /// <see cref="GigaAmModel"/> reports Ready after a verification.
    /// </summary>
    private void OnModelsChanged(object? sender, EventArgs e)
    {
        try
        {
            // This runs after every verification, not only successful ones, and any status other
            // than Ready leaves the missing-model toast in place.
            if (GigaAmModel.PeekStatus() == GigaAmModelStatus.Ready)
                center.WithdrawAsync(
                    NotificationTopics.Model,
                    "model-available",
                    pendingCausePrefix: NotificationTopics.ModelMissingCause);
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed so they never reach the code that raised the
            // static event.
            log.LogDebug(ex, "Model availability check for notifications failed");
        }
    }
}
