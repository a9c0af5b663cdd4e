using System.Text.Json;
using Ralsavex.Core.Server;
using Dapper;
using Microsoft.Data.Sqlite;
using Serilog;

namespace Ralsavex.Core.Storage;

/// Durable, exactly-once-ish delivery queue for completed recordings (SQLite).
/// Rows move pending → in-flight (claimed by the drain) → deleted on ack,
/// bumped retry_count on transient failure, or pending_transcripts → dead_letters
/// on a permanent failure. Every public method opens ONE connection and closes it
/// before returning; SQLite serializes writers.
///
/// Origin binding: every enqueued row records the server ORIGIN it was captured
/// for. The drain only claims rows of the active origin (re-read per call).
/// Rows of any other origin are HELD (never flushed to a foreign server, never
/// deleted). Legacy rows (NULL origin) are adopted to the current origin only
/// on the first scope initialization, or explicitly via AdoptUnknownServerOriginAsync.
public sealed class SqlitePendingTranscriptQueue : IPendingTranscriptQueue, ITranscriptDeliveryLedger, IServerOriginScope
{
    private readonly ISqliteConnectionFactory _connectionFactory;
    // Source of the active origin; null = unfiltered.
    private readonly IServerEndpointProvider? _endpoint;
    public event EventHandler? DeadLettersChanged;
    public string? LegacyServerUrl { get; private set; }

    // Cutoff recorded at the first scope initialization; null when unreadable.
    public DateTimeOffset? LegacyFilesBeforeUtc { get; private set; }

    private const string LegacyOriginKey = "legacy_server_origin";

    // Dead-letter reason for rows whose request_json cannot be read.
    public const string UnreadableRowReason = "corrupt_request_json";

    // Current origin for row creation/claims. Null = unfiltered (no endpoint);
    // "" = fail closed (no valid origin). Re-read per call, so a switch takes
    // effect on the next enqueue/claim.
    private string? ActiveOrigin => _endpoint is null ? null : ServerOrigin.Current(_endpoint) ?? "";

    public SqlitePendingTranscriptQueue(ISqliteConnectionFactory connectionFactory, IServerEndpointProvider? endpoint = null)
    {
        _connectionFactory = connectionFactory;
        _endpoint = endpoint;
    }

    public Task EnqueueAsync(Guid jobId, TranscriptRequest request)
        => EnqueueAsync(jobId, request, ActiveOrigin);

    public async Task EnqueueAsync(Guid jobId, TranscriptRequest request, string? serverUrl)
    {
        var origin = ServerOrigin.Normalize(serverUrl);
        var requestJson = JsonSerializer.Serialize(request, ServerClientJson.Options);
        var enqueuedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        await using var conn = await _connectionFactory.OpenConnectionAsync(CancellationToken.None).ConfigureAwait(false);
        // INSERT ... WHERE NOT EXISTS makes a repeat enqueue of the same job a no-op. The first
        // stored request and origin win, and a later call never overwrites them.
        await conn.ExecuteAsync(Cmd("""
            INSERT INTO pending_transcripts (job_id, request_json, enqueued_at, retry_count, server_url)
            SELECT @JobId, @RequestJson, @EnqueuedAt, 0, @Origin
            WHERE NOT EXISTS (SELECT 1 FROM pending_transcripts WHERE job_id = @JobId)
            """, new { JobId = jobId.ToString(), RequestJson = requestJson, EnqueuedAt = enqueuedAt, Origin = origin }, CancellationToken.None)).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<PendingTranscriptEntry>> DequeueAllAsync(CancellationToken cancellationToken)
    {
        await using var conn = await _connectionFactory.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);
        var raw = (await conn.QueryAsync<RawRow>(CmdTx(
            "SELECT id, job_id, request_json, enqueued_at, retry_count, server_url FROM pending_transcripts WHERE (@Origin IS NULL OR server_url = @Origin) ORDER BY enqueued_at, id",
            new { Origin = ActiveOrigin }, tx, cancellationToken)).ConfigureAwait(false)).AsList();
        // This SELECT does not read next_attempt_at, so entries returned from DequeueAllAsync
        // carry the Unix epoch (0) as their next attempt time.
        var (entries, poisonIds) = DeserializeRowsLenient(raw);
        var quarantine = await QuarantineUnreadableRowsAsync(conn, tx, poisonIds, cancellationToken).ConfigureAwait(false);
        var readableIds = entries.Select(e => e.Id).ToArray();
        if (readableIds.Length > 0)
        {
            var deleted = await conn.ExecuteAsync(CmdTx("DELETE FROM pending_transcripts WHERE id IN @Ids", new { Ids = readableIds }, tx, cancellationToken)).ConfigureAwait(false);
            // A mismatch means the set changed between SELECT and DELETE. Rolling back keeps both
            // the rows and any quarantine moves in place, so nothing is handed out without being
            // removed, or removed without being handed out.
            if (deleted != readableIds.Length)
            {
                tx.Rollback();
                throw new InvalidOperationException(
                    $"DequeueAllAsync consistency failure: selected {readableIds.Length} rows but deleted {deleted}. Transaction rolled back.");
            }
        }
        tx.Commit();
        ReportQuarantine("DequeueAllAsync", quarantine);
        return entries;
    }

