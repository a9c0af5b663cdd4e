/*
 * Runs one delivery round over the pending transcript queue. Each claimed row passes, in order,
 * through a recall check, an origin check and the per-session attempt cap before it is sent. The
 * send's outcome then decides the row's fate: it is acknowledged, dead-lettered, rescheduled with
 * backoff, or held together with every row after it. Toasts gathered during the round are shown as
 * one batch when the round ends, even when it ends by an exception. The other-server toast flag
 * and the set of unreadable-cancellation warnings live on the instance, so both carry over from
 * round to round.
 */
using Ralsavex.Core.Detection;
using Ralsavex.Core.Diagnostics;
using Ralsavex.Core.Notifications;
using Ralsavex.Core.Server;
using Ralsavex.Core.Storage;
using Ralsavex.Core.Updates;
using Ralsavex.Core.Recovery;
using Microsoft.Extensions.Logging;

namespace Ralsavex.Core.Polling;

/// <summary>
/// One drain round: pending transcript uploads are handled one by one.
/// The queue claims the rows, and each is sent as a plain re-send through
/// <see cref="IServerClient"/>. Success removes the row; transient
/// failures back off and keep it; a final server refusal moves the entry
/// into the dead letters when a delivery ledger is wired; an entry that
/// reached the per-session attempt cap is deferred until the next restart.
/// Licence inactivity stops the whole round and holds every remaining
/// row without spending an attempt; the same goes for a device that is
/// not paired, a credential store that cannot be read, or a maintenance
/// hold.
/// </summary>
public sealed class PendingTranscriptDrain : IPendingTranscriptDrain
{
    /// <summary>
    /// Row state lives in the queue. Claiming, acknowledging, holding, deferring and requeueing all
    /// go through it, and the drain keeps no row state beyond one round's claimed list.
    /// </summary>
    private readonly IPendingTranscriptQueue _queue;
    private readonly IServerClient _server;
    private readonly IToastNotificationService _toast;
    private readonly IClock _clock;
    /// <summary>
    /// Checked once before claiming. During the round it is told of each success and of each
    /// licence refusal, so its hold and retry time follow what the server answered.
    /// </summary>
    private readonly ILicenseGate _license;
    private readonly ILogger<PendingTranscriptDrain> _log;
    /// <summary>
    /// Optional. When present, a success is recorded here instead of through a plain queue
    /// acknowledgement, and a final refusal becomes a dead letter. When null, a final refusal falls
    /// through to the generic retry path and is requeued with backoff.
    /// </summary>
    private readonly ITranscriptDeliveryLedger? _ledger;

    /// <summary>
    /// Optional. When null, the origin gate is skipped, every row is sent, and every failure at the
    /// attempt cap counts toward the diagnostics.
    /// </summary>
    private readonly IServerEndpointProvider? _endpoint;
    /// <summary>
    /// Set by either the round-start count or the per-entry origin hold. It is cleared only at
    /// round start, only when the queue exposes the origin scope and reports zero held rows.
    /// </summary>
    private bool _originHoldNotified;
    /// <summary>
    /// Optional. When null, both the recall gate and the marker write are switched off.
    /// </summary>
    private readonly ISettingsStore? _settings;
    private readonly IRecordingsOwnershipStore? _ownership;

    /// <summary>
    /// Recall gate seam (tests only): the folder layer's verdict about one
    /// job. Default <see cref="RecordingCancellation.CheckJob"/> in
    /// production.
    /// </summary>

    internal Func<string, Guid, JobCancellationState> CancellationCheck { get; init; }
        = RecordingCancellation.CheckJob;

    /// <summary>
    /// Jobs whose cancellation state could not be read and that were
    /// already warned about: the hold itself repeats every round, only
    /// the log warning fires the first time.
    /// </summary>
    private readonly HashSet<Guid> _cancellationUnknownWarned = new();

