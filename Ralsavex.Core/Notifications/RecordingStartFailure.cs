/*
 * Turns a failed recording start into a stored last-failure entry and exactly one toast, choosing
 * either specific guidance or a generic failure toast. It accepts an exception or, with none,
 * reports whatever error the coordinator itself entered.
 */
using Ralsavex.Core.Audio;
using Ralsavex.Core.Errors;
using Ralsavex.Core.Pipeline;
using Ralsavex.Core.Transcription;

namespace Ralsavex.Core.Notifications;

/// <summary>
/// Shared start failure reporting seam for every recording entry point.
/// </summary>
public static class RecordingStartFailure
{
    /// <summary>
    /// A mic denial gets the microphone-permission toast, and a missing bundled model
    /// gets the model guidance, each instead of the generic line.
    /// </summary>
    public static Task ReportAsync(
        IMeetingCoordinator meeting,
        IToastNotificationService toast,
        Exception? error = null,
        ILastFailureStore? failures = null,
        CancellationToken cancellationToken = default)
    {
        // A cancelled start is not a failure to report.
        if (error is OperationCanceledException)
            return Task.CompletedTask;

        // Without an exception there is something to report only when the coordinator is in Error
        // mode; otherwise the call does nothing.
        if (error is null && meeting.State.Mode != CoordinatorMode.Error)
            return Task.CompletedTask;

        // With no exception the coordinator's own message is used, with a fixed line as fallback
        // when that message is null.
        var message = error is null
            ? meeting.State.ErrorMessage ?? "Не удалось начать запись."
            : "Не удалось начать запись: " + UserFacing.Describe(error) + ".";
        // The failure is stored before any toast is shown, including in the guidance cases below.
        failures?.Set(new LastFailureInfo(LastFailureKind.RecordingStart, message, DateTimeOffset.UtcNow));

        if (error is MicrophonePermissionDeniedException)
            return toast.ShowInteractiveAsync(ToastTemplates.MicrophonePermissionDenied(), cancellationToken);
        if (error is GigaAmModelMissingException)
            return toast.ShowInteractiveAsync(ToastTemplates.BundledModelUnavailablePrompt(), cancellationToken);

        // Both generic branches use the same topic, so either kind of failure falls under one key.
        // The no-exception toast is built here with Immediate urgency. The other keeps the
        // template's settings except for topic and tag.
        return toast.ShowAsync(error is null
            ? new ToastMessage("Ralsavex — запись не началась", message, "recording-start-failed") { Topic = "recording-start-failed", Urgency = NotificationUrgency.Immediate }
            : ToastTemplates.RecordingStartFailed(error) with { Topic = "recording-start-failed", Tag = "recording-start-failed" }, cancellationToken);
    }
}
