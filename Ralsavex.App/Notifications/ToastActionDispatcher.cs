/*
 * Maps the action string of an invoked toast to app commands: recording start, prompt skip and
 * snooze, settings and wizard windows, shell folders, transcription retry, and update install or
 * rollback. Most collaborators arrive as Lazy values and are resolved only when their action runs.
 * The record path is the most guarded: a click gate, a device token check, the coordinator's mode
 * and a one-shot prompt consumption must all pass before a recording starts. Every start outcome
 * goes through RecordingStartFailure.
 */
using System.IO;
using Ralsavex.Core.Dictation;
using Ralsavex.Core.Notifications;
using Ralsavex.Core.Pipeline;
using Ralsavex.Core.Server;
using Ralsavex.Core.Storage;
using Ralsavex.App.Lifecycle;
using Ralsavex.App.Onboarding;
using Microsoft.Extensions.Logging;
using Ralsavex.App.Settings;

namespace Ralsavex.App.Notifications;

/// <summary>
/// Turns an invoked toast button into the same commands the tray menu issues. Dependencies are
/// injected so each action's collaborator can be checked directly.
/// </summary>
public sealed class ToastActionDispatcher : IToastActionDispatcher
{
    /// <summary>Where "Retry transcription" looks for the local archive. Injected, like every path the
    /// recorders write, so the enqueue is tested without touching the machine.</summary>
    public string RecordingsDirectory { get; init; } = RalsavexPaths.RecordingsDir;

    private readonly Lazy<IMeetingCoordinator> _meeting;
    private readonly Lazy<INotificationCenter> _notifications;
    private readonly ISettingsWindowCoordinator _settings;
    private readonly ISetupWizardCoordinator _wizard;
    private readonly IDeviceTokenStore _tokens;
    private readonly IRecordingActionGate _gate;
    private readonly Core.Notifications.ILastFailureStore? _failures;
    private readonly IShellLauncher _shell;
    private readonly ILogger<ToastActionDispatcher> _log;
    /// <summary>
    /// The queue, settings store, update actions and failure store are optional. The actions that
    /// need them return without effect when they are absent.
    /// </summary>
    private readonly Lazy<IProcessingQueue>? _queue;
    private readonly ISettingsStore? _settingsStore;
    private readonly Lazy<IUpdateActions>? _updates;

    public ToastActionDispatcher(
        Lazy<IMeetingCoordinator> meeting,
        Lazy<INotificationCenter> notifications,
        ISettingsWindowCoordinator settings,
        ISetupWizardCoordinator wizard,
        IDeviceTokenStore tokens,
        IRecordingActionGate gate,
        IShellLauncher shell,
        ILogger<ToastActionDispatcher> log,
        Lazy<IProcessingQueue>? queue = null,
        ISettingsStore? settingsStore = null,
        Lazy<IUpdateActions>? updates = null,
        Core.Notifications.ILastFailureStore? failures = null)
    {
        _failures = failures;
        _queue = queue;
        _settingsStore = settingsStore;
        _updates = updates;
        _meeting = meeting;
        _notifications = notifications;
        _settings = settings;
        _wizard = wizard;
        _tokens = tokens;
        _gate = gate;
        _shell = shell;
        _log = log;
    }

