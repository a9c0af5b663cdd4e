/*
 * Runs one update cycle against the own update server: check the manifest, download and verify the
 * installer, ask for consent, then arm crash-loop protection and hand off to the installer.
 * FlowGate lets only one cycle run at a time. While a recording or its processing runs, nothing is
 * downloaded; consent is asked instead and stored in the guard state under the release's identity.
 * Work that begins during a download cancels it through WorkloadStop and leaves a paused marker.
 * Each exit path returns an UpdateCheckResult, and only the caller's own cancellation is rethrown.
 */
using Ralsavex.Core.App;
using Ralsavex.Core.Diagnostics;
using Ralsavex.Core.Errors;
using Ralsavex.Core.Pipeline;
using Ralsavex.Core.Settings;
using Ralsavex.Core.Storage;
using Ralsavex.Core.Updates;
using Microsoft.Extensions.Logging;

namespace Ralsavex.App.Lifecycle;

/// <summary>Update checker for the own update server: manifest check, verified download, consent,
/// and the installer handoff.</summary>
public sealed class OwnServerUpdateChecker : IUpdateChecker
{
    private readonly OwnServerUpdater _updater;
    private readonly ISettingsStore _settings;
    private readonly IMeetingCoordinator _meeting;
    private readonly IConfirmationDialog _dialog;
    private readonly IUpdateInstallerLauncher _launcher;
    /// <summary>
    /// Used only to read the running version.
    /// </summary>
    private readonly VelopackUpdateChecker _version = new(null);
    private readonly ILogger<OwnServerUpdateChecker> _log;
    /// <summary>
    /// The offer state and guard store are optional; every access goes through ?., so without them
    /// offers and guard updates are skipped.
    /// </summary>
    private readonly UpdateOfferState? _offers;
    private readonly UpdateGuardStore? _guard;
    private readonly IBusyState _busy;

    public OwnServerUpdateChecker(
        OwnServerUpdater updater,
        ISettingsStore settings,
        IMeetingCoordinator meeting,
        IConfirmationDialog dialog,
        IUpdateInstallerLauncher launcher,
        ILogger<OwnServerUpdateChecker> log,
        UpdateOfferState? offers = null,
        UpdateGuardStore? guard = null,
        IBusyState? busy = null)
    {
        _updater = updater;
        _settings = settings;
        _meeting = meeting;
        _dialog = dialog;
        _launcher = launcher;
        _log = log;
        _offers = offers;
        _guard = guard;
        // Without a busy signal the app counts as never busy, so work never pauses or cancels a
        // download.
        _busy = busy ?? IdleBusyState.Instance;
    }

    public string CurrentVersion => _version.CurrentVersion;

    /// <summary>Ralsavex is recording or otherwise busy right now: a confirmed install waits for it.</summary>
    private bool Recording => _meeting.State.Mode == CoordinatorMode.Recording || QuietWindowPolicy.IsBusy(_busy);

    /// <summary>A recording or its processing run: no download starts then, only consent is asked.</summary>
    private bool RecordingOrProcessing =>
        _meeting.State.Mode == CoordinatorMode.Recording || _busy.IsRecording || _busy.IsProcessing;

    /// <summary>Applies a guard-state change; a failed save is logged, not thrown.</summary>
    private void UpdateGuard(Func<UpdateGuardState, UpdateGuardState> change)
    {
        try
        {
            _guard?.Update(change);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Update guard state not saved");
        }
    }

    private UpdateCheckResult PausedByWork(OwnUpdateDecision decision)
    {
        var identity = QuietWindowPolicy.Identity(decision);
        var result = new UpdateCheckResult(
            UpdateCheckOutcome.PausedForWork, decision.Version, null, decision.Mandatory, decision.Notes);
        // If consent was already given for this same identity, the tuple expression switches the
        // result to WaitingForRecording and returns the state unchanged. Otherwise the identity is
        // saved as the paused download. For example, consent to identity X followed by a pause of
        // X gives WaitingForRecording; a pause of Y saves PausedDownloadIdentity = Y.
        UpdateGuard(state => state.ConsentedIdentity == identity
            ? (result = result with { Outcome = UpdateCheckOutcome.WaitingForRecording }, state).state
            : state with { PausedDownloadIdentity = identity });
        // A mandatory update pauses like any other.
        _log.LogInformation("Update {Version} download paused: a recording or its processing started", decision.Version);
        return result;
    }

