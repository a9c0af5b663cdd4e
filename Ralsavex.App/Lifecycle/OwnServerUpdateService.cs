/*
 * Runs a hosted loop that ticks once a minute. On a tick it may check the update server, at most
 * hourly and only while auto-check is on, and then tries to install whatever the persisted guard
 * state marks as pending. A check turns the feed into a decision, downloads and verifies the
 * installer outside recordings, and publishes it as the current offer and quiet-install candidate.
 * It then announces the release at most once. Installation follows one of three paths: a consented
 * rollback to a chosen version, a consented or paused update, or a silent install in a quiet
 * window. Verification failures mark the release rejected, and other failures back off per attempt
 * key.
 */
using Ralsavex.Core.Notifications;
using Ralsavex.Core.App;
using Ralsavex.Core.Storage;
using Ralsavex.Core.Updates;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Ralsavex.App.Lifecycle;

/// <summary>
/// In-memory fields hold what a process run has done (last verified download, retry schedule, last
/// announcement); the announcement pair is reseeded from the guard state when empty.
/// </summary>
public sealed class OwnServerUpdateService : BackgroundService
{
    private readonly OwnServerUpdater _updater;
    private readonly ISettingsStore _settings;
    private readonly IToastNotificationService _toast;
    private readonly ILogger<OwnServerUpdateService> _log;
    /// <summary>
    /// When null, no offer is published or cleared.
    /// </summary>
    private readonly UpdateOfferState? _offers;
    /// <summary>
    /// When null, installation and the rollback notice do nothing, and nothing is ever recorded as
    /// rejected or announced.
    /// </summary>
    private readonly UpdateGuardStore? _guard;
    private readonly TimeProvider _clock;
    private readonly Func<string> _currentVersion;
    private readonly IBusyState _busy;
    /// <summary>
    /// Only the silent path needs this; consented and paused installs proceed without it.
    /// </summary>
    private readonly IQuietWindowProbe? _quiet;
    /// <summary>
    /// When null, TryInstallAsync returns at once, so downloads still happen but nothing is ever
    /// installed.
    /// </summary>
    private readonly IUpdateInstallerLauncher? _launcher;
    /// <summary>
    /// Checks run at most once per CheckInterval, while installation is retried every Tick.
    /// </summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(1);
    private static readonly TimeSpan Tick = TimeSpan.FromMinutes(1);
    /// <summary>Pause before the first retry after a failed installation.</summary>
    internal static readonly TimeSpan FirstRetryDelay = TimeSpan.FromMinutes(2);
    /// <summary>Ceiling of the retry backoff.</summary>
    internal static readonly TimeSpan MaxRetryDelay = TimeSpan.FromHours(1);
    /// <summary>
    /// Identity of the last release a check downloaded and verified; a match lets the hourly check
    /// skip the download and go straight to offering and announcing.
    /// </summary>
    private string? _downloaded;
    /// <summary>
    /// Only one failing attempt is tracked: its key, its last delay and the earliest time it may
    /// run again.
    /// </summary>
    private string? _retryKey;
    private TimeSpan? _retryDelay;
    private DateTimeOffset _retryAt;
    /// <summary>
    /// Cache of the last announcement; filled from the guard state on first use.
    /// </summary>
    private string? _announcedKey;
    private DateTimeOffset? _announcedAt;

    /// <summary>
    /// Uses the system clock, and each call of the version function builds a new
    /// VelopackUpdateChecker and reads its CurrentVersion.
    /// </summary>
    public OwnServerUpdateService(OwnServerUpdater updater, ISettingsStore settings,
        IToastNotificationService toast, ILogger<OwnServerUpdateService> log,
        UpdateOfferState? offers = null, UpdateGuardStore? guard = null,
        IBusyState? busy = null, IQuietWindowProbe? quiet = null,
        IUpdateInstallerLauncher? launcher = null)
        : this(updater, settings, toast, log, offers, guard, TimeProvider.System,
            () => new VelopackUpdateChecker(null).CurrentVersion, busy, quiet, launcher) { }