    /// <summary>
    /// The last four dependencies default to null. Each missing one switches off, respectively,
    /// the dead letters, the origin gate, the recall gate together with the marker write, and the
    /// ownership of the uploaded marker.
    /// </summary>
    public PendingTranscriptDrain(
        IPendingTranscriptQueue queue,
        IServerClient server,
        IToastNotificationService toast,
        IClock clock,
        ILicenseGate license,
        ILogger<PendingTranscriptDrain> log,
        ITranscriptDeliveryLedger? ledger = null,
        IServerEndpointProvider? endpoint = null,
        ISettingsStore? settings = null,
        IRecordingsOwnershipStore? ownership = null)
    {
        _queue = queue;
        _server = server;
        _toast = toast;
        _clock = clock;
        _license = license;
        _log = log;
        _ledger = ledger;
        _endpoint = endpoint;
        _settings = settings;
        _ownership = ownership;
    }

    public async Task DrainAsync(CancellationToken cancellationToken)
    {
        // While a self-update runs, the round is skipped; the next poll
        // tries again.
        using var activity = UpdateMaintenanceGate.TryEnterActivity();
        // The using keeps the acquired activity until the method returns, including the finally
        // block that shows the batch.
        if (activity is null)
        {
            return;
        }

        // Licence held: the queue stays untouched and nothing is spent
        // while the gate says no.
        if (_license.IsHolding)
        {
            _log.LogDebug("PendingTranscriptDrain: skipped — server licence inactive until {Until:u}", _license.RetryNotBefore);
            return;
        }

        // Origin scope: rows of a server this client no longer points at
        // stay untouched; the toast fires once per stretch, not per poll
        // (the flag drops when the count is zero again).
        if (_queue is IServerOriginScope originScope)
        {
            // The count only decides the toast; the rows themselves are handled by the per-entry
            // origin gate below.
            var other = await originScope.CountHeldForOtherServersAsync(cancellationToken).ConfigureAwait(false);
            if (other > 0 && !_originHoldNotified)
            {
                _originHoldNotified = true;
                // Shown directly rather than batched, because it fires before anything is claimed.
                // It is not awaited and gets no token, so a cancelled round still shows it.
                _ = _toast.ShowAsync(ToastTemplates.OtherServerHeld(), CancellationToken.None);
            }
            if (other == 0)
            {
                _originHoldNotified = false;
            }
        }

        // An empty claim ends the round here, and nothing is shown.
        var entries = await _queue.ClaimForDrainAsync(cancellationToken).ConfigureAwait(false);
        if (entries.Count == 0)
        {
            return;
        }

        _log.LogInformation("PendingTranscriptDrain: draining {Count} entries", entries.Count);

        // Collected over the whole round, shown as one batch at the end so
        // per-entry toasts do not flood the screen.
        var results = new List<ToastMessage>();

        try
        {
        // Exceptions from the loop, cancellation included, still pass through the finally block,
        // so toasts collected before the failure are shown.
        await DrainEntriesAsync(entries, results, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            if (results.Count > 0)
            {
                // All toasts are queued inside one batch scope. No ShowAsync call is awaited and
                // none gets the round's token, so the round neither waits for their display nor
                // cancels it.
                using (_toast.BeginBatch())
                {
                    foreach (var message in results)
                    {
                        _ = _toast.ShowAsync(message, CancellationToken.None);
                    }
                }
            }
        }
    }

    private async Task DrainEntriesAsync(IReadOnlyList<PendingTranscriptEntry> entries, List<ToastMessage> results, CancellationToken cancellationToken)
    {
        // Index-based so that the licence and pairing holds can pass the current position to
        // HoldRestAsync, covering this entry and all later ones.
        for (var index = 0; index < entries.Count; index++)
        {
            var entry = entries[index];

            // Recall gate: the user may have removed the recording while
            // this row waited; checked per entry so a recall takes effect
            // on the next one even mid-round.
            if (await HoldCancellationAsync(entry, cancellationToken).ConfigureAwait(false))
            {
                continue;
            }

            // Origin gate: a row of another server (or without an origin)
            // is held, not sent. Checked per entry, so a switch during the
            // round takes effect on the next one.
            if (_endpoint is not null
                && (entry.ServerUrl is null
                    || ServerOrigin.Normalize(entry.ServerUrl) != ServerOrigin.Current(_endpoint)))
            {
                // Held as of now with no attempt spent. Unlike the round-start toast, this one
                // goes into the round's batch.
                await _queue.HoldAsync(entry.JobId, _clock.UtcNow, cancellationToken).ConfigureAwait(false);
                if (!_originHoldNotified)
                {
                    _originHoldNotified = true;
                    results.Add(ToastTemplates.OtherServerHeld());
                }
                continue;
            }

            // Checked after this entry's gates and before its send, so a cancelled round stops
            // before the next upload.
            cancellationToken.ThrowIfCancellationRequested();
            // A stored count of 10 or more means the row is not sent. It gets a give-up toast and
            // is deferred until the next restart.
            if (entry.RetryCount >= 10)
            {
                _log.LogWarning("PendingTranscriptDrain: job {JobId} parked after {Count} attempts this session — kept, will be retried after a restart", entry.JobId, entry.RetryCount);
                results.Add(ToastTemplates.UploadGivenUp(entry.JobId));
                await _queue.DeferUntilRestartAsync(entry.JobId, cancellationToken).ConfigureAwait(false);
                continue;
            }

            try
            {
                // The row's own address when it has one; a null origin
                // lets the client resolve the target.
                var sourceServerUrl = entry.ServerUrl;
                // With the row's own address, the overload that takes it is used; a null address
                // selects the overload without one.
                var response = sourceServerUrl is not null
                    ? await _server.SendTranscriptAsync(entry.Request, sourceServerUrl, cancellationToken).ConfigureAwait(false)
                    : await _server.SendTranscriptAsync(entry.Request, cancellationToken).ConfigureAwait(false);

                // A recall that landed while the upload was in flight
                // wins over the just-returned transcript.
                if (await HoldCancellationAsync(entry, cancellationToken).ConfigureAwait(false))
                {
                    continue;
                }

                // With the delivery ledger, the returned transcript id is
                // recorded together with the row's removal; without it,
                // the row is only acknowledged.
                if (_ledger is not null)
                {
                    // The response's transcript id goes to the ledger here and, just below, into
                    // the recording's markers.
                    await _ledger.MarkDeliveredAsync(entry.JobId, response.TranscriptId, entry.ServerUrl, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await _queue.AckAsync(entry.JobId, cancellationToken).ConfigureAwait(false);
                }
                // Runs only after the row has been acknowledged or marked delivered.
                await MarkRecordingUploadedAsync(entry.JobId, response.TranscriptId).ConfigureAwait(false);

                results.Add(ToastTemplates.UploadedToServer(entry.JobId));
                _license.ReportActive();
                _log.LogInformation("PendingTranscriptDrain: job {JobId} drained, transcript_id={Id}", entry.JobId, response.TranscriptId);
            }
            catch (LicenseInactiveException ex)
            {
                // Whole round held: this entry and the ones after it keep
                // their retry count. ReportInactive decides whether this
                // stretch still needs its one notification.
                var notify = _license.ReportInactive(ex.RetryAfter);
                // Read after ReportInactive has taken the server's RetryAfter. If the gate still
                // has no retry time, the default wait from now is used.
                var until = _license.RetryNotBefore ?? _clock.UtcNow + LicenseInactive.DefaultWait;
                // Starts at the current index, so the refused entry is held too. For example, with
                // 5 entries refused at index 2, rows 2, 3 and 4 are held and the log reports 3.
                await HoldRestAsync(entries, index, until, cancellationToken).ConfigureAwait(false);
                if (notify)
                {
                    results.Add(ToastTemplates.LicenseInactive());
                }
                _log.LogWarning("PendingTranscriptDrain: server licence inactive — {Remaining} entr(ies) held until {Until:u}, no attempt spent", entries.Count - index, until);
                // Ends the loop; rows handled earlier in the round keep the outcomes they already
                // got.
                break;
            }
            catch (Exception ex) when (ex is UnauthorizedServerException or NotPairedException or CredentialStoreUnavailableException or ServerMaintenanceHoldException)
            {
                // The device has no usable credential (or the server is
                // in a maintenance hold): no reschedule and no attempt
                // spent; the rest of the round is held as of now and the
                // entries keep their retry count.
                await HoldRestAsync(entries, index, _clock.UtcNow, cancellationToken).ConfigureAwait(false);
                // The same message covers all four exception kinds, and the actual type name goes
                // into the log.
                _log.LogWarning("PendingTranscriptDrain: device not paired ({Error}) — {Remaining} entr(ies) kept for after the re-pairing, no attempt spent", ex.GetType().Name, entries.Count - index);
                break;
            }
            catch (ServerHttpException ex) when (_ledger is not null && TranscriptRetryPolicy.IsFinalRejection(ex))
            {
                // Final, non-retryable rejection: the row moves into the
                // ledger's dead letters with the server's own reason, and
                // the user is told that reason. A recall that landed while
                // the request was in flight wins over the rejection.
                if (await HoldCancellationAsync(entry, cancellationToken).ConfigureAwait(false))
                {
                    continue;
                }

                // Uses the server's detail when one was sent; otherwise "HTTP" followed by the
                // numeric status.
                var reason = ex.ServerDetail ?? $"HTTP {(int)ex.StatusCode}";
                // The moved flag is only logged; the refusal toast is added whatever its value.
                var moved = await _ledger.MoveToDeadLettersAsync(entry.JobId, (int)ex.StatusCode, reason, cancellationToken).ConfigureAwait(false);

                _log.LogError("PendingTranscriptDrain: job {JobId} refused by the server with {Status} ({Reason}) — kept as a dead letter (moved={Moved})", entry.JobId, (int)ex.StatusCode, reason, moved);
                // The toast gets the raw server detail, which may be null, not the fallback reason
                // built above.
                results.Add(ToastTemplates.UploadRefused(entry.JobId, ex.ServerDetail));
            }
            catch (Exception ex) when (!(ex is OperationCanceledException && cancellationToken.IsCancellationRequested))
            {
                // Recall gate again: a removal that landed during a failed
                // attempt gets no reschedule.
                if (await HoldCancellationAsync(entry, cancellationToken).ConfigureAwait(false))
                {
                    continue;
                }

                // The attempt number used for the log, the backoff and the diagnostics is the
                // stored count plus one. For example, a row with RetryCount 3 fails as attempt 4
                // and waits BackoffFor(4).
                var nextAttempt = entry.RetryCount + 1;
                if (nextAttempt >= 10)
                {
                    // Only rows of the current server count as stuck
                    // uploads in the diagnostics.
                    if (_endpoint is null || ServerOrigin.Normalize(entry.ServerUrl) == ServerOrigin.Current(_endpoint))
                    {
                        // Reached when this failure's attempt number is 10 or more, that is, when
                        // the stored count is 9 or higher.
                        DiagnosticsEvents.RecordError("upload_stuck", ex);
                    }
                }
                var nextAt = _clock.UtcNow + TranscriptRetryPolicy.BackoffFor(nextAttempt);
                _log.LogWarning(ex, "PendingTranscriptDrain: job {JobId} failed (attempt {Attempt}), next try at {Next:O}", entry.JobId, nextAttempt, nextAt);
                // The row is requeued by id at the computed time. This catch also receives any
                // failure of the queue or ledger calls inside the try, except the round's own
                // cancellation, which ends the round with no attempt spent.
                await _queue.RequeueByIdAsync(entry.JobId, nextAt, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Writes the server-assigned transcript id into the recording's
    /// markers via <see cref="QueuedMarkerDelivery"/>. A recording that
    /// cannot be written right now only logs a warning; the delivery
    /// itself stands.
    /// </summary>
    private async Task MarkRecordingUploadedAsync(Guid jobId, int transcriptId)
    {
        // No wiring (tests that construct the drain directly): the
        // round's other outcomes stand without the marker write.
        if (_settings is null)
        {
            return;
        }

        try
        {
            // The recordings folder is resolved from the current settings on every call, so a
            // folder change applies from the next delivery.
            await QueuedMarkerDelivery.MarkDeliveredAsync(RecordingsFolderPolicy.Resolve(_settings.Current), jobId, transcriptId, _log,
                _ownership).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            // Only these four exception kinds are absorbed; the warning records the kind and not
            // the message.
            _log.LogWarning("Job {JobId}: delivered; the recording's markers are updated on the next start ({Kind})", jobId, ex.GetType().Name);
        }
    }

    /// <summary>
    /// One entry's recall gate: asks the folder layer whether the job
    /// was removed. <see cref="JobCancellationState.NotCancelled"/> returns
    /// <c>false</c>; a removal holds the row for five minutes and returns
    /// <c>true</c> without spending an attempt. An unreadable verdict
    /// (<see cref="JobCancellationState.Unknown"/>) holds the row as of
    /// now and returns <c>true</c>, with a once-per-job warning in the log.
    /// </summary>
    private async Task<bool> HoldCancellationAsync(PendingTranscriptEntry entry, CancellationToken ct)
    {
        // No wiring (tests constructing the drain directly without
        // settings): the gate stays out.
        if (_settings is null)
        {
            return false;
        }

        JobCancellationState state;
        string? unknownFailure = null;
        try
        {
            // Goes through the seam property, so a test can supply the verdict. The folder is
            // resolved from the current settings for every entry.
            state = CancellationCheck(RecordingsFolderPolicy.Resolve(_settings.Current), entry.JobId);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            // A read failure becomes Unknown and keeps the exception's type name for the warning.
            // When the check itself returns Unknown, the name stays null and the log uses a
            // generic text.
            state = JobCancellationState.Unknown;
            unknownFailure = ex.GetType().Name;
        }

        if (state == JobCancellationState.NotCancelled)
        {
            return false;
        }

        if (state == JobCancellationState.Cancelled)
        {
            // A removed recording is held for five minutes from now, not dropped, so the gate asks
            // about it again on a later round.
            await _queue.HoldAsync(entry.JobId, _clock.UtcNow.AddMinutes(5), ct).ConfigureAwait(false);
            return true;
        }

        // Warn once per session and job: every pass re-reads the
        // recording, and the log must not grow once per round.
        bool firstReport;
        // Updated under a lock. The set belongs to the drain instance and persists across rounds.
        lock (_cancellationUnknownWarned)
        {
            // HashSet.Add returns false for a job already in the set, so only a job's first
            // unknown verdict writes a warning.
            firstReport = _cancellationUnknownWarned.Add(entry.JobId);
        }

        if (firstReport)
        {
            _log.LogWarning("PendingTranscriptDrain: job {JobId} skipped — its cancellation could not be read ({Kind}); kept, retried next round", entry.JobId, unknownFailure ?? "unreadable folder or marker");
        }
        else
        {
            _log.LogDebug("PendingTranscriptDrain: job {JobId} still skipped — cancellation unreadable", entry.JobId);
        }

        // Unlike a removal, an unreadable verdict holds only as of now, so the next round reads it
        // again.
        await _queue.HoldAsync(entry.JobId, _clock.UtcNow, ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Holds every entry from <paramref name="from"/> on until
    /// <paramref name="until"/> — shared by the licence hold and the
    /// pairing hold.
    /// </summary>
    private async Task HoldRestAsync(IReadOnlyList<PendingTranscriptEntry> entries, int from, DateTimeOffset until, CancellationToken cancellationToken)
    {
        // Holds one row at a time in list order, all with the same end time. A start equal to the
        // count holds nothing.
        var rest = from;
        while (rest < entries.Count)
        {
            await _queue.HoldAsync(entries[rest].JobId, until, cancellationToken).ConfigureAwait(false);
            rest++;
        }
    }
}