    /// <inheritdoc />
    public async Task DispatchAsync(ToastActionInvoked invoked, CancellationToken cancellationToken)
    {
        // Action names are matched exactly and case-sensitively; anything unlisted is only logged
        // as a warning.
        switch (invoked.Action)
        {
            case "record":
                await HandleRecordAsync(PromptId(invoked), cancellationToken);
                break;
            case "skip":
                // No recording command: the skip removes its own choice prompt and records the refusal.
                _notifications.Value.DismissPrompt(PromptId(invoked), "skipped");
                _log.LogInformation("Toast skipped");
                break;
            case "snooze":
                // A snooze without a topic argument does nothing.
                if (invoked.Arguments.TryGetValue("topic", out var topic))
                    _notifications.Value.Snooze(topic);
                break;
            case "open-setup":
                // The setup and wizard buttons open the same wizard with different reasons: a
                // missing token versus an unauthorized device.
                await _wizard.ShowAsync(SetupWizardReason.MissingToken, cancellationToken);
                break;
            case "open-settings":
                await _settings.ShowAsync();
                break;
            case "open-settings-model":
                await _settings.ShowAsync(SettingsTab.Model);
                break;
            case "open-wizard":
                await _wizard.ShowAsync(SetupWizardReason.Unauthorized, cancellationToken);
                break;
            case "open-mic-settings":
                HandleOpenMicSettings();
                break;
            case "open-recording-folder":
                HandleOpenRecordingFolder(invoked);
                break;
            case "retry-transcription":
                HandleRetryTranscription(invoked);
                break;
            case "update-install":
                // Nothing happens when no update actions are registered or the install yields no
                // prompt id. Otherwise the returned id is passed to Tell.
                if (_updates?.Value is { } install && await install.InstallAsync(cancellationToken) is { } promptId)
                    install.Tell(promptId);
                break;
            case "update-rollback":
                // Rollback follows the same pattern as install.
                if (_updates?.Value is { } rollback && await rollback.RollbackAsync(cancellationToken) is { } prompt)
                    rollback.Tell(prompt);
                break;
            case "open-dictation-folder":
                HandleOpenDictationFolder();
                break;
            case "":
                // The toast body was clicked on a toast without buttons; nothing else to do.
                _log.LogDebug("Toast activated without action (body click on info toast)");
                break;
            default:
                _log.LogWarning("Unknown toast action: {Action}", invoked.Action);
                break;
        }
    }

    /// <summary>
    /// Returns null when the toast carried no promptId argument.
    /// </summary>
    private static string? PromptId(ToastActionInvoked invoked) =>
        invoked.Arguments.TryGetValue("promptId", out var id) ? id : null;