    // Re-serializes the (possibly mutated) request, bumps retry_count and
    // releases the claim; re-inserts the row if it is gone.
    public async Task RequeueAsync(PendingTranscriptEntry entry, CancellationToken cancellationToken)
    {
        var requestJson = JsonSerializer.Serialize(entry.Request, ServerClientJson.Options);
        var enqueuedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        await using var conn = await _connectionFactory.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // RetryCount is computed from the caller's copy, not the stored value. Example: an entry
        // read with retry_count 2 is written back as 3, even if the row changed meanwhile.
        var args = new { JobId = entry.JobId.ToString(), RequestJson = requestJson, EnqueuedAt = enqueuedAt, RetryCount = entry.RetryCount + 1, Origin = ServerOrigin.Normalize(entry.ServerUrl) };
        var updated = await conn.ExecuteAsync(Cmd(
            """
            UPDATE pending_transcripts
            SET request_json = @RequestJson, retry_count = @RetryCount, in_flight = 0
            WHERE job_id = @JobId
            """, args, cancellationToken)).ConfigureAwait(false);
        // No row was updated, for example because it was already deleted by DequeueAllAsync. The
        // entry is then re-inserted with a fresh enqueued_at, which places it behind older rows in
        // claim order. An existing row keeps its original enqueued_at and next_attempt_at.
        if (updated <= 0)
        {
            await conn.ExecuteAsync(Cmd(
                "INSERT INTO pending_transcripts (job_id, request_json, enqueued_at, retry_count, server_url) "
                + "VALUES (@JobId, @RequestJson, @EnqueuedAt, @RetryCount, @Origin)", args, cancellationToken)).ConfigureAwait(false);
        }
    }

    public async Task<int> CountAsync(CancellationToken cancellationToken)
    {
        await using var conn = await _connectionFactory.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        return await conn.ExecuteScalarAsync<int>(Cmd("SELECT COUNT(*) FROM pending_transcripts", default, cancellationToken)).ConfigureAwait(false);
    }