    /// <summary>
    /// Lets the clock and current-version source be injected; a missing busy state falls back to
    /// the shared IdleBusyState instance.
    /// </summary>
    internal OwnServerUpdateService(OwnServerUpdater updater, ISettingsStore settings,
        IToastNotificationService toast, ILogger<OwnServerUpdateService> log,
        UpdateOfferState? offers, UpdateGuardStore? guard,
        TimeProvider clock, Func<string> currentVersion,
        IBusyState? busy = null, IQuietWindowProbe? quiet = null,
        IUpdateInstallerLauncher? launcher = null)
    {
        _busy = busy ?? IdleBusyState.Instance;
        _quiet = quiet;
        _launcher = launcher;
        _updater = updater;
        _settings = settings;
        _toast = toast;
        _log = log;
        _offers = offers;
        _guard = guard;
        _clock = clock;
        _currentVersion = currentVersion;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // The rollback notice runs before the random delay of up to 30 minutes, which spreads the
        // first server contact of many installs over time.
        AnnounceRollbackIfAny();
        try { await Task.Delay(TimeSpan.FromMilliseconds(Random.Shared.NextInt64(0,
            (long)TimeSpan.FromMinutes(30).TotalMilliseconds)), ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        // Null makes the first iteration check at once. It is set before the check runs, so a
        // failed check also waits a full hour: a check at 10:00 that throws is retried on the
        // first tick at or after 11:00.
        DateTimeOffset? lastCheck = null;
        while (!ct.IsCancellationRequested)
        {
            var now = _clock.GetUtcNow();
            if (_settings.Current.UpdateAutoCheck
                && (lastCheck == null || now - lastCheck >= CheckInterval))
            {
                lastCheck = now;
                // Only cancellation of the service token ends the loop; any other exception,
                // including a cancellation from inside, is logged and the loop goes on.
                try { await CheckOnceAsync(ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (Exception ex)
                {
                    _log.LogInformation(ex, "Own-server update check failed; next try in an hour");
                }
            }
            // Runs every tick even with auto-check off; TryInstallCoreAsync requires auto-check
            // only for the silent path.
            try { await TryInstallAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Quiet installation deferred");
            }
            try { await Task.Delay(Tick, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    internal async Task CheckOnceAsync(CancellationToken ct)
    {
        var decision = await _updater.CheckAsync(_currentVersion(), OwnServerUpdateIdentity.InstallId(_settings), ct).ConfigureAwait(false);
        // When the server offers no update, the feed fetched by CheckAsync is evaluated again for
        // a rollback; with no feed kept, the decision stays as it is.
        if (decision.Status != OwnUpdateStatus.Available)
        {
            if (_updater.LastFeed is { } last)
                decision = OwnServerUpdatePolicy.EvaluateRollback(last, _currentVersion(), _updater.UpdateOrigin);
        }

        if (decision.Status is OwnUpdateStatus.Available or OwnUpdateStatus.Rollback)
        {
            // Never clear the offer for a recording: the row keeps its last value.
            if (!_busy.IsRecording)
            {
                // A new identity is downloaded and verified now, so a later quiet install has it
                // ready.
                if (_downloaded != QuietWindowPolicy.Identity(decision))
                {
                    // An identity already rejected must not be downloaded and verified again.
                    var rejected = _guard?.Load().RejectedRelease == OwnUpdateRelease.Key(decision);
                    // A rejected release also skips the offer and the announcement.
                    if (rejected) return;
                    // Tied to shutdown AND to the recording start.
                    using var transfer = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // Cancels the linked transfer as soon as the busy state reports a recording,
                    // while the service token still cancels it on shutdown.
                    void OnBusy(object? o, EventArgs a)
                    {
                        if (_busy.IsRecording) transfer.Cancel();
                    }
                    _busy.Changed += OnBusy;
                    try
                    {
                        // Checked after subscribing, so a recording that starts between the two is
                        // caught either here or by the handler.
                        if (_busy.IsRecording) return;
                        await _updater.DownloadVerifiedAsync(decision, transfer.Token, true).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return; }
                    catch (InvalidDataException ex) when (UpdateVerification.IsFailure(ex))
                    {
                        Reject(decision, decision.Status == OwnUpdateStatus.Rollback, ex);
                        return;
                    }
                    finally { _busy.Changed -= OnBusy; }
                    // Set only after a successful download; a cancelled or rejected transfer
                    // returns first and leaves the old identity.
                    _downloaded = QuietWindowPolicy.Identity(decision);
                }
                _offers?.Set(decision);
                // QuietFirstSeenAt changes only with the identity, so it keeps the time this
                // release was first seen, which CanInstall later receives as firstSeen.
                _guard?.Update(state => state.QuietIdentity == QuietWindowPolicy.Identity(decision)
                    ? state
                    : state with
                    {
                        QuietIdentity = QuietWindowPolicy.Identity(decision),
                        QuietFirstSeenAt = _clock.GetUtcNow(),
                        QuietIsRollback = decision.Status == OwnUpdateStatus.Rollback,
                    });

                // Announce durably, at most once per release.
                var now = _clock.GetUtcNow();
                // A version the user declined is passed to IsDue along with the stored
                // announcement.
                string? declined = null;
                try
                {
                    // An unreadable guard is logged and the decision falls back to the in-memory
                    // values.
                    if (_guard?.Load() is { } acked)
                    {
                        declined = acked.DeclinedVersion;
                        // The ??= fills only empty fields, so after a restart the stored key
                        // prevents announcing the same release again.
                        _announcedKey ??= acked.AnnouncedKey;
                        _announcedAt ??= acked.AnnouncedAt;
                    }
                }
                catch (Exception ex)
                {
                    _log.LogDebug(ex, "Update guard state unreadable");
                }
                if (OwnUpdateAnnouncePolicy.IsDue(decision, _announcedKey, _announcedAt, now, declined))
                {
                    var key = OwnUpdateAnnouncePolicy.Key(decision);
                    // Set in memory before saving, so even if saving fails this process does not
                    // announce the release twice.
                    _announcedKey = key;
                    _announcedAt = now;
                    try
                    {
                        _guard?.Update(state => state with
                        {
                            AnnouncedKey = key,
                            AnnouncedAt = now
                        });
                    }
                    catch (Exception ex)
                    {
                        _log.LogDebug(ex, "Announced update not saved");
                    }
                    // Fire-and-forget: the check does not wait for the user's response to the
                    // toast.
                    _ = _toast.ShowInteractiveAsync(
                        OwnUpdateToasts.Available(decision, now));
                }
            }
        }
        else
        {
            // With neither an update nor a rollback, the offer is cleared.
            _offers?.Set(null);
        }
    }

    /// <summary>Backoff for the next quiet-install retry: doubling, bounded.</summary>
    internal static TimeSpan NextRetryDelay(TimeSpan? previous)
    {
        // Doubles from two minutes and stops at the ceiling: null gives 2, then 4, 8, 16, 32, and
        // 64 is capped to 60 minutes, which then repeats.
        if (previous is not { } last) return FirstRetryDelay;
        var doubled = last + last;
        return doubled < MaxRetryDelay ? doubled : MaxRetryDelay;
    }

    /// <summary>
    /// Any change in consent, paused download or quiet candidate yields a new key, so the new work
    /// runs at once instead of waiting out an older backoff.
    /// </summary>
    private static string AttemptKey(UpdateGuardState s)
        => $"{s.ConsentedRollbackVersion}|{s.ConsentedIdentity}|{s.PausedDownloadIdentity}|{s.QuietIdentity}";

    internal async Task TryInstallAsync(CancellationToken ct)
    {
        // A recording or its processing blocks every install path before the guard is even read.
        if (_launcher is null || _guard is null || QuietWindowPolicy.IsBusy(_busy)) return;
        var state = _guard.Load();
        var attempt = AttemptKey(state);
        // The backoff holds back only the attempt that failed; a different key is tried at once.
        if (_retryKey == attempt && _clock.GetUtcNow() < _retryAt) return;
        try
        {
            // A consented rollback takes priority over updates and quiet candidates.
            if (state.ConsentedRollbackVersion is { } target)
                await TryConsentedRollbackAsync(target, state, ct).ConfigureAwait(false);
            else
                await TryInstallCoreAsync(state, ct).ConfigureAwait(false);
            // Any non-throwing pass, including one that returned without installing, clears the
            // backoff.
            _retryKey = null;
            _retryDelay = null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Rethrown so ExecuteAsync ends its loop instead of scheduling a retry.
            throw;
        }
        catch (Exception ex)
        {
            // The same key keeps doubling; a new key starts again at FirstRetryDelay. Example: two
            // failures of one key wait 2 and then 4 minutes, while a failure of a new key waits 2.
            var delay = NextRetryDelay(_retryKey == attempt ? _retryDelay : null);
            _retryKey = attempt;
            _retryDelay = delay;
            _retryAt = _clock.GetUtcNow() + delay;
            _log.LogWarning(ex, "Update installation failed; next try in {Delay}", delay);
        }
    }

    private async Task TryInstallCoreAsync(UpdateGuardState state, CancellationToken ct)
    {
        if (_launcher is null || _guard is null) return;
        // Three modes: consented install, ask (a paused download without consent, which is only
        // offered), and quiet (neither).
        var consented = state.ConsentedIdentity is not null;
        var ask = !consented && state.PausedDownloadIdentity is not null;
        if (!consented && !ask)
        {
            // The quiet mode needs silent install, auto-check and a quiet-window probe all
            // enabled.
            if (!_settings.Current.SilentUpdateInstall || _quiet is null
                || !_settings.Current.UpdateAutoCheck) return;
            // A quiet rollback needs only the current quiet window; a quiet update also needs its
            // first-seen time, which the check stored.
            if (state.QuietIsRollback)
            {
                if (!QuietWindowPolicy.CanRollback(_quiet.IdleFor, _quiet.IsLocked,
                    QuietWindowPolicy.IsBusy(_busy), true)) return;
            }
            else if (state.QuietFirstSeenAt is not { } firstSeen
                || !QuietWindowPolicy.CanInstall(firstSeen, _clock.GetUtcNow(), _quiet.IdleFor,
                    _quiet.IsLocked, QuietWindowPolicy.IsBusy(_busy),
                    declined: false, true)) return;
        }

        // Every transfer is cancelled the moment recording or its processing starts.
        using var transfer = new WorkloadStop(_busy, ct);

        // A zero timeout makes this non-blocking: while another flow holds the gate, this tick
        // skips. The return comes before the try, so the gate is released only when it was taken.
        if (!await _updater.FlowGate.WaitAsync(0, ct).ConfigureAwait(false)) return;
        try
        {
            OwnUpdateDecision decision;
            try
            {
                // A fresh feed is fetched under the transfer token, so a starting recording
                // cancels it.
                var feed = await _updater.GetFeedAsync(transfer.Token).ConfigureAwait(false);
                // Rollback is evaluated first and wins over any update in the same feed.
                decision = OwnServerUpdatePolicy.EvaluateRollback(feed, _currentVersion(),
                    _updater.UpdateOrigin);
                if (decision.Status != OwnUpdateStatus.Rollback)
                    decision = OwnServerUpdatePolicy.Evaluate(feed, _currentVersion(),
                        OwnServerUpdateIdentity.InstallId(_settings), _updater.UpdateOrigin);
            }
            catch (OperationCanceledException) when (transfer.Stopped && !ct.IsCancellationRequested)
            {
                _log.LogInformation("Update download paused: a recording or its processing started");
                return;
            }
            if (decision.Status is not (OwnUpdateStatus.Available or OwnUpdateStatus.Rollback))
                return;
            var identity = QuietWindowPolicy.Identity(decision);
            var rollback = decision.Status == OwnUpdateStatus.Rollback;
            // Each mode compares the feed's release to the identity it stored.
            var expected = consented ? state.ConsentedIdentity
                : ask ? state.PausedDownloadIdentity : state.QuietIdentity;
            // A fresher paused identity drops the stale one so it is not
            // silently installed later.
            if (ask && expected != identity)
            {
                // Cleared only if still the stale value, so a newer paused identity written
                // meanwhile is kept.
                _guard.Update(s => s.PausedDownloadIdentity == expected
                    ? s with { PausedDownloadIdentity = null } : s);
                return;
            }
            // The quiet mode also skips a version the user declined, and a recording blocks all
            // modes.
            if (expected != identity
                || (!consented && !ask && state.DeclinedVersion == decision.Version)
                || QuietWindowPolicy.IsBusy(_busy)) return;
            if (state.RejectedRelease == OwnUpdateRelease.Key(decision)) return;
            string installer;
            try
            {
                installer = await _updater.DownloadVerifiedAsync(decision, transfer.Token).ConfigureAwait(false);
            }
            catch (InvalidDataException ex) when (UpdateVerification.IsFailure(ex))
            {
                Reject(decision, rollback, ex); return;
            }
            // The verified installer stays open until the method ends, covering the launch; null
            // means it failed verification, which rejects the release without an exception.
            using var held = await OwnServerUpdater.OpenVerifiedAsync(
                installer, decision.Version, decision.Sha256, transfer.Token, _updater.PublicKey).ConfigureAwait(false);
            if (held is null)
            {
                Reject(decision, rollback, null); return;
            }
            // Keep the running copy before the update replaces it, so a later
            // rollback has a local installer with a verified identity.
            var keep = await _updater.EnsureCopyOfRunningAsync(_currentVersion(), transfer.Token).ConfigureAwait(false);
            // The last gate before a silent install: a recording that started
            // meanwhile must retract this attempt before anything is launched.
            if (QuietWindowPolicy.IsBusy(_busy)) return;
            // Ask mode never installs: it publishes the offer, drops the pause and shows a toast
            // whose Cause carries the identity.
            if (ask)
            {
                _offers?.Set(decision);
                _guard.Update(s => s.PausedDownloadIdentity == identity
                    ? s with { PausedDownloadIdentity = null } : s);
                var now = _clock.GetUtcNow();
                _ = _toast.ShowInteractiveAsync(
                    OwnUpdateToasts.Available(decision, now) with
                    { Cause = "update:ready:" + identity });
                return;
            }
            // The guard is updated before launching, so crash-loop tracking is already in place
            // when the new version starts.
            if (rollback)
            {
                _guard.Update(s => UpdateCrashLoopGuard.OnRollbackStarted(
                    s, _currentVersion(), decision.Version));
            }
            else
            {
                // Tracking records the kept running copy as the way back and clears the consent,
                // so the update is not launched again.
                _guard.Update(s => UpdateCrashLoopGuard.BeginTracking(
                    s, decision.Version, keep?.Version, keep?.InstallerPath) with
                {
                    PendingInstalledFrom = _currentVersion(),
                    ConsentedIdentity = null
                });
            }
            try
            {
                // The launch kind follows consent and direction: consented or quiet, update or
                // rollback.
                await _launcher.LaunchAndExitAsync(installer, consented
                    ? (rollback ? InstallerLaunchKind.ConsentedRollback : InstallerLaunchKind.Consented)
                    : (rollback ? InstallerLaunchKind.QuietRollback : InstallerLaunchKind.Quiet)).ConfigureAwait(false);
            }
            catch
            {
                // The installer did not start: restore the pre-attempt state.
                _guard.Update(_ => state);
                // Rethrown so TryInstallAsync schedules a retry with backoff.
                throw;
            }
        }
        catch (OperationCanceledException) when (transfer.Stopped && !ct.IsCancellationRequested)
        {
            // A stop caused by the workload is logged as a pause, not a failure, and clears the
            // backoff.
            _log.LogInformation("Update download paused: a recording or its processing started");
        }
        finally { _updater.FlowGate.Release(); }
    }

    /// <summary>
    /// The user aimed at a specific target: install it only while it is still
    /// the chosen rollback, otherwise drop the consent.
    /// </summary>
    private async Task TryConsentedRollbackAsync(string target, UpdateGuardState original,
        CancellationToken ct)
    {
        // Same preconditions as the other path: launcher, guard and no recording.
        if (_launcher is null || _guard is null
            || QuietWindowPolicy.IsBusy(_busy)) return;
        using var transfer = new WorkloadStop(_busy, ct);
        // Shares the flow gate with updates, so only one transfer or install runs at a time.
        if (!await _updater.FlowGate.WaitAsync(0, ct).ConfigureAwait(false)) return;
        try
        {
            var token = transfer.Token;
            var feed = await _updater.GetFeedAsync(token).ConfigureAwait(false);
            var remote = OwnServerUpdatePolicy.EvaluateRollback(feed, _currentVersion(), _updater.UpdateOrigin);
            // Picks the rollback target from local copies and the remote offer, with the feed's
            // blocked list as an input.
            var choice = OwnRollbackPolicy.Choose(_currentVersion(), _updater.LocalCopies(),
                feed.Blocked, remote);
            // A choice other than the consented target drops the consent instead of installing
            // something else.
            if (choice.Version != target)
            {
                _guard.Update(state => state with { ConsentedRollbackVersion = null });
                return;
            }
            string installer;
            string expectedHash;
            OwnUpdateDecision release;
            // A local copy is used without a download, with its stored hash as the expected value.
            if (choice.Local is { } local)
            {
                installer = local.InstallerPath;
                expectedHash = local.Sha256;
                release = new OwnUpdateDecision(OwnUpdateStatus.Rollback, local.Version, null,
                    local.Sha256, false, null, null);
            }
            else if (choice.Remote is { } offered)
            {
                // Without a local copy, the remote offer is downloaded as a rollback.
                release = offered;
                try
                {
                    installer = await _updater.DownloadVerifiedAsync(offered, token,
                        kind: OwnDownloadKind.Rollback).ConfigureAwait(false);
                }
                catch (InvalidDataException ex) when (UpdateVerification.IsFailure(ex))
                {
                    Reject(offered, true, ex); return;
                }
                expectedHash = offered.Sha256;
            }
            else return;
            using var held = await OwnServerUpdater.OpenVerifiedAsync(
                installer, release.Version, expectedHash, token, _updater.PublicKey).ConfigureAwait(false);
            if (held is null)
            {
                // A failed check rejects the release as a rollback, which also clears the
                // consented target.
                Reject(release, true, null); return;
            }
            // A recording may have started while the installer was read.
            if (QuietWindowPolicy.IsBusy(_busy)) return;
            // The rollback is recorded before launching.
            _guard.Update(state => UpdateCrashLoopGuard.OnRollbackStarted(
                state, _currentVersion(), target));
            try { await _launcher.LaunchAndExitAsync(installer, InstallerLaunchKind.ConsentedRollback).ConfigureAwait(false); }
            catch
            {
                // If the installer does not start, the whole pre-attempt state is written back and
                // the error goes to the backoff.
                _guard.Update(_ => original);
                throw;
            }
        }
        catch (OperationCanceledException) when (transfer.Stopped && !ct.IsCancellationRequested)
        {
            _log.LogInformation("Rollback download paused: a recording or its processing started");
        }
        finally { _updater.FlowGate.Release(); }
    }

    /// <summary>
    /// A downloaded file failed its verification. The release is remembered so it
    /// is neither installed nor downloaded again, and the user told what happened.
    /// </summary>
    private void Reject(OwnUpdateDecision release, bool rollback, Exception? ex)
    {
        // The key marks the release as rejected, while the identity matches the consent and pause
        // fields that refer to it.
        var key = OwnUpdateRelease.Key(release);
        var identity = QuietWindowPolicy.Identity(release);
        // The toast is shown only for a release not rejected before.
        var fresh = true;
        try
        {
            // Clear pause and consent for THIS release.
            _guard?.Update(s =>
            {
                // Compared against the stored state inside the update; when the guard is missing
                // or the update throws, fresh stays true and the toast is shown.
                fresh = s.RejectedRelease != key;
                return s with
                {
                    RejectedRelease = key,
                    ConsentedIdentity = s.ConsentedIdentity == identity ? null : s.ConsentedIdentity,
                    PausedDownloadIdentity = s.PausedDownloadIdentity == identity ? null : s.PausedDownloadIdentity,
                    ConsentedRollbackVersion = rollback ? null : s.ConsentedRollbackVersion,
                };
            });
        }
        catch (Exception guardEx)
        {
            _log.LogWarning(guardEx, "Rejected update not saved");
        }
        _log.LogWarning(ex, "Installer of {Version} failed verification; not installed, not downloaded again",
            release.Version);
        // One warning toast per newly rejected release; a repeat rejection only logs.
        if (fresh)
            _ = _toast.ShowAsync(
                OwnUpdateToasts.Rejected(release.Version ?? "", rollback));
    }

    /// <summary>
    /// At startup, shows a one-time notice when the app runs after a rollback.
    /// </summary>
    internal void AnnounceRollbackIfAny()
    {
        if (_guard is null) return;
        try
        {
            var current = _currentVersion();
            string? version = null;
            // TakeRollbackNotice returns the new state and any version to report; the version is
            // captured through the closure.
            _guard.Update(state =>
            {
                (state, version) = UpdateCrashLoopGuard.TakeRollbackNotice(state, current);
                return state;
            });
            // No notice pending: nothing is logged or shown.
            if (version is null) return;
            _log.LogWarning("Started after a rollback to {Version}", version);
            _ = _toast.ShowAsync(OwnUpdateToasts.RolledBack(version));
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Rollback notice skipped");
        }
    }
}