    private UpdateCheckResult ConsentForLater(OwnUpdateDecision decision)
    {
        var result = new UpdateCheckResult(
            UpdateCheckOutcome.Offered, decision.Version, null, decision.Mandatory, decision.Notes);
        // A refusal is fine and silent: the next check re-asks.
        if (!_dialog.Confirm(OwnUpdateTexts.DialogTitle(decision), OwnUpdateTexts.DialogText(decision)))
        {
            return result;
        }

        // Consent is bound to the release's identity: a manifest that changes the stakes after an offer
        // never inherits it.
        UpdateGuard(state => state with { ConsentedIdentity = QuietWindowPolicy.Identity(decision) });
        _log.LogInformation(
            "Update {Version} agreed to during a recording or its processing; downloaded and installed once Ralsavex is idle",
            decision.Version);
        return result with { Outcome = UpdateCheckOutcome.WaitingForRecording };
    }

    public async Task<UpdateCheckResult> CheckAndStageAsync(CancellationToken ct = default)
    {
        // A zero timeout makes this a try-acquire: a second cycle that starts while one runs gets
        // InProgress at once instead of queuing. The finally releases the gate only after a
        // successful acquire.
        if (!await _updater.FlowGate.WaitAsync(0, ct).ConfigureAwait(true))
        {
            return new UpdateCheckResult(UpdateCheckOutcome.InProgress, null, null, false);
        }

        try
        {
            return await CheckAndStageCoreAsync(ct).ConfigureAwait(true);
        }
        finally
        {
            _updater.FlowGate.Release();
        }
    }

