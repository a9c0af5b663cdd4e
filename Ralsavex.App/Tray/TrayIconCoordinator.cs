/*
 * Keeps a Windows tray icon and its menu in step with the recording, update, notification,
 * call-detection, failure and recent-transcript state, and turns menu clicks into recording,
 * settings, update and exit actions. As a hosted service, StartAsync subscribes to view and
 * service events, loads the transcripts menu, hydrates the view-model and paints once on the UI
 * thread, then starts a background heartbeat; StopAsync sets the stopped flag and removes every
 * subscription. Every repaint goes through ApplyWithRollback, which layers live service data onto
 * the view-model's state before handing it to the view. The transcripts menu is tied to a
 * generation counter and to the server origin it was loaded for, so a late scan or clear never
 * overwrites newer content. Processing and send retries each hold an interlocked flag, so only one
 * of each runs at a time.
 */
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.Messaging;
using Ralsavex.App.Lifecycle;
using Ralsavex.App.Main;
using Ralsavex.App.Notifications;
using Ralsavex.App.Settings;
using Ralsavex.App.Onboarding;
using Ralsavex.Core;
using Ralsavex.Core.App;
using Ralsavex.Core.Detection;
using Ralsavex.Core.Notifications;
using Ralsavex.Core.Pipeline;
using Ralsavex.Core.Polling;
using Ralsavex.Core.Recovery;
using Ralsavex.Core.Settings;
using Ralsavex.Core.Audio;
using Ralsavex.Core.Storage;
using Ralsavex.Core.Server;
using Ralsavex.Core.Updates;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Ralsavex.App.Tray;

/// <summary>Glue between the tray view and the application lifecycle.</summary>
public sealed class TrayIconCoordinator : IHostedService
{
    private readonly ITrayIconView _view;
    private readonly TrayIconViewModel _vm;
    private readonly IMeetingCoordinator _meeting;
    private readonly ISettingsWindowCoordinator _settings;
    private readonly ISetupWizardCoordinator _wizard;
    private readonly IConfirmationDialog _dialog;
    private readonly IProcessingQueue _queue;
    private readonly IRecordingActionGate _gate;
    private readonly IToastNotificationService _toast;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly Lazy<IMainWindowController> _mainWindow;
    private readonly ILogger<TrayIconCoordinator> _log;
    private readonly IRollbackState? _rollback;
    private readonly UpdateOfferState? _offers;
    private readonly IUpdateActions? _updates;
    private readonly ILastFailureDialog? _lastFailureDialog;
    private readonly INotificationPermissionProbe? _notificationProbe;
    private readonly IShellLauncher? _shell;
    /// <summary>
    /// Written by ProbeNotifications on the heartbeat thread and read by ApplyWithRollback on
    /// whichever thread repaints, hence volatile.
    /// </summary>
    private volatile bool _notificationsDisabled;
    private volatile bool _notificationsDisabledByPolicy;
    private readonly ISettingsStore? _settingsStore;
    private readonly ICallDetector? _callDetector;
    private readonly IDeadLetters? _deadLetters;
    private readonly IServerStatusRefresher? _refresher;
    /// <summary>
    /// 1 while OnRetrySendInvoked is running; it is swapped with Interlocked.Exchange, so a second
    /// click during a retry returns at once.
    /// </summary>
    private int _retryingSend;
    /// <summary>
    /// 1 while RetryProcessingFailureAsync runs; a second call that finds it set returns without a
    /// toast.
    /// </summary>
    private int _retryingProcessing;
    private readonly IUiDispatcher? _ui;
    private readonly IMicrophoneConsent? _consent;
    private readonly INotificationCenter? _notifications;
    private readonly ILastFailureStore? _failures;
    private readonly IMyTranscriptsSync? _myTranscripts;
    private readonly IServerEndpointProvider? _endpoint;
    private readonly SettingsEditSession? _settingsSession;
    /// <summary>
    /// Bumped by every refresh, every clear and by StopAsync. A UI callback applies only while its
    /// own number is still the latest. Example: refresh A takes 1, a server change takes 2 for its
    /// clear, refresh B takes 3; when A's scan finishes it sees 3, not 1, and drops its files.
    /// </summary>
    private long _transcriptsGeneration;
    /// <summary>
    /// Generation of the last refresh that actually reached the view; a pending clear with a lower
    /// number sees a newer apply and leaves that menu alone.
    /// </summary>
    private long _appliedTranscriptsGeneration;
    /// <summary>
    /// 0 while running, 1 once StopAsync has begun; async continuations read it so work that
    /// finishes after shutdown does not touch the view, queue or failure store.
    /// </summary>
    private int _stopped;
    // The server origin the tray menu is showing right now. A settings save under
    // the same origin leaves the menu as it is.
    private string? _requestedMenuOrigin;
    /// <summary>
    /// Created by StartHeartbeat; StopAsync takes it with Interlocked.Exchange, so it is cancelled
    /// and disposed by one caller only.
    /// </summary>
    private CancellationTokenSource? _heartbeatCts;

    // Wall-clock time the current pause started; null while the capture is live.
    private DateTimeOffset? _pausedAt;
    /// <summary>
    /// Makes the pause reminder fire once per pause; it is reset together with _pausedAt when the
    /// capture is live or stopped.
    /// </summary>
    private bool _pauseReminderSent;
    // Guards _pausedAt and _pauseReminderSent, which the heartbeat and other repaints share.
    private readonly object _pauseLock = new();

    /// <summary>
    /// The task of the last processing retry started from the failure dialog; the dialog's Action
    /// delegate cannot return it, so it is kept here where it can be awaited.
    /// </summary>
    internal Task? ProcessingRetryTask { get; private set; }
    /// <summary>
    /// The key that ties the transcripts menu to one server: the endpoint provider's origin when
    /// present, otherwise the saved server URL passed through ServerOrigin.Normalize.
    /// </summary>
    private string TranscriptOrigin => _endpoint is not null
        ? ServerOrigin.Current(_endpoint)
        : ServerOrigin.Normalize(_settingsStore?.Current.ServerUrl);

    /// <summary>
    /// True only while running and while the origin a caller captured earlier still equals the
    /// current one; ordinal comparison, so any textual difference counts as a different server.
    /// </summary>
    private bool CanUseTranscripts(string origin) => Volatile.Read(ref _stopped) == 0
                                                    && string.Equals(origin, TranscriptOrigin, StringComparison.Ordinal);