    // Claims only rows with `in_flight = 0 AND deferred = 0 AND next_attempt_at <= @Now`
    // — rows backing off or awaiting restart (deferred = 1) are excluded, so a
    // persistently-failing row can't be claimed and released in a hot loop.
    public async Task<IReadOnlyList<PendingTranscriptEntry>> ClaimForDrainAsync(CancellationToken cancellationToken)
    {
        await using var conn = await _connectionFactory.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var tx = await conn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, cancellationToken).ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var claimOrigin = ActiveOrigin;
        // Reading and marking happen in one serializable transaction, so two concurrent drains
        // cannot both mark the same row. Only the rows marked by this claim are returned.
        // The origin filter keeps rows of another origin out of this drain.
        var raw = (await conn.QueryAsync<RawRow>(new CommandDefinition(
            "SELECT id, job_id, request_json, enqueued_at, retry_count, next_attempt_at, server_url "
            + "FROM pending_transcripts WHERE in_flight = 0 AND deferred = 0 AND next_attempt_at <= @Now "
            + "AND (@Origin IS NULL OR server_url = @Origin) ORDER BY enqueued_at, id", new { Now = now, Origin = claimOrigin }, tx, cancellationToken: cancellationToken)).ConfigureAwait(false)).AsList();
        if (raw.Count > 0)
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE pending_transcripts SET in_flight = 1 WHERE id IN @Ids", new { Ids = raw.Select(r => r.id).ToArray() }, tx, cancellationToken: cancellationToken)).ConfigureAwait(false);
        // Unreadable rows are removed from (or parked in) the claim inside the same transaction.
        // They never reach the caller and are not claimed again in a loop.
        var (entries, poisonIds) = DeserializeRowsLenient(raw);
        var quarantine = await QuarantineUnreadableRowsAsync(conn, tx, poisonIds, cancellationToken).ConfigureAwait(false);
        // The quarantine is reported only after commit. Log lines and the DeadLettersChanged event
        // then describe a state that actually persisted.
        await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
        ReportQuarantine("ClaimForDrainAsync", quarantine);
        return entries;
    }

    public async Task AckAsync(Guid jobId, CancellationToken cancellationToken)
    {
        await using var conn = await _connectionFactory.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await conn.ExecuteAsync(Cmd(
            "DELETE FROM pending_transcripts WHERE job_id = @JobId", new { JobId = jobId.ToString() }, cancellationToken)).ConfigureAwait(false);
    }

    public async Task RequeueByIdAsync(Guid jobId, DateTimeOffset nextAttemptAt, CancellationToken cancellationToken)
    {
        await using var conn = await _connectionFactory.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // The increment here happens in SQL, unlike RequeueAsync. Concurrent calls each add one to
        // the stored count.
        await conn.ExecuteAsync(Cmd(
            "UPDATE pending_transcripts SET in_flight = 0, retry_count = retry_count + 1, next_attempt_at = @Next WHERE job_id = @JobId",
            new { JobId = jobId.ToString(), Next = nextAttemptAt.ToUnixTimeSeconds() }, cancellationToken)).ConfigureAwait(false);
    }

    public async Task DeferUntilRestartAsync(Guid jobId, CancellationToken cancellationToken)
    {
        await using var conn = await _connectionFactory.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await conn.ExecuteAsync(Cmd(
            "UPDATE pending_transcripts SET in_flight = 0, deferred = 1 WHERE job_id = @JobId", new { JobId = jobId.ToString() }, cancellationToken)).ConfigureAwait(false);
    }

    public async Task HoldAsync(Guid jobId, DateTimeOffset until, CancellationToken cancellationToken)
    {
        await using var conn = await _connectionFactory.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // This only moves next_attempt_at and leaves retry_count untouched, so a hold does not
        // count as a failed attempt.
        await conn.ExecuteAsync(Cmd(
            "UPDATE pending_transcripts SET in_flight = 0, next_attempt_at = @Until WHERE job_id = @JobId",
            new { JobId = jobId.ToString(), Until = until.ToUnixTimeSeconds() }, cancellationToken)).ConfigureAwait(false);
    }

    // Startup recovery: rows left in flight by a killed process (and rows
    // deferred until restart) re-enter claim immediately. Backoff state is
    // deliberately cleared as well.
    public async Task ResetInFlightAsync(CancellationToken cancellationToken)
    {
        await using var conn = await _connectionFactory.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // This touches every row of every origin. Deferred rows, including quarantine rows parked
        // by a failed move, become claimable again on each restart.
        await conn.ExecuteAsync(Cmd(
            "UPDATE pending_transcripts SET in_flight = 0, deferred = 0, next_attempt_at = 0, retry_count = 0", default, cancellationToken)).ConfigureAwait(false);
    }

    public Task MarkDeliveredAsync(Guid jobId, int transcriptId, CancellationToken cancellationToken)
        => MarkDeliveredAsync(jobId, transcriptId, ActiveOrigin, cancellationToken);

    public async Task MarkDeliveredAsync(Guid jobId, int transcriptId, string? serverUrl, CancellationToken cancellationToken)
    {
        await using var conn = await _connectionFactory.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var tx = await conn.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // Preserve the row's OWN origin in the ledger (it may deliver while a
        // different origin is active); fall back to the given origin.
        var rowOrigin = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT server_url FROM pending_transcripts WHERE job_id = @JobId LIMIT 1",
            new { JobId = jobId.ToString() }, tx, cancellationToken: cancellationToken)).ConfigureAwait(false);
        var args = new { JobId = jobId.ToString(), TranscriptId = transcriptId, Now = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Origin = rowOrigin ?? ServerOrigin.Normalize(serverUrl) };
        await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM pending_transcripts WHERE job_id = @JobId", args, tx, cancellationToken: cancellationToken)).ConfigureAwait(false);
        // A successful delivery supersedes an earlier corrupt-request quarantine
        // of the same job: the parked raw text should no longer surface it.
        await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM dead_letters WHERE (job_id = @JobId OR job_id LIKE @Suffixed) AND reason = @Corrupt",
            new { JobId = jobId.ToString(), Suffixed = jobId.ToString() + "#%", Corrupt = UnreadableRowReason }, tx, cancellationToken: cancellationToken)).ConfigureAwait(false);
        // INSERT OR REPLACE keeps one ledger row per job. A second delivery of the same job
        // overwrites the transcript id and timestamp.
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT OR REPLACE INTO delivered_transcripts (job_id, transcript_id, delivered_at, server_url) "
            + "VALUES (@JobId, @TranscriptId, @Now, @Origin)", args, tx, cancellationToken: cancellationToken)).ConfigureAwait(false);
        await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> MoveToDeadLettersAsync(Guid jobId, int? httpStatus, string reason, CancellationToken cancellationToken)
    {
        await using var conn = await _connectionFactory.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var tx = await conn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, cancellationToken).ConfigureAwait(false);
        var args = new { JobId = jobId.ToString(), Status = httpStatus, Reason = reason, Now = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
        // INSERT OR REPLACE overwrites an older dead letter of the same job. If no pending row
        // exists, nothing is inserted, the DELETE is a no-op, the result is false, and no event
        // fires.
        var moved = await conn.ExecuteAsync(new CommandDefinition(
            "INSERT OR REPLACE INTO dead_letters (job_id, request_json, http_status, reason, dead_at, server_url) "
            + "SELECT job_id, request_json, @Status, @Reason, @Now, server_url "
            + "FROM pending_transcripts WHERE job_id = @JobId LIMIT 1", args, tx, cancellationToken: cancellationToken)).ConfigureAwait(false);
        await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM pending_transcripts WHERE job_id = @JobId", args, tx, cancellationToken: cancellationToken)).ConfigureAwait(false);
        await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
        if (moved > 0)
            DeadLettersChanged?.Invoke(this, EventArgs.Empty);
        return moved > 0;
    }

    public async Task<int> CountDeadLettersAsync(CancellationToken cancellationToken)
    {
        await using var conn = await _connectionFactory.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        return await conn.ExecuteScalarAsync<int>(Cmd("SELECT COUNT(*) FROM dead_letters", default, cancellationToken)).ConfigureAwait(false);
    }

    public async Task<int> RetryDeadLettersAsync(CancellationToken cancellationToken)
    {
        var retryOrigin = ActiveOrigin;
        await using var conn = await _connectionFactory.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var tx = await conn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, cancellationToken).ConfigureAwait(false);
        // The count covers all matching dead letters. This includes those whose job is already
        // pending and therefore not re-inserted, so the return value can exceed the number of rows
        // actually queued.
        var count = await conn.ExecuteScalarAsync<int>(CmdTx("SELECT COUNT(*) FROM dead_letters WHERE (@Origin IS NULL OR server_url = @Origin)", new { Origin = retryOrigin }, tx, cancellationToken)).ConfigureAwait(false);
        // NOT EXISTS skips jobs already pending, so a retry never creates a second row for one job
        // id. Suffixed "<job>#<id>" dead letters come back under that suffixed id.
        await conn.ExecuteAsync(CmdTx(
            "INSERT INTO pending_transcripts (job_id, request_json, enqueued_at, retry_count, server_url) "
            + "SELECT d.job_id, d.request_json, @Now, 0, d.server_url FROM dead_letters d "
            + "WHERE (@Origin IS NULL OR d.server_url = @Origin) AND NOT EXISTS (SELECT 1 FROM pending_transcripts p WHERE p.job_id = d.job_id)",
            new { Now = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Origin = retryOrigin }, tx, cancellationToken)).ConfigureAwait(false);
        // A corrupt-request dead letter is only removed once its exact raw text
        // is back in the queue, so the raw evidence is never lost.
        await conn.ExecuteAsync(CmdTx(
            "DELETE FROM dead_letters WHERE (@Origin IS NULL OR server_url = @Origin) AND (reason <> @Corrupt OR EXISTS (SELECT 1 FROM pending_transcripts p WHERE p.job_id = dead_letters.job_id AND p.request_json = dead_letters.request_json))",
            new { Origin = retryOrigin, Corrupt = UnreadableRowReason }, tx, cancellationToken)).ConfigureAwait(false);
        await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
        if (count > 0)
            DeadLettersChanged?.Invoke(this, EventArgs.Empty);
        return count;
    }

    public async Task<TranscriptJobLookup> LookupAsync(Guid jobId, CancellationToken cancellationToken)
    {
        await using var conn = await _connectionFactory.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var args = new { JobId = jobId.ToString() };
        // Precedence is pending, then dead letter, then delivered. A job still queued reports
        // Pending even if a ledger row exists.
        var pending = await conn.ExecuteScalarAsync<int>(Cmd("SELECT COUNT(*) FROM pending_transcripts WHERE job_id = @JobId", args, cancellationToken)).ConfigureAwait(false);
        if (pending > 0)
            return new TranscriptJobLookup(TranscriptJobState.Pending, null);
        // Corrupt-request quarantine rows do not count as a dead-lettered job.
        var dead = await conn.ExecuteScalarAsync<int>(Cmd("SELECT COUNT(*) FROM dead_letters WHERE job_id = @JobId AND reason <> @Corrupt", new { JobId = jobId.ToString(), Corrupt = UnreadableRowReason }, cancellationToken)).ConfigureAwait(false);
        if (dead > 0)
            return new TranscriptJobLookup(TranscriptJobState.DeadLetter, null);
        var transcriptId = await conn.ExecuteScalarAsync<long?>(Cmd("SELECT transcript_id FROM delivered_transcripts WHERE job_id = @JobId", args, cancellationToken)).ConfigureAwait(false);
        return transcriptId is { } id
            ? new TranscriptJobLookup(TranscriptJobState.Delivered, (int)id)
            : new TranscriptJobLookup(TranscriptJobState.Unknown, null);
    }

    // Tri-state: the recorded marker is the only evidence of when delivery
    // tracking started; a missing or unparseable value is unknown → null.
    public async Task<DateTimeOffset?> DeliveryTrackingSinceAsync(CancellationToken cancellationToken)
    {
        await using var conn = await _connectionFactory.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var raw = await conn.ExecuteScalarAsync<string?>(Cmd(
            "SELECT value FROM queue_meta WHERE key = @Key", new { Key = "delivery_tracking_since" }, cancellationToken)).ConfigureAwait(false);
        // The stored value is parsed with the invariant culture, matching how
        // InitializeServerScopeAsync writes its marker values.
        return long.TryParse(raw, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var since)
            ? DateTimeOffset.FromUnixTimeSeconds(since)
            : null;
    }

    // Startup hook. In one transaction it records the immutable legacy cutoff,
    // records the active origin (or an empty marker) once, adopts NULL-origin
    // rows on the first run, and reads back the persisted values.
    public async Task InitializeServerScopeAsync(string? serverUrl, CancellationToken cancellationToken)
    {
        await using var conn = await _connectionFactory.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var tx = await conn.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // "fresh" has to be read before the INSERT OR IGNORE below creates the key. Otherwise
        // NULL-origin rows would never be adopted on the first run.
        var fresh = (await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT COUNT(*) FROM queue_meta WHERE key = @Key", new { Key = LegacyOriginKey }, tx, cancellationToken: cancellationToken)).ConfigureAwait(false)) == 0;
        const string cutoffKey = "legacy_server_origin_before";
        // INSERT OR IGNORE makes the cutoff write-once: later startups read back the first run's
        // timestamp.
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT OR IGNORE INTO queue_meta(key, value) VALUES(@Key, @Value)",
            new { Key = cutoffKey, Value = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture) },
            tx, cancellationToken: cancellationToken)).ConfigureAwait(false);
        var cutoffRaw = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value FROM queue_meta WHERE key = @Key", new { Key = cutoffKey }, tx, cancellationToken: cancellationToken)).ConfigureAwait(false);
        // One second is added because the stored value has whole-second resolution. Example: a
        // stored 1000 yields a cutoff of 1001, so anything stamped within second 1000 still falls
        // before it. This parse uses the current culture, unlike DeliveryTrackingSinceAsync.
        LegacyFilesBeforeUtc = long.TryParse(cutoffRaw, out var cutoff)
            ? DateTimeOffset.FromUnixTimeSeconds(cutoff + 1)
            : null;
        // An empty marker is written when there is no valid origin. The key then exists, so a
        // later start is no longer "fresh" and will not adopt automatically.
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT OR IGNORE INTO queue_meta(key, value) VALUES(@Key, @Origin)",
            new { Key = LegacyOriginKey, Origin = ServerOrigin.Normalize(serverUrl) ?? "" }, tx, cancellationToken: cancellationToken)).ConfigureAwait(false);
        var str = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value FROM queue_meta WHERE key = @Key", new { Key = LegacyOriginKey }, tx, cancellationToken: cancellationToken)).ConfigureAwait(false);
        LegacyServerUrl = str;
        // The persisted value is normalized again on read. Adoption below runs only when that
        // yields a non-null origin.
        LegacyServerUrl = ServerOrigin.Normalize(LegacyServerUrl);
        // Adoption happens only on the first run. After that, NULL-origin rows wait for
        // AdoptUnknownServerOriginAsync.
        if (fresh && LegacyServerUrl is not null)
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE pending_transcripts SET server_url = @Origin WHERE server_url IS NULL;"
                + "UPDATE dead_letters SET server_url = @Origin WHERE server_url IS NULL;"
                + "UPDATE delivered_transcripts SET server_url = @Origin WHERE server_url IS NULL;",
                new { Origin = LegacyServerUrl }, tx, cancellationToken: cancellationToken)).ConfigureAwait(false);
        await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<int> CountHeldForOtherServersAsync(CancellationToken cancellationToken)
    {
        if (_endpoint is null) return 0;
        await using var conn = await _connectionFactory.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // NULL-origin rows count as held, since no claim filter for a concrete origin matches
        // them.
        return await conn.ExecuteScalarAsync<int>(Cmd(
            "SELECT COUNT(*) FROM pending_transcripts WHERE server_url IS NULL OR server_url != @Origin",
            new { Origin = ActiveOrigin }, cancellationToken)).ConfigureAwait(false);
    }

    public async Task<int> CountUnknownServerOriginAsync(CancellationToken cancellationToken)
    {
        await using var conn = await _connectionFactory.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // delivered_transcripts is not counted here and is not adopted by
        // AdoptUnknownServerOriginAsync below, only by the first-run adoption.
        return await conn.ExecuteScalarAsync<int>(Cmd(
            "SELECT (SELECT COUNT(*) FROM pending_transcripts WHERE server_url IS NULL) "
            + "+ (SELECT COUNT(*) FROM dead_letters WHERE server_url IS NULL)", default, cancellationToken)).ConfigureAwait(false);
    }

    public Task<int> AdoptUnknownServerOriginAsync(CancellationToken cancellationToken)
        => AdoptUnknownServerOriginAsync(ServerOrigin.Current(_endpoint!)
            ?? throw new InvalidOperationException("No valid active server origin."), cancellationToken);

    public async Task<int> AdoptUnknownServerOriginAsync(string? serverUrl, CancellationToken cancellationToken)
    {
        var origin = ServerOrigin.Normalize(serverUrl) ?? throw new InvalidOperationException("No valid active server origin.");
        await using var conn = await _connectionFactory.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // The result is the total number of rows changed across both statements.
        return await conn.ExecuteAsync(Cmd(
            "UPDATE pending_transcripts SET server_url = @Origin WHERE server_url IS NULL;"
            + "UPDATE dead_letters SET server_url = @Origin WHERE server_url IS NULL;",
            new { Origin = origin }, cancellationToken)).ConfigureAwait(false);
    }

    // Unreadable-row quarantine. Runs INSIDE the caller's transaction, so the
    // move is atomic with the caller's SELECT; the caller reports the outcome
    // only after commit. Each row is copied into dead_letters with its raw
    // request_json (INSERT OR IGNORE) and then deleted. If a dead letter with
    // the same job id already exists, the copy gets a `<job>#<id>` identity.
    // If nothing was inserted, the row stays parked in the queue (deferred).
    private static async Task<QuarantineResult> QuarantineUnreadableRowsAsync(SqliteConnection conn, System.Data.IDbTransaction tx, IReadOnlyList<long> poisonIds, CancellationToken cancellationToken)
    {
        // Returning early avoids taking a timestamp and allocating lists for the common case with
        // no unreadable rows.
        if (poisonIds.Count == 0)
            return new([], []);
        var moved = new List<long>();
        var parked = new List<long>();
        var quarantinedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        foreach (var id in poisonIds)
        {
            var args = new { Id = id, Reason = UnreadableRowReason, Now = quarantinedAt };
            // The suffix "#<id>" uses the row's unique id, so a collision with an existing dead
            // letter becomes a distinct key. INSERT OR IGNORE still returns 0 if even that key
            // exists, and the row is then parked rather than lost.
            var quarantined = await conn.ExecuteAsync(CmdTx(
                """
                INSERT OR IGNORE INTO dead_letters (job_id, request_json, http_status, reason, dead_at, server_url)
                SELECT CASE WHEN EXISTS (SELECT 1 FROM dead_letters d WHERE d.job_id = p.job_id)
                            THEN p.job_id || '#' || p.id ELSE p.job_id END,
                       p.request_json, NULL, @Reason, @Now, p.server_url
                FROM pending_transcripts p WHERE p.id = @Id
                """, args, tx, cancellationToken)).ConfigureAwait(false);
            if (quarantined > 0)
            {
                await conn.ExecuteAsync(CmdTx(
                    "DELETE FROM pending_transcripts WHERE id = @Id", args, tx, cancellationToken)).ConfigureAwait(false);
                moved.Add(id);
            }
            else
            {
                // Parking sets deferred = 1, which keeps the row out of claims until
                // ResetInFlightAsync clears it on the next start.
                await conn.ExecuteAsync(CmdTx(
                    "UPDATE pending_transcripts SET in_flight = 0, deferred = 1 WHERE id = @Id", args, tx, cancellationToken)).ConfigureAwait(false);
                parked.Add(id);
            }
        }
        return new(moved, parked);
    }

    private readonly record struct QuarantineResult(IReadOnlyList<long> Moved, IReadOnlyList<long> Parked);

    // A throwing subscriber must not turn a completed claim/dequeue into a
    // failure — the rows are already committed.
    private void ReportQuarantine(string operation, QuarantineResult quarantine)
    {
        if (quarantine.Moved.Count > 0)
        {
            Log.Warning("{Operation}: {Count} unreadable pending_transcripts row(s) (ids={Ids}) moved to the dead letters with their raw text",
                operation, quarantine.Moved.Count, string.Join(",", quarantine.Moved));
            // The event is raised only when something actually moved. Parked rows change the
            // queue, not the dead letters.
            try { DeadLettersChanged?.Invoke(this, EventArgs.Empty); }
            catch (Exception ex) { Log.Warning(ex, "A DeadLettersChanged subscriber threw"); }
        }
        if (quarantine.Parked.Count > 0)
        {
            Log.Error("{Operation}: {Count} unreadable pending_transcripts row(s) (ids={Ids}) could not be moved to the dead letters — parked in the queue, not deleted",
                operation, quarantine.Parked.Count, string.Join(",", quarantine.Parked));
        }
    }

    // A legacy or corrupt request_json row must not break DequeueAllAsync or
    // ClaimForDrainAsync. Rows whose request cannot be deserialized (or is null)
    // or whose job_id is not a valid GUID are returned as poison ids for
    // QuarantineUnreadableRowsAsync instead of throwing.
    private static (IReadOnlyList<PendingTranscriptEntry> Entries, IReadOnlyList<long> PoisonIds) DeserializeRowsLenient(List<RawRow> rows)
    {
        var valid = new List<PendingTranscriptEntry>(rows.Count);
        var poisonIds = new List<long>();
        foreach (var row in rows)
        {
            TranscriptRequest? request;
            try
            {
                // Only JSON and unsupported-type errors are treated as poison. Any other exception
                // still propagates and aborts the caller's transaction.
                request = JsonSerializer.Deserialize<TranscriptRequest>(row.request_json, ServerClientJson.Options);
            }
            catch (Exception ex) when (ex is JsonException or NotSupportedException)
            {
                poisonIds.Add(row.id);
                continue;
            }
            if (request is null)
                poisonIds.Add(row.id);
            else if (!Guid.TryParse(row.job_id, out var jobId))
                poisonIds.Add(row.id);
            else
                valid.Add(new PendingTranscriptEntry(row.id, jobId, request, DateTimeOffset.FromUnixTimeSeconds(row.enqueued_at), row.retry_count, DateTimeOffset.FromUnixTimeSeconds(row.next_attempt_at), row.server_url));
        }
        return (valid, poisonIds);
    }

    // Every statement in this file names its columns explicitly, so
    // adding a column can never silently corrupt a mapping.
    private sealed class RawRow
    {
        public long id { get; init; }
        public string job_id { get; init; } = "";
        public string request_json { get; init; } = "";
        public long enqueued_at { get; init; }
        public int retry_count { get; init; }
        public long next_attempt_at { get; init; }
        public string? server_url { get; init; }
    }

    private static CommandDefinition Cmd(string sql, object? param, CancellationToken ct) => new(sql, param, cancellationToken: ct);

    /// <summary>
    /// Every statement inside a transaction must pass tx. Otherwise it would run outside the
    /// transaction on the same connection.
    /// </summary>
    private static CommandDefinition CmdTx(string sql, object? param, System.Data.IDbTransaction tx, CancellationToken ct) => new(sql, param, transaction: tx, cancellationToken: ct);
}