    private async Task<UpdateCheckResult> CheckAndStageCoreAsync(CancellationToken ct)
    {
        OwnUpdateDecision decision;
        try
        {
            decision = await _updater.CheckAsync(CurrentVersion, OwnServerUpdateIdentity.InstallId(_settings), ct).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Own-server update check failed");
            return new UpdateCheckResult(UpdateCheckOutcome.Failed, null, UserFacing.Describe(ex));
        }

        if (decision.Status is not OwnUpdateStatus.DownloadAndInstall)
        {
            // Any status other than DownloadAndInstall withdraws a previously published offer
            // before the switch below returns.
            _offers?.Set(null);
        }

        switch (decision.Status)
        {
            case OwnUpdateStatus.NoUpdates or OwnUpdateStatus.Applied:
                return new UpdateCheckResult(UpdateCheckOutcome.UpToDate, CurrentVersion);

            case OwnUpdateStatus.Skipped or OwnUpdateStatus.RollbackActive:
                // A remote/local safety kill never looks like a working update to the user.
                return new UpdateCheckResult(UpdateCheckOutcome.NotYetOffered, decision.Version);

            case OwnUpdateStatus.Latest:
                return new UpdateCheckResult(UpdateCheckOutcome.ManualOnly, decision.Version);
        }

        // Clears any paused marker or rejected release: this check leads to a download, a consent request
        // or an installer re-check.
        UpdateGuard(state => state.RejectedRelease is null && state.PausedDownloadIdentity is null
            ? state
            : state with { RejectedRelease = null, PausedDownloadIdentity = null });

        // Nothing has been downloaded yet: while a recording or its processing runs, only ask for consent.
        if (RecordingOrProcessing)
        {
            return ConsentForLater(decision);
        }

        // Watches the recording and processing signal for the whole download: work beginning mid-download
        // cancels it.
        using var workloadStop = new WorkloadStop(_busy, ct);
        string? verified;
        try
        {
            verified = await _updater.DownloadVerifiedAsync(
                decision, workloadStop.Token, true).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (workloadStop.Stopped && !ct.IsCancellationRequested)
        {
            // Workload (recording or its processing): not a failure, no banner — the offer stays
            // applicable and the next quiet window re-checks it.
            return PausedByWork(decision);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Only a verification failure rejects this release by key. Network and I/O failures
            // leave it open to be retried at the next check.
            if (UpdateVerification.IsFailure(ex))
            {
                UpdateGuard(state => state with { RejectedRelease = OwnUpdateRelease.Key(decision) });
            }

            DiagnosticsEvents.RecordError("update_failed", ex);
            _log.LogWarning(ex, "Own-server update download failed");
            return new UpdateCheckResult(UpdateCheckOutcome.Failed, decision.Version, UserFacing.Describe(ex), decision.Mandatory, decision.Notes);
        }

        // The offer is published only after the installer has been downloaded and verified.
        _offers?.Set(decision);

        // Keep the running version's own setup .exe next to the downloaded update's, before the crash-loop
        // guard is armed, so the guard can record its path as the way back. Failures are logged and
        // swallowed: the update itself is still good, just unprotected for one cycle.
        LocalInstallerCopy? keep = null;
        try
        {
            // Shares the workload token with the download, so work that starts here pauses the
            // cycle the same way.
            keep = await _updater.EnsureCopyOfRunningAsync(CurrentVersion, workloadStop.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (workloadStop.Stopped && !ct.IsCancellationRequested)
        {
            return PausedByWork(decision);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Keeping the running version's installer failed");
        }

        var asOffered = new UpdateCheckResult(
            UpdateCheckOutcome.ReadyToInstall, decision.Version, null, decision.Mandatory, decision.Notes);

        // Declined: the update stays offered.
        if (!_dialog.Confirm(OwnUpdateTexts.DialogTitle(decision), OwnUpdateTexts.DialogText(decision)))
        {
            return asOffered;
        }

        // A confirmed download that is only waiting for the current work keeps consent — bound to this
        // release's identity: a manifest that changes the stakes is not covered by this click.
        if (Recording)
        {
            UpdateGuard(state => state with { ConsentedIdentity = QuietWindowPolicy.Identity(decision) });
            return asOffered with { Outcome = UpdateCheckOutcome.WaitingForRecording };
        }

        // Re-check the manifest before committing a restart: a release that changed or was withdrawn under
        // the dialog is not installed; the download is kept.
        OwnUpdateDecision idleDecision;
        try
        {
            idleDecision = await _updater.CheckAsync(CurrentVersion, OwnServerUpdateIdentity.InstallId(_settings), ct).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Own-server update re-check failed");
            return asOffered with { Outcome = UpdateCheckOutcome.Failed, Error = UserFacing.Describe(ex) };
        }

        // Both the identity and the status must still match. A withdrawn release or a changed one
        // returns InstallerChanged and keeps the download.
        if (QuietWindowPolicy.Identity(idleDecision) != QuietWindowPolicy.Identity(decision) ||
            idleDecision.Status != OwnUpdateStatus.DownloadAndInstall)
        {
            return asOffered with { Outcome = UpdateCheckOutcome.InstallerChanged };
        }

        // Re-open and re-verify the downloaded installer immediately before launch; no stream means its
        // bytes changed after the download.
        FileStream? bound;
        try
        {
            bound = await OwnServerUpdater.OpenVerifiedAsync(
                verified!, decision.Version, decision.Sha256, ct, _updater.PublicKey).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Update installer {Version} could not be read for its check; not started", decision.Version);
            return asOffered with { Outcome = UpdateCheckOutcome.Failed, Error = UserFacing.Describe(ex) };
        }

        // The verified stream stays open across the launch.
        using (bound)
        {
            if (bound == null)
            {
                _log.LogWarning("Update installer {Version} changed after its download; not started", decision.Version);
                return asOffered with { Outcome = UpdateCheckOutcome.InstallerChanged };
            }

            UpdateGuardState? before = null;
            try
            {
                // Arm crash-loop protection for this release and remember the prior state so a launch
                // that does not happen can restore it.
                before = _guard?.Load();
                // Arms tracking for the new version with the kept installer's version and path.
                // When no copy was kept, both are passed as null.
                _guard?.Update(state => UpdateCrashLoopGuard.BeginTracking(state, decision.Version, keep?.Version, keep?.InstallerPath) with
                {
                    // Recorded before the launch: the installer may report back before the next line runs.
                    PendingInstalledFrom = CurrentVersion,

                    // Consent is spent by this install.
                    ConsentedIdentity = null
                });
                if (keep == null)
                {
                    _log.LogWarning(
                        "Installing {Version} without a kept installer of {Current}: no automatic way back",
                        decision.Version, CurrentVersion);
                }
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Crash-loop guard could not record the update");
            }

            _log.LogWarning("Installer {Version} verified (sha256 ok), launching", decision.Version);
            try
            {
                // On success the launcher is expected to end this process, so the Installing
                // result below is reached only if it returns.
                await _launcher.LaunchAndExitAsync(verified!, InstallerLaunchKind.OwnServer).ConfigureAwait(true);
            }
            catch (RecordingInProgressException)
            {
                // A recording started: restore the prior guard state, keep consent for this release and
                // retry on a later quiet cycle.
                if (before != null)
                {
                    try
                    {
                        // Restores the earlier state but gives consent back for this release, so
                        // the next quiet cycle can install without asking again.
                        _guard?.Update(_ => before! with { ConsentedIdentity = QuietWindowPolicy.Identity(decision) });
                    }
                    catch
                    {
                        // Best effort: no installer started.
                    }
                }

                return asOffered with { Outcome = UpdateCheckOutcome.WaitingForRecording };
            }
            catch (Exception ex)
            {
                DiagnosticsEvents.RecordError("update_failed", ex);
                _log.LogError(ex, "Update installer {Version} could not be started", decision.Version);
                if (before != null)
                {
                    try
                    {
                        // The failure case restores the earlier state as it was, so consent is not
                        // given back here.
                        _guard?.Update(_ => before!);
                    }
                    catch
                    {
                        // Best effort: no installer started.
                    }
                }

                return asOffered with { Outcome = UpdateCheckOutcome.Failed, Error = UserFacing.Describe(ex) };
            }
        }

        return asOffered with { Outcome = UpdateCheckOutcome.Installing };
    }
}