    /// <summary>
    /// Called on a settings save, from OnMyTranscriptsChanged and on every heartbeat tick; it does
    /// nothing while the origin the menu shows is unchanged, otherwise it clears the menu and
    /// starts a scan for the new server.
    /// </summary>
    private void OnTranscriptSettingsChanged(object? sender, RalsavexSettings settings)
    {
        if (Volatile.Read(ref _stopped) != 0 || _myTranscripts is null) return;
        var origin = TranscriptOrigin;
        // Exchange stores the new origin and returns the previous one in one step; equal means the
        // menu already belongs to this server, which keeps the per-tick heartbeat call cheap and
        // stops a second call for the same origin from clearing again.
        if (string.Equals(Interlocked.Exchange(ref _requestedMenuOrigin, origin), origin, StringComparison.Ordinal)) return;
        // The clear takes its own generation, so any refresh numbered before it can no longer
        // apply the old server's files.
        var clearGeneration = Interlocked.Increment(ref _transcriptsGeneration);
        // Clear the menu of the old server's files unless a newer refresh has already applied.
        _ = OnUiThreadAsync(() =>
        {
            // The clear is skipped when the server changed again before the UI ran, or when a
            // refresh numbered after this clear has already applied its files.
            if (CanUseTranscripts(origin)
                && Volatile.Read(ref _appliedTranscriptsGeneration) < clearGeneration)
                _view.ApplyMyTranscripts([]);
        }).ContinueWith(t => _log.LogDebug(t.Exception, "Transcripts menu could not clear"),
            CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        // The new scan takes a higher generation than the clear; if it applies first, the
        // still-queued clear sees that and does nothing.
        _ = RefreshMyTranscriptsAsync();
    }

    /// <summary>
    /// Numbers the request and captures the origin before awaiting, then applies the result on the
    /// UI thread only if nothing newer was numbered and the server did not change during the scan.
    /// </summary>
    private async Task RefreshMyTranscriptsAsync()
    {
        if (_myTranscripts is null || Volatile.Read(ref _stopped) != 0) return;
        var generation = Interlocked.Increment(ref _transcriptsGeneration);
        var origin = TranscriptOrigin;
        try
        {
            // The menu lists the five most recent files.
            var files = await _myTranscripts.RecentFilesAsync(5).ConfigureAwait(false);
            await OnUiThreadAsync(() =>
            {
                // StopAsync also bumps the generation, so a scan that finishes after shutdown is
                // dropped here as well.
                if (generation != Volatile.Read(ref _transcriptsGeneration) || !CanUseTranscripts(origin)) return;
                // Records the origin the menu now shows, so the next settings change for the same
                // server is ignored by OnTranscriptSettingsChanged.
                _requestedMenuOrigin = origin;
                _view.ApplyMyTranscripts(files);
                // Written after the view is updated, so a clear numbered below this refresh will
                // not erase these files.
                Volatile.Write(ref _appliedTranscriptsGeneration, generation);
            }).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // On failure the menu keeps whatever it showed before.
            _log.LogWarning(e, "Recent transcripts menu could not refresh");
        }
    }

    /// <summary>
    /// When the current server differs from the one the menu shows, the change takes the settings
    /// path, which clears and then rescans; otherwise, or without a settings store, only a rescan
    /// runs.
    /// </summary>
    private void OnMyTranscriptsChanged(object? sender, EventArgs e)
    {
        if (_settingsStore is not null
            && !string.Equals(_requestedMenuOrigin, TranscriptOrigin, StringComparison.Ordinal))
        {
            OnTranscriptSettingsChanged(sender, _settingsStore.Current);
            return;
        }
        _ = RefreshMyTranscriptsAsync();
    }

    /// <summary>
    /// An async void handler, so every exception is caught inside; one escaping would be raised on
    /// the synchronization context instead of being logged.
    /// </summary>
    private async void OnMyTranscriptsFolderInvoked(object? sender, EventArgs e)
    {
        // The origin is captured before the await and checked again after it, so a folder looked
        // up for one server is not opened after a switch to another.
        var origin = TranscriptOrigin;
        try
        {
            if (_myTranscripts is null || !CanUseTranscripts(origin)) return;
            var folder = await _myTranscripts.GetFolderAsync().ConfigureAwait(false);
            // Without a shell launcher nothing is opened.
            if (CanUseTranscripts(origin)) _shell?.Launch(folder);
        }
        catch (Exception exception)
        {
            _log.LogWarning(exception, "Transcripts folder could not open");
        }
    }

    /// <summary>
    /// Opens a file from the recent-transcripts menu only if it is still among the files the
    /// current server's scan returns.
    /// </summary>
    private async void OnMyTranscriptInvoked(object? sender, string path)
    {
        var origin = TranscriptOrigin;
        try
        {
            // Ignore a path rendered from another server.
            if (_myTranscripts is null || !CanUseTranscripts(origin)) return;
            // Rescans instead of trusting the path carried by the menu row.
            var files = await _myTranscripts.RecentFilesAsync(5).ConfigureAwait(false);
            // A row can remain in an open menu across a settings save. Opening only the
            // currently scanned file keeps old input from becoming an arbitrary launch.
            if (CanUseTranscripts(origin)
                && files.Any(file => string.Equals(file.FilePath, path, StringComparison.OrdinalIgnoreCase)))
                _shell?.Launch(path);
        }
        catch (Exception exception)
        {
            _log.LogWarning(exception, "Transcript could not open");
        }
    }

    /// <summary>Overridable for tests: the version must not come from a real Velopack install.</summary>
    internal Func<string> AppVersion { get; set; } = () => RalsavexVersion.AppVersion;

    /// <summary>
    /// Only stores dependencies; no event is subscribed until StartAsync. Every optional service
    /// defaults to null, and each feature that needs one checks for null and is skipped.
    /// </summary>
    public TrayIconCoordinator(
        ITrayIconView view,
        TrayIconViewModel vm,
        IMeetingCoordinator meeting,
        ISettingsWindowCoordinator settings,
        ISetupWizardCoordinator wizard,
        IConfirmationDialog dialog,
        IProcessingQueue queue,
        IRecordingActionGate gate,
        IToastNotificationService toast,
        IHostApplicationLifetime lifetime,
        Lazy<IMainWindowController> mainWindow,
        ILogger<TrayIconCoordinator> log,
        IRollbackState? rollback = null,
        UpdateOfferState? offers = null,
        IUpdateActions? updates = null,
        ILastFailureDialog? lastFailureDialog = null,
        INotificationPermissionProbe? notificationProbe = null,
        IShellLauncher? shell = null,
        INotificationPromptDialog? notificationPrompt = null,
        ISettingsStore? settingsStore = null,
        ICallDetector? callDetector = null,
        IDeadLetters? deadLetters = null,
        IServerStatusRefresher? refresher = null,
        IUiDispatcher? ui = null,
        IMicrophoneConsent? consent = null,
        INotificationCenter? notifications = null,
        ILastFailureStore? failures = null,
        IMyTranscriptsSync? myTranscripts = null,
        IServerEndpointProvider? endpoint = null,
        SettingsEditSession? settingsSession = null)
    {
        _myTranscripts = myTranscripts;
        _endpoint = endpoint;
        _settingsSession = settingsSession;
        _callDetector = callDetector;
        _deadLetters = deadLetters;
        _refresher = refresher;
        _ui = ui;
        _consent = consent;
        _notifications = notifications;
        _failures = failures;
        _settingsStore = settingsStore;
        _lastFailureDialog = lastFailureDialog;
        _notificationProbe = notificationProbe;
        _shell = shell;
        _rollback = rollback;
        _offers = offers;
        _updates = updates;
        _view = view;
        _vm = vm;
        _meeting = meeting;
        _settings = settings;
        _wizard = wizard;
        _dialog = dialog;
        _queue = queue;
        _gate = gate;
        _toast = toast;
        _lifetime = lifetime;
        _mainWindow = mainWindow;
        _log = log;
    }

    /// <summary>
    /// The order matters: handlers are wired before the first paint, the transcripts menu and
    /// notification state are read before the view-model is hydrated and painted, and the heartbeat
    /// starts last.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Cheap thread-affinity probe; it is null when there is no WPF application or the check fails.
        _log.LogInformation("Tray start: thread {ThreadId}, UI thread: {OnUiThread}",
            Environment.CurrentManagedThreadId, IsOnUiThread()?.ToString() ?? "unknown");

        // Every subscription made here is removed in StopAsync.
        _view.ActionInvoked += OnActionInvoked;
        _view.PauseInvoked += OnPauseInvoked;
        _view.RollbackInvoked += OnRollbackInvoked;
        _view.PairingInvoked += OnPairingInvoked;
        _view.UpdateInvoked += OnUpdateInvoked;
        if (_rollback is not null) _rollback.Changed += OnRollbackStateChanged;
        if (_offers is not null) _offers.Changed += OnRollbackStateChanged;
        _view.SettingsInvoked += OnSettingsInvoked;
        _view.ExitInvoked += OnExitInvoked;
        _view.OpenMainInvoked += OnOpenMainInvoked;
        _view.MyTranscriptsFolderInvoked += OnMyTranscriptsFolderInvoked;
        _view.MyTranscriptInvoked += OnMyTranscriptInvoked;
        if (_myTranscripts is not null) _myTranscripts.RecentChanged += OnMyTranscriptsChanged;
        // Seeds the menu origin before the settings subscription, so a first save that keeps the
        // same server leaves the menu as it is.
        _requestedMenuOrigin = TranscriptOrigin;
        if (_settingsSession is not null) _settingsSession.Updated += OnTranscriptSettingsChanged;
        // Load the recent transcripts before the tray is hydrated.
        await RefreshMyTranscriptsAsync().ConfigureAwait(false);
        _view.LastFailureInvoked += OnLastFailureInvoked;
        _view.NotificationSettingsInvoked += OnNotificationSettingsInvoked;
        _view.CallRecordInvoked += OnCallRecordInvoked;
        _view.MicrophoneSettingsInvoked += OnMicrophoneSettingsInvoked;
        _view.RetrySendInvoked += OnRetrySendInvoked;
        _vm.StateChanged += OnVmStateChanged;
        _wizard.Completed += OnWizardCompleted;
        if (_callDetector is not null)
        {
            _callDetector.CallStarted += OnCallStarted;
            _callDetector.CallEnded += OnCallEnded;
        }
        if (_deadLetters is not null) _deadLetters.Changed += OnDeadLettersChanged;

        // Probed before the first paint, so the notifications-disabled item can appear
        // immediately.
        ProbeNotifications();
        if (_notifications is not null) _notifications.CallPromptVisibilityChanged += OnCallPromptVisibilityChanged;
        if (_failures is not null) _failures.Changed += OnLastFailureChanged;

        // The first paint is marshalled onto the UI thread after hydration; later repaints come
        // from view-model events, service events and the heartbeat.
        await _vm.HydrateAsync().ConfigureAwait(false);
        await OnUiThreadAsync(() => ApplyWithRollback(_vm.Current)).ConfigureAwait(false);
        _log.LogInformation("Tray icon initialized, state={IconKey}", _vm.Current.IconKey);

        StartHeartbeat();
    }