    private async Task HandleRecordAsync(string? promptId, CancellationToken cancellationToken)
    {
        // The gate is claimed before any await, so a second click arriving during the token lookup
        // is already turned away.
        if (!_gate.TryClaim())
        {
            // Debounce: a second click on the same toast while a record attempt is already in flight
            // MUST NOT issue a second recording command. Log and return without side effects.
            _log.LogDebug("Toast record action debounced by gate");
            return;
        }

        string? token;
        try
        {
            // Only a credential store failure is caught here. It is reported like a failed
            // recording start and ends the action.
            token = await _tokens.GetDeviceTokenAsync(cancellationToken);
        }
        catch (CredentialStoreUnavailableException ex)
        {
            await RecordingStartFailure.ReportAsync(_meeting.Value, _notifications.Value, ex, _failures, cancellationToken);
            return;
        }

        // Both null and empty tokens count as missing.
        if (string.IsNullOrEmpty(token))
        {
            // No token: ask for setup instead of starting a recording.
            _log.LogInformation("Record action without token; setup remains deferred");
            await _notifications.Value.ShowInteractiveAsync(ToastTemplates.SetupRequired(), cancellationToken);
            return;
        }

        var meeting = _meeting.Value;
        // Idle and Processing both allow a new recording, Recording does not, and any other mode
        // falls through the switch without action.
        switch (meeting.State.Mode)
        {
            case CoordinatorMode.Idle:
            case CoordinatorMode.Processing:
                // The prompt is consumed only once the mode allows recording, so a click while
                // already recording leaves it untouched.
                if (!_notifications.Value.TryConsumePrompt(promptId))
                {
                    // The prompt was snoozed, skipped, or its toast body was already clicked: activating
                    // a dead toast must not start a recording.
                    _log.LogInformation("Record action from a stale prompt ignored");
                    await _notifications.Value.ShowAsync(ToastTemplates.PromptExpired(), cancellationToken);
                    break;
                }

                // Each failure reports exactly once: a failed start is reported through the catch.
                try
                {
                    // A cancellation thrown here is excluded from the catch below and propagates
                    // to the caller without a report.
                    await meeting.StartRecordingAsync(RecordingStartSource.Confirmed, cancellationToken);
                    // ReportAsync is called without an exception after a start that returns
                    // normally, so every start attempt ends in exactly one report call.
                    await RecordingStartFailure.ReportAsync(meeting, _notifications.Value, failures: _failures, cancellationToken: cancellationToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    await RecordingStartFailure.ReportAsync(meeting, _notifications.Value, ex, _failures, cancellationToken);
                }

                // This is logged whether the start succeeded or was reported as failed.
                _log.LogInformation("Toast action dispatched: record");
                break;
            case CoordinatorMode.Recording:
                // Already recording: do not start a second recording and do not stop the active one.
                _log.LogInformation("Record action ignored: already recording");
                break;
        }
    }

    /// <summary>
    /// Any failure in creating the directory, choosing the target or launching the shell is caught
    /// and logged, so the activation path never throws from here.
    /// </summary>
    private void HandleOpenRecordingFolder(ToastActionInvoked invoked)
    {
        try
        {
            // Ensure it exists (idempotent) so the target is a real place even if the app never recorded.
            Directory.CreateDirectory(RecordingsDirectory);
            // FolderTarget picks the path to reveal from the toast arguments within the recordings
            // directory.
            var found = TranscriptionRetry.FolderTarget(invoked.Arguments, RecordingsDirectory);
            _shell.Reveal(found);
        }
        catch (Exception ex)
        {
            // The log carries why a button the user did press went nowhere.
            _log.LogError(ex, "Failed to open the recordings folder from a toast");
        }
    }

    private void HandleRetryTranscription(ToastActionInvoked invoked)
    {
        // Both the queue and the settings store are required; when either is missing the retry is
        // logged and dropped.
        if (_queue is null || _settingsStore is null)
        {
            _log.LogWarning("Retry requested but the processing queue is not wired");
            return;
        }
        var queue = _queue.Value;
        // The builder receives the toast arguments, the archive directory, the current settings
        // and a snapshot of queued jobs. It reports its decision as a verdict and returns the job
        // as an out value.
        var verdict = TranscriptionRetry.TryBuildJob(invoked.Arguments, RecordingsDirectory,
            _settingsStore.Current, queue.Snapshot(), out var job);
        // Only a Queued verdict with a non-null job proceeds to the enqueue.
        if (verdict != TranscriptionRetry.Verdict.Queued || job is null)
        {
            _log.LogInformation("Retry of a failed recording skipped: {Verdict}", verdict);
            // For these two verdicts the recording folder is opened instead, so the click still
            // leads somewhere the user can inspect.
            if (verdict is TranscriptionRetry.Verdict.NothingRecorded or TranscriptionRetry.Verdict.ArchiveMissing)
                HandleOpenRecordingFolder(invoked);
            return;
        }
        queue.Enqueue(job);
        _log.LogInformation("Retrying transcription for jobId={JobId}", job.Id);
    }

    private void HandleOpenMicSettings()
    {
        try
        {
            // A missing or misconfigured shell association must not escape into the activation path.
            _shell.Launch("ms-settings:privacy-microphone");
            _log.LogInformation("Opened microphone privacy settings");
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to open microphone privacy settings");
        }
    }

    private void HandleOpenDictationFolder()
    {
        try
        {
            // The clips directory is created first, so the shell opens an existing folder even
            // before any dictation. Any failure is only logged.
            var clips = DictationRecorder.ClipsDir;
            Directory.CreateDirectory(clips);
            _shell.Launch(clips);
            _log.LogInformation("Opened the dictation clips folder");
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to open the dictation clips folder");
        }
    }
}