    /// <summary>Periodically re-checks the transcripts origin and notification permission and repaints the icon.</summary>
    private void StartHeartbeat()
    {
        // Owned by this method until StopAsync takes it.
        _heartbeatCts = new CancellationTokenSource();
        var ct = _heartbeatCts.Token;
        // Passing the token to Task.Run means a heartbeat cancelled before it is scheduled never
        // runs.
        _ = Task.Run(async () =>
        {
            try
            {
                // WaitForNextTickAsync throws OperationCanceledException once the token is
                // cancelled, which ends the loop; ObjectDisposedException covers the token source
                // being disposed by StopAsync.
                using var timer = new PeriodicTimer(HeartbeatInterval);
                while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
                {
                    try
                    {
                        // Runs on the thread pool each tick; the origin check catches server
                        // changes that raised no event, and the repaint lets the pause reminder
                        // fire with no other trigger.
                        if (_settingsStore is not null) OnTranscriptSettingsChanged(this, _settingsStore.Current);
                        ProbeNotifications();
                        ApplyWithRollback(_vm.Current);
                    }
                    catch (Exception e)
                    {
                        // A failed tick is logged and the loop continues with the next one.
                        _log.LogWarning(e, "Tray heartbeat Apply failed");
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
        }, ct);
    }

    /// <summary>Sets the staged-update item header; the offered version counts only while the update item is visible.</summary>
    internal static TrayIconState WithStagedUpdate(TrayIconState state, string? stagedUpdate, string? offeredVersion)
        => state with { StagedUpdateItemHeader = VersionDisplay.StagedUpdateTrayItem(stagedUpdate, state.UpdateVisible ? offeredVersion : null) };

    /// <summary>
    /// Raised by the view-model for each state change; the repaint runs on the raising thread.
    /// </summary>
    private void OnVmStateChanged(object? sender, TrayIconState state)
    {
        _log.LogInformation("Tray state transition: {IconKey}", state.IconKey);
        ApplyWithRollback(state);
    }

    /// <summary>
    /// Recomputes every overlay from live services on each call, so repainting the same view-model
    /// state still picks up changes. Order: rollback item, update offer, staged update,
    /// notifications, detected call, refused transcripts, stale-failure cleanup, last failure,
    /// microphone, pause reminder, then the view.
    /// </summary>
    private void ApplyWithRollback(TrayIconState state)
    {
        var decision = _rollback?.Current;
        // Only these two rollback statuses show the rollback item.
        if (decision is { Status: OwnUpdateStatus.RollbackAvailable or OwnUpdateStatus.RolledBack })
        {
            // "Previous version" needs live Velopack data.
            string? version = null;
            // RollbackOption can throw; the error is logged at debug level and the version stays
            // null.
            try { version = _updates?.RollbackOption().Version; }
            catch (Exception e) { _log.LogDebug(e, "Rollback option unavailable"); }
            // Fall back to the version saved with the rolled-back decision.
            if (version is null
                && decision.Status == OwnUpdateStatus.RolledBack) version = decision.Version;
            state = state with
            {
                RollbackVisible = true,
                RollbackItemHeader = OwnUpdateTexts.WithdrawnTrayItem(version)
            };
        }
        var offer = _offers?.Current;
        if (offer is not null)
        {
            // The offer text changes while a capture is running or the queue has work.
            var deferNow = _meeting.IsCaptureActive || _queue.HasActiveWork;
            state = state with
            {
                UpdateVisible = true,
                UpdateItemHeader = OwnUpdateTexts.TrayItem(offer, deferNow)
            };
        }
        // Must follow the offer block, because WithStagedUpdate reads the UpdateVisible flag set
        // just above; with no offer the offered version is null.
        state = WithStagedUpdate(state, VersionDisplay.StagedUpdate, _offers?.Current?.Version);
        if (_notificationsDisabled)
        {
            state = state with
            {
                NotificationsDisabledVisible = true,
                NotificationsDisabledByPolicy = _notificationsDisabledByPolicy
            };
        }
        // The call item and its badge appear only when CallToOffer finds a call that can be
        // recorded now.
        var offered = CallToOffer(state);
        if (offered is not null) state = state with
        {
            CallItemHeader = ToastTemplates.CallTrayItem(offered.AppName),
            ShowCallBadge = true
        };
        // The retry-send item appears only for a positive count; a count that cannot be read
        // counts as zero.
        var deadLetters = DeadLetterCount();
        if (deadLetters > 0) state = state with
        {
            RetrySendItemHeader = ToastTemplates.RetrySendTrayItem(deadLetters)
        };
        // Example: a start failure stored at 10:00 and a recording started at 10:05 means the old
        // failure is dropped; a failure at 10:06 is kept.
        if (_meeting.IsCaptureActive && _meeting.State.StartedAt is { } recordingStarted)
        {
            var failure = _failures?.Get();
            // A recording-start failure older than the running recording no longer applies.
            if (failure is { Kind: LastFailureKind.RecordingStart }
                && failure.At.UtcDateTime < recordingStarted)
                _ = _failures!.ClearIfCurrent(failure);
        }
        // Read again after the possible clear above instead of reusing the earlier value.
        var lastFailure = _failures?.Get();
        if (lastFailure is not null)
        {
            state = state with
            {
                LastFailureItemHeader = TrayMenuTexts.LastFailureHeader(lastFailure.Message),
                ShowErrorBadge = true
            };
        }
        // Only an explicit denial shows the microphone item.
        state = state with
        {
            MicrophoneDeniedVisible = _consent?.Query().IsAllowed == false
        };

        // Fires once, after the recording has been paused 15 minutes.
        var sendPauseReminder = false;
        lock (_pauseLock)
        {
            if (_meeting.IsCaptureActive && _meeting.IsPaused)
            {
                // The pause is stamped by the first repaint that sees it, not at the moment of
                // pausing. Example: paused at 10:00, first repaint at 10:00:20, so the reminder fires
                // on the first repaint at or after 10:15:20, which with the heartbeat may be up to one
                // interval later.
                _pausedAt ??= DateTimeOffset.UtcNow;
                if (!_pauseReminderSent && DateTimeOffset.UtcNow - _pausedAt.Value >= TimeSpan.FromMinutes(15))
                {
                    _pauseReminderSent = true;
                    sendPauseReminder = true;
                }
            }
            else
            {
                // Resuming or stopping resets both fields, so the next pause gets its own reminder.
                _pausedAt = null;
                _pauseReminderSent = false;
            }
        }
        // Fire and forget; the toast result is not awaited.
        if (sendPauseReminder) _ = _toast.ShowInteractiveAsync(ToastTemplates.RecordingPauseReminder());
        _view.Apply(state);
    }

    /// <summary>
    /// The detected call the tray can offer to record right now; <c>null</c> when there is none,
    /// the prompt is suppressed, the action is disabled, a recording is running, or meeting
    /// detection is turned off.
    /// </summary>
    private DetectedCall? CallToOffer(TrayIconState state)
    {
        try
        {
            var call = _callDetector?.CurrentCall;
            if (call is null) return null;
            if (_notifications?.CallPromptSuppressed == true) return null;
            // A disabled action or the recording icon hides the offer.
            if (!state.ActionEnabled || state.IconKey == "recording") return null;
            if (_meeting.IsCaptureActive) return null;
            // Without a settings store this check is skipped and the call is offered.
            if (_settingsStore is not null && !_settingsStore.Current.AutoDetectMeetings) return null;
            return call;
        }
        catch (Exception e)
        {
            _log.LogDebug(e, "Tray: the current call could not be read");
            return null;
        }
    }

    /// <summary>How many transcripts are refused, for the "send to server" item.</summary>
    private int DeadLetterCount()
    {
        // Zero when there is no dead-letter service or reading it throws, which hides the
        // retry-send item.
        try { return _deadLetters?.Count ?? 0; }
        catch (Exception e) { _log.LogDebug(e, "Tray: dead letters could not be counted"); return 0; }
    }

    /// <summary>Re-projects the icon from the view-model's current state; a failure keeps the old icon.</summary>
    private void Repaint(string why)
    {
        try
        {
            // Always paints from the view-model's current state, not from a state captured by the
            // event that asked for it.
            ApplyWithRollback(_vm.Current);
        }
        catch (Exception e)
        {
            _log.LogWarning(e, "Tray repaint after {Why} failed", why);
        }
    }

    /// <summary>
    /// Queues a repaint onto the UI dispatcher instead of running it inline; without a
    /// dispatcher the repaint runs inline.
    /// </summary>
    private void RepaintSoon(string why)
    {
        try
        {
            // Without a dispatcher the repaint runs on the calling thread.
            if (_ui is null) { Repaint(why); return; }

            // The dispatch is not awaited; only a faulted dispatch is logged.
            _ui.InvokeAsync(() => Repaint(why)).ContinueWith(
                t => _log.LogDebug(t.Exception, "Tray repaint after {Why} was not run", why),
                CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        }
        catch (Exception e)
        {
            _log.LogWarning(e, "Tray repaint after {Why} could not be queued", why);
        }
    }

    // Repaint when a skipped prompt becomes visible or hidden, so the call item follows it.
    private void OnCallPromptVisibilityChanged(object? sender, EventArgs e) => RepaintSoon("call-skipped");

    // A captured or cleared failure changes the last-failure tray item and the error badge.
    private void OnLastFailureChanged(object? sender, EventArgs e) => RepaintSoon("last-failure");

    // A detection change may add or remove the current call from the tray menu.
    private void OnCallStarted(object? sender, DetectedCall call) => RepaintSoon("call-started");
    private void OnCallEnded(object? sender, DetectedCall call) => RepaintSoon("call-ended");
    private void OnDeadLettersChanged(object? sender, EventArgs e) => RepaintSoon("dead-letters");

    /// <summary>Nullable instead of a constant true: tests and headless tooling run off the UI thread.</summary>
    private static bool? IsOnUiThread()
    {
        // Null when there is no WPF Application or the check throws; used only for the startup
        // log.
        try { return System.Windows.Application.Current?.Dispatcher.CheckAccess(); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Routes a tray action to the UI thread. Runs inline when there is no dispatcher service
    /// (unit tests / headless tooling), where no UI thread exists to marshal onto.
    /// </summary>
    private Task OnUiThreadAsync(Action action)
    {
        // With a dispatcher the action runs on the UI thread and its errors fault the returned
        // task.
        if (_ui is not null) return _ui.InvokeAsync(action);
        // Inline, an exception from the action is thrown from this call itself instead of faulting
        // a returned task.
        action();
        return Task.CompletedTask;
    }

    /// <summary>
    /// "Повторить отправку" for a failed processing task. Audio goes back through
    /// the processing queue.
    /// </summary>
    private async Task RetryProcessingFailureAsync(
        string audio,
        RecordingSidecars sidecar,
        Ralsavex.Core.Storage.RalsavexSettings settings)
    {
        // Exchange both checks and takes the flag, so two clicks cannot start two retries.
        if (Interlocked.Exchange(ref _retryingProcessing, 1) != 0) return;
        try
        {
            // Shutdown may have begun between the click and this point.
            if (Volatile.Read(ref _stopped) != 0) return;
            // Hold an update-maintenance activity so an updater does not see zero
            // processing work while this retry is writing to the queue.
            using var activity = UpdateMaintenanceGate.TryEnterActivity();
            // A refused activity throws, so it ends in the catch below with a stored failure and a
            // toast.
            if (activity is null)
                throw new InvalidOperationException("Ralsavex переносит записи. Повторите действие после завершения.");
            // The file checks, the WAV read and the queue write run on the thread pool.
            var verdict = await Task.Run(() =>
            {
                // Both paths are checked before any file under them is read.
                RecordingPathSafety.CheckAncestors(audio);
                RecordingPathSafety.CheckAncestors(sidecar.RequestPath);
                // Deliberate cancel is terminal. Never turn it into a second
                // processing attempt because an older failed marker exists.
                if (File.Exists(sidecar.TerminalCanceledPath))
                    throw new InvalidOperationException("Обработка этой записи отменена. Аудио сохранено на компьютере.");
                double duration;
                // Duration comes from the saved request when it exists, otherwise from the WAV
                // header through NAudio.
                var sent = sidecar.TryReadRequest();
                if (sent is not null) duration = sent.DurationSeconds;
                else
                {
                    using var wav = new NAudio.Wave.WaveFileReader(audio);
                    duration = wav.TotalTime.TotalSeconds;
                }
                // Duration is formatted with the invariant culture, so 62.5 seconds becomes "62.5"
                // whatever the user's locale.
                var metadata = new Dictionary<string, string>
                {
                    ["recording"] = sidecar.Timestamp,
                    ["jobId"] = RecordingJobId.ForTimestamp(sidecar.Timestamp).ToString(),
                    ["durationSeconds"] = duration.ToString(System.Globalization.CultureInfo.InvariantCulture)
                };
                // The queue snapshot lets TryBuildJob report a recording that is already queued.
                var result = Ralsavex.Core.Pipeline.TranscriptionRetry.TryBuildJob(
                    metadata, sidecar.Directory, settings, _queue.Snapshot(), out var job);
                // Enqueues only on success with a built job, and re-checks the stopped flag inside
                // the worker so nothing is queued after shutdown began.
                if (result == Ralsavex.Core.Pipeline.TranscriptionRetry.Verdict.Success
                    && job is not null && Volatile.Read(ref _stopped) == 0)
                {
                    // The job's own input paths are checked too before it reaches the queue.
                    RecordingPathSafety.CheckAncestors(job.MicPath);
                    RecordingPathSafety.CheckAncestors(job.SystemPath);
                    _queue.Enqueue(job);
                }
                return result;
            }).ConfigureAwait(false);

            if (Volatile.Read(ref _stopped) != 0) return;
            // Success is silent; every other verdict becomes a toast under the recording's result
            // topic.
            if (verdict == Ralsavex.Core.Pipeline.TranscriptionRetry.Verdict.Success) return;
            // The default arm covers any verdict not listed.
            var message = verdict switch
            {
                Ralsavex.Core.Pipeline.TranscriptionRetry.Verdict.AlreadyQueued => "Запись уже находится в очереди обработки.",
                Ralsavex.Core.Pipeline.TranscriptionRetry.Verdict.AlreadySent => "Эта запись уже отправлена на сервер.",
                Ralsavex.Core.Pipeline.TranscriptionRetry.Verdict.AudioMissing => "Аудиофайл не найден. Повторная обработка не начата.",
                _ => "Не удалось проверить запись. Повторная обработка не начата."
            };
            await _toast.ShowAsync(new ToastMessage(
                "Ralsavex — повторная обработка", message, NotificationTopics.Result(sidecar.Timestamp))).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // Reached by path-check failures, the cancel marker, an unreadable WAV or a refused
            // activity. The stored Processing failure keeps the audio path, so the failure item
            // can offer this retry again.
            _log.LogWarning(e, "Saved recording retry failed");
            if (Volatile.Read(ref _stopped) != 0) return;
            _failures?.Set(new LastFailureInfo(
                LastFailureKind.Processing,
                "Не удалось повторить обработку записи. Сохранённое аудио не удалено; откройте папку записей и попробуйте ещё раз.",
                DateTimeOffset.UtcNow,
                audio));
            // A failing toast is only logged at debug level.
            try
            {
                await _toast.ShowAsync(new ToastMessage(
                    "Ralsavex — повтор не начат",
                    "Не удалось повторить обработку записи. Сохранённое аудио не удалено; откройте папку записей и попробуйте ещё раз.",
                    NotificationTopics.Result(sidecar.Timestamp))).ConfigureAwait(false);
            }
            catch (Exception t) { _log.LogDebug(t, "Saved recording retry notice failed"); }
        }
        finally
        {
            // Cleared in finally, so a later retry is allowed even after an exception.
            Volatile.Write(ref _retryingProcessing, 0);
        }
    }

    /// <summary>
    /// Any permission other than Enabled counts as disabled; a policy block is tracked separately.
    /// A log line is written only when either value changes, and a failed probe keeps the previous
    /// values.
    /// </summary>
    private void ProbeNotifications()
    {
        if (_notificationProbe is null) return;
        try
        {
            var permission = _notificationProbe.Check();
            var disabled = permission != NotificationPermission.Enabled;
            var disabledByPolicy = permission == NotificationPermission.DisabledByPolicy;
            if (disabled != _notificationsDisabled || disabledByPolicy != _notificationsDisabledByPolicy)
                _log.LogInformation("Windows notifications for Ralsavex are {State}",
                    disabledByPolicy ? "off by group policy" : disabled ? "off" : "on");
            _notificationsDisabledByPolicy = disabledByPolicy;
            _notificationsDisabled = disabled;
        }
        catch (Exception e)
        {
            _log.LogDebug(e, "Notification permission probe failed");
        }
    }

    /// <summary>Intentionally inert; Windows owns the actual permission prompt.</summary>
    internal Task MaybePromptForNotificationsAsync() => Task.CompletedTask;

    /// <summary>
    /// The text comes from the failure store, else from the meeting's own last failure; with
    /// neither there is nothing to show.
    /// </summary>
    private void OnLastFailureInvoked(object? sender, EventArgs e)
    {
        var failure = _failures?.Get();
        var text = failure?.Message ?? _meeting.LastFailure;
        if (string.IsNullOrEmpty(text)) return;
        try
        {
            Action? retry = null;
            var file = failure?.FilePath;
            // A reveal action is offered whenever the failure names a file.
            Action? reveal = file is null ? null : () => _shell?.Reveal(file);
            // The failure kind picks the retry: re-send refused transcripts, stop or start a
            // recording, or re-run processing.
            if (failure?.Kind == LastFailureKind.Upload)
            {
                retry = () => OnRetrySendInvoked(this, EventArgs.Empty);
            }
            else if (failure?.Kind == LastFailureKind.RecordingStart
                     || (failure is null && _meeting.State.StopReason.HasValue))
            {
                // After a stopped capture, offer the recordings folder rather than a retry.
                if (_meeting.IsCaptureActive)
                {
                    retry = () => RunRecordingActionAsync(stopping: true);
                }
                else if (_meeting.State.StopReason.HasValue)
                {
                    // ??= keeps a file reveal the failure already offered.
                    reveal ??= () => OnOpenRecordingsInvoked(this, EventArgs.Empty);
                }
                else
                {
                    // With no capture and no stop reason the offered action starts a new
                    // recording.
                    retry = () => RunRecordingActionAsync(stopping: false);
                }
            }
            else if (failure?.Kind == LastFailureKind.Processing
                     && failure.FilePath is { } audio
                     && RecordingSidecars.ForMicPath(audio) is { } sidecar)
            {
                // Settings are captured when the dialog opens, not when retry is clicked; without
                // a store the defaults are used.
                var settings = _settingsStore?.Current ?? new Ralsavex.Core.Storage.RalsavexSettings();
                // The delegate stores the started task in ProcessingRetryTask instead of
                // discarding it.
                retry = () => ProcessingRetryTask = RetryProcessingFailureAsync(audio, sidecar, settings);
            }
            // text is non-null here, because null and empty returned above.
            _lastFailureDialog?.Show(text!, retry, reveal);
        }
        catch (Exception exception)
        {
            _log.LogWarning(exception, "Last-failure dialog failed");
        }
        // Runs after the dialog call, even if it threw. The meeting's failure is acknowledged only
        // when it is the text shown, and the stored failure is cleared, so opening the item
        // dismisses it; retry delegates already built still work.
        if (_meeting.LastFailure == text) _meeting.AcknowledgeLastFailure();
        if (failure is not null) _ = _failures?.ClearIfCurrent(failure);
    }

    private void OnNotificationSettingsInvoked(object? sender, EventArgs e)
    {
        try
        {
            // The fallback opens the settings URI through the shell, which UseShellExecute
            // requires.
            if (_shell is not null) _shell.Launch("ms-settings:notifications");
            else Process.Start(new ProcessStartInfo("ms-settings:notifications") { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            _log.LogError(exception, "Failed to open Windows notification settings");
        }
    }

    /// <summary>
    /// Rollback and offer changes share this handler; the repaint runs on the thread that raised
    /// the event.
    /// </summary>
    private void OnRollbackStateChanged(object? sender, EventArgs e) => ApplyWithRollback(_vm.Current);

    private async void OnRollbackInvoked(object? sender, EventArgs e)
    {
        if (_updates is null) return;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so Tell runs there.
            var result = await _updates.RollbackAsync(CancellationToken.None).ConfigureAwait(true);
            if (result is not null) _updates.Tell(result);
        }
        catch (Exception exception)
        {
            _log.LogWarning(exception, "Rollback from the tray failed");
        }
    }

    private async void OnUpdateInvoked(object? sender, EventArgs e)
    {
        if (_updates is null) return;
        try
        {
            // Same pattern as rollback: the result, when not null, is reported through Tell on the
            // captured context.
            var result = await _updates.InstallAsync(CancellationToken.None).ConfigureAwait(true);
            if (result is not null) _updates.Tell(result);
        }
        catch (Exception exception)
        {
            _log.LogWarning(exception, "Update from the tray failed");
        }
    }

    private async void OnPairingInvoked(object? sender, EventArgs e)
    {
        try
        {
            // One-time paste when unpaired, renew pairing when paired — the wizard picks its mode.
            await _wizard.ShowAsync(_vm.IsPaired ? SetupWizardReason.Renew : SetupWizardReason.FirstRun,
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to show setup wizard from the tray pairing item");
        }
    }

    private async void OnPauseInvoked(object? sender, EventArgs e)
    {
        try
        {
            // Any failure is logged only.
            await _meeting.TogglePauseAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Tray pause toggle failed");
        }
    }

    private async void OnActionInvoked(object? sender, EventArgs e)
    {
        try
        {
            // A click that comes too soon after a claimed one is dropped.
            if (!_gate.TryClaim())
            {
                _log.LogDebug("Tray action debounced (200ms gate)");
                return;
            }
            // Without setup the click shows a setup toast instead of acting.
            if (!_vm.Current.ActionEnabled)
            {
                await _toast.ShowInteractiveAsync(ToastTemplates.SetupRequired()).ConfigureAwait(false);
                return;
            }

            // OpenRecordings opens the folder, None does nothing, Stop stops, and any other action
            // starts a user recording.
            var action = _vm.Current.RecordingAction;
            if (action == TrayRecordingAction.OpenRecordings)
            {
                OnOpenRecordingsInvoked(this, EventArgs.Empty);
                return;
            }
            if (action == TrayRecordingAction.None)
            {
                // A mode-only tray state must never guess and mutate a recording.
                return;
            }

            await RunRecordingActionAsync(action == TrayRecordingAction.Stop).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Tray action item failed");
        }
    }

    /// <summary>
    /// The tray's detected-call item. It starts a call-mode capture only and never stops
    /// anything, so a running capture leaves it a no-op.
    /// </summary>
    private async void OnCallRecordInvoked(object? sender, EventArgs e)
    {
        try
        {
            // Checked before the gate, so a click during a recording does not use up the gate.
            if (_meeting.IsCaptureActive)
            {
                _log.LogInformation("Tray call item: already recording");
                return;
            }
            if (!_gate.TryClaim())
            {
                _log.LogDebug("Tray call item debounced (200ms gate)");
                return;
            }
            _log.LogInformation("Tray call item: recording {App}", _callDetector?.CurrentCall?.AppName ?? "-");
            // Starts with the Call source, unlike the main action.
            await RunRecordingActionAsync(stopping: false, source: RecordingStartSource.Call).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Tray call item failed");
        }
    }

    /// <summary>
    /// Puts every refused transcript back in the send queue. Only one retry runs at a time.
    /// </summary>
    private async void OnRetrySendInvoked(object? sender, EventArgs e)
    {
        // Without a dead-letter service the item does nothing.
        if (_deadLetters is null) return;
        if (Interlocked.Exchange(ref _retryingSend, 1) == 1)
        {
            _log.LogDebug("Tray retry-send: already running");
            return;
        }
        try
        {
            // Counted before the retry so the log reports how many were pending.
            var count = DeadLetterCount();
            await _deadLetters.RetryAllAsync(CancellationToken.None).ConfigureAwait(false);
            _log.LogInformation("Tray retry-send: {Count} refused transcript(s) back in the send queue", count);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Tray retry-send: the refused transcripts could not be put back");
            // On failure the toast is not awaited and the server refresh is skipped; finally still
            // resets the flag and repaints.
            _ = _toast.ShowAsync(ToastTemplates.RetrySendFailed());
            return;
        }
        finally
        {
            Volatile.Write(ref _retryingSend, 0);
            // The repaint updates the retry-send item to the new count.
            RepaintSoon("retry-send");
        }

        // Refresh the server status right away; if that fails, the next poll sends them.
        try
        {
            // The immediate refresh runs only after a successful retry.
            if (_refresher is not null) await _refresher.RefreshAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogInformation(ex, "Tray retry-send: the immediate poll failed; the next poll sends them");
        }
    }

    /// <summary>
    /// Stop uses the User reason; start defaults to a user start. A start is reported through
    /// RecordingStartFailure even when it did not throw, with no exception, and with the exception
    /// when it did. An exception from the toast in the catch reaches the caller.
    /// </summary>
    private async Task RunRecordingActionAsync(bool stopping,
        RecordingStartSource source = RecordingStartSource.User)
    {
        try
        {
            if (stopping)
            {
                await _meeting.StopRecordingAsync(RecordingStopReason.User, CancellationToken.None).ConfigureAwait(false);
            }
            else
            {
                await _meeting.StartRecordingAsync(source, CancellationToken.None).ConfigureAwait(false);
                await RecordingStartFailure.ReportAsync(_meeting, _toast, error: null, _failures).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Tray recording action failed");
            if (stopping)
            {
                await _toast.ShowAsync(ToastTemplates.RecordingStopFailed(ex)).ConfigureAwait(false);
            }
            else
            {
                await RecordingStartFailure.ReportAsync(_meeting, _toast, ex, _failures).ConfigureAwait(false);
            }
        }
    }

    private async void OnSettingsInvoked(object? sender, EventArgs e)
    {
        try
        {
            // Any failure is logged only.
            await _settings.ShowAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to open settings from tray");
        }
    }

    private void OnOpenMainInvoked(object? sender, EventArgs e)
    {
        try
        {
            // The main window controller is created by the Lazy on the first click.
            _mainWindow.Value.ShowAndActivate();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to show main window from tray");
        }
    }

    private void OnMicrophoneSettingsInvoked(object? sender, EventArgs e)
    {
        try { _shell?.Launch("ms-settings:privacy-microphone"); }
        catch (Exception ex) { _log.LogWarning(ex, "Microphone settings could not be opened"); }
    }

    /// <summary>Opens the folder recordings are saved in, creating it when missing.</summary>
    private void OnOpenRecordingsInvoked(object? sender, EventArgs e)
    {
        try
        {
            // Uses the settings session's current values, or defaults without a session.
            var folder = RecordingsFolderPolicy.Resolve(_settingsSession?.Current ?? new RalsavexSettings());
            // Created first, so opening a folder that does not exist yet still works.
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to open recordings folder from tray");
        }
    }

    private async void OnExitInvoked(object? sender, EventArgs e)
    {
        try
        {
            // A running recording needs confirmation; otherwise pending queue work needs it;
            // declining either cancels the exit.
            if (_meeting.IsCaptureActive)
            {
                // Ask before exiting while a recording runs; the exit then stops it.
                var prompt = ToastTemplates.ExitWhileRecordingQuestion(_meeting.RecordedElapsed(DateTime.UtcNow));
                if (!_dialog.Confirm("Выход", prompt))
                {
                    _log.LogInformation("Exit cancelled: a recording is running");
                    return;
                }
            }
            else if (_queue.PendingCount > 0)
            {
                if (!_dialog.Confirm("Выход",
                        "Идёт обработка записи. Закрыть Ralsavex? Запись будет восстановлена при следующем запуске."))
                    return;
            }

            // Checked again, because the capture may have ended while the dialog was open.
            if (_meeting.IsCaptureActive)
            {
                // The stop is limited to five seconds; a timeout or failure is logged and exit
                // goes on.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                try
                {
                    await _meeting.StopRecordingAsync(RecordingStopReason.ExitCommitted, cts.Token).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "StopRecordingAsync on exit timed out or failed; proceeding with shutdown");
                }
            }

            // The toast shows the current job's progress and the force-exit delay in seconds, 15
            // by default.
            var currentJob = _queue.CurrentJob;
            if (currentJob is not null)
                _ = _toast.ShowAsync(ToastTemplates.FinishingProcessingOnExit(
                    percent: currentJob.TranscriptionProgress, seconds: (int)ForceExitDelay.TotalSeconds));

            // StopApplication starts host shutdown, which calls StopAsync on hosted services, this
            // one included.
            AppShutdown.Request("tray-exit");
            _lifetime.StopApplication();

            // If shutdown is still running after ForceExitDelay, the callback logs on the thread
            // pool and calls ForceExit.
            ExitSafetyNet.Arm(ForceExitDelay, () =>
            {
                _ = Task.Run(() =>
                    _log.LogWarning(
                        "Exit: final shutdown exceeded {Seconds}s; pending files remain for recovery",
                        ForceExitDelay.TotalSeconds));
                ForceExit();
            });
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Tray exit handler failed");
        }
    }

    /// <summary>Maximum time the tray lifecycle owns exit cleanup before the process is ended.</summary>
    internal static TimeSpan ForceExitDelay { get; set; } = TimeSpan.FromSeconds(15);

    /// <summary>How often the heartbeat re-checks the tray state and repaints the icon.</summary>
    internal static TimeSpan HeartbeatInterval { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The exit lifecycle's final word: closes the log briefly and ends the process. A delegate so
    /// tests can run without killing the process.
    /// </summary>
    internal static Action ForceExit { get; set; } = () =>
    {
        try
        {
            // Waits up to one second for the log to close; a timeout just moves on to exit.
            Task.Run(LogLifetime.Close).Wait(TimeSpan.FromSeconds(1));
        }
        catch (Exception)
        {
            // Closing the log is best effort and must not block exit.
        }
        // Ends the process with exit code 0.
        Environment.Exit(0);
    };

    private void OnWizardCompleted(object? sender, EventArgs e)
    {
        _log.LogDebug("Setup wizard completed; refreshing tray pairing state");
        // Re-reads pairing, so the pairing item picks Renew on the next click.
        _vm.RefreshPairingState();
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Set first, so in-flight scans, retries and UI callbacks see shutdown before the
        // subscriptions go away.
        Volatile.Write(ref _stopped, 1);
        // A refresh still in flight now fails its generation check and drops its files.
        Interlocked.Increment(ref _transcriptsGeneration);
        if (_settingsSession is not null) _settingsSession.Updated -= OnTranscriptSettingsChanged;
        // Exchange makes sure only one caller cancels and disposes the heartbeat source.
        var heartbeat = Interlocked.Exchange(ref _heartbeatCts, null);
        try { heartbeat?.Cancel(); }
        catch (ObjectDisposedException) { /* already stopped elsewhere */ }
        heartbeat?.Dispose();

        // Removes every handler added in StartAsync.
        _view.ActionInvoked -= OnActionInvoked;
        _view.PauseInvoked -= OnPauseInvoked;
        _view.RollbackInvoked -= OnRollbackInvoked;
        _view.PairingInvoked -= OnPairingInvoked;
        _view.UpdateInvoked -= OnUpdateInvoked;
        if (_rollback is not null) _rollback.Changed -= OnRollbackStateChanged;
        if (_offers is not null) _offers.Changed -= OnRollbackStateChanged;
        _view.OpenMainInvoked -= OnOpenMainInvoked;
        _view.MyTranscriptsFolderInvoked -= OnMyTranscriptsFolderInvoked;
        _view.MyTranscriptInvoked -= OnMyTranscriptInvoked;
        if (_myTranscripts is not null) _myTranscripts.RecentChanged -= OnMyTranscriptsChanged;
        _view.LastFailureInvoked -= OnLastFailureInvoked;
        _view.NotificationSettingsInvoked -= OnNotificationSettingsInvoked;
        _view.CallRecordInvoked -= OnCallRecordInvoked;
        _view.MicrophoneSettingsInvoked -= OnMicrophoneSettingsInvoked;
        _view.RetrySendInvoked -= OnRetrySendInvoked;
        _view.SettingsInvoked -= OnSettingsInvoked;
        _view.ExitInvoked -= OnExitInvoked;
        _vm.StateChanged -= OnVmStateChanged;
        _wizard.Completed -= OnWizardCompleted;
        if (_callDetector is not null)
        {
            _callDetector.CallStarted -= OnCallStarted;
            _callDetector.CallEnded -= OnCallEnded;
        }
        if (_deadLetters is not null) _deadLetters.Changed -= OnDeadLettersChanged;
        if (_notifications is not null) _notifications.CallPromptVisibilityChanged -= OnCallPromptVisibilityChanged;
        if (_failures is not null) _failures.Changed -= OnLastFailureChanged;
        // The view-model and view are disposed last, after no handler can reach them; the method
        // finishes synchronously.
        _vm.Dispose();
        _view.Dispose();
        return Task.CompletedTask;
    }
}
