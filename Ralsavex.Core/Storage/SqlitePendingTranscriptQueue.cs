/*
 * Stores transcript upload jobs in SQLite tables (pending_transcripts, dead_letters,
 * delivered_transcripts and queue_meta), opening a new connection through the factory for every
 * call. A job is added by EnqueueAsync and then leaves the queue in one of two ways:
 * DequeueAllAsync removes every readable row at once, or ClaimForDrainAsync marks rows in_flight.
 * A claimed job then leaves through AckAsync or MarkDeliveredAsync, returns through
 * RequeueByIdAsync, HoldAsync or DeferUntilRestartAsync, or moves aside through
 * MoveToDeadLettersAsync. Claims, dequeues and dead-letter retries are limited to the active
 * server origin, which comes from the optional endpoint provider. Rows whose JSON or job id can't
 * be parsed are copied into dead_letters with their raw text, in the same transaction as the read.
 * InitializeServerScopeAsync records a cutoff time and a legacy origin once, and on the first run
 * assigns that origin to rows that have none.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Dapper;
using Ralsavex.Core.Server;
using Microsoft.Data.Sqlite;
using Serilog;

namespace Ralsavex.Core.Storage;

/// <summary>
/// The endpoint parameter is optional. When it is null, every scoped query covers all origins and
/// CountHeldForOtherServersAsync returns 0.
/// </summary>
public sealed class SqlitePendingTranscriptQueue(
    ISqliteConnectionFactory connectionFactory,
    Server.IServerEndpointProvider? endpoint = null)
    : IPendingTranscriptQueue, ITranscriptDeliveryLedger, IServerOriginScope
{
    /// <summary>
    /// Raised after rows enter or leave dead_letters. Only ReportQuarantine catches and logs a
    /// subscriber's exception; the other sites invoke the event directly.
    /// </summary>
    public event EventHandler? DeadLettersChanged;

    // Without an endpoint every origin is in scope (null); with one, an unusable
    // endpoint scopes to "" so nothing from another server is touched.
    private string? ActiveOrigin
        => endpoint == null ? null : Server.ServerOrigin.Current(endpoint) ?? "";

    /// <summary>
    /// Tags the job with the origin active at the time of the call; without an endpoint that origin
    /// is null.
    /// </summary>
    public Task EnqueueAsync(Guid jobId, Server.TranscriptRequest request)
        => EnqueueAsync(jobId, request, ActiveOrigin);

    public async Task EnqueueAsync(Guid jobId, Server.TranscriptRequest request, string? serverUrl)
    {
        // The origin is normalized before it is stored, because the scoped queries match
        // server_url by exact equality.
        var origin = Server.ServerOrigin.Normalize(serverUrl);
        var requestJson = JsonSerializer.Serialize(request, Server.ServerClientJson.Options);
        // Unix seconds. The dequeue and claim queries order by enqueued_at, and the row id breaks
        // ties within the same second.
        var enqueuedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // Enqueue takes no token, so opening the connection and inserting cannot be cancelled.
        await using SqliteConnection conn = await connectionFactory.OpenConnectionAsync(CancellationToken.None);
        // The WHERE NOT EXISTS makes enqueue idempotent per job_id: a second call with the same
        // jobId leaves the first row, its request and its origin untouched and raises no error.
        await conn.ExecuteAsync(Cmd(
            """
            INSERT INTO pending_transcripts (job_id, request_json, enqueued_at, retry_count, server_url)
            SELECT @JobId, @RequestJson, @EnqueuedAt, 0, @Origin
            WHERE NOT EXISTS (SELECT 1 FROM pending_transcripts WHERE job_id = @JobId)
            """,
            new
            {
                JobId = jobId.ToString(),
                RequestJson = requestJson,
                EnqueuedAt = enqueuedAt,
                Origin = origin
            },
            CancellationToken.None));
    }

    /// <summary>
    /// Removes and returns every readable row in scope in one Serializable transaction, whatever
    /// its in_flight, deferred or next_attempt_at values are. Unreadable rows are quarantined in
    /// the same transaction.
    /// </summary>
    public async Task<IReadOnlyList<PendingTranscriptEntry>> DequeueAllAsync(CancellationToken cancellationToken)
    {
        await using SqliteConnection conn = await connectionFactory.OpenConnectionAsync(cancellationToken);
        // A row whose request_json can't be deserialized must not abort the whole batch:
        // it would throw before the DELETE ran and wedge the queue on restart. Skip it and
        // report the id back so the caller quarantines it instead of looping on the reader.
        // Serializable: the caller inserts these rows into the durable outbox and deletes
        // them — a row enqueued between a read and the DELETE below would otherwise be
        // removed here without ever reaching the outbox.
        await using SqliteTransaction tx = conn.BeginTransaction(IsolationLevel.Serializable);
        // next_attempt_at is not selected here, so RawRow keeps 0 and the returned entries carry
        // the Unix epoch as their next attempt time.
        List<RawRow> rows = (await conn.QueryAsync<RawRow>(CmdTx(
            "SELECT id, job_id, request_json, enqueued_at, retry_count, server_url FROM pending_transcripts WHERE (@Origin IS NULL OR server_url = @Origin) ORDER BY enqueued_at, id",
            new { Origin = ActiveOrigin },
            tx,
            cancellationToken)))
            .AsList();
        // Poison rows never appear in entries, so the DELETE below touches only rows that are
        // handed back to the caller.
        var (entries, poisonIds) = DeserializeRowsLenient(rows);
        // Moved poison rows are already deleted by this call. Rows that could not be moved stay in
        // pending_transcripts with deferred = 1.
        var quarantine = await QuarantineUnreadableRowsAsync(conn, tx, poisonIds, cancellationToken);
        var readable = entries.Select(e => e.Id).ToArray();
        if (readable.Length > 0)
        {
            // Dapper expands IN @Ids into one parameter per id; for example, three readable rows
            // become IN (@Ids1,@Ids2,@Ids3).
            var deleted = await conn.ExecuteAsync(CmdTx(
                "DELETE FROM pending_transcripts WHERE id IN @Ids", new { Ids = readable }, tx, cancellationToken));
            // This is a delete-all: dropping fewer rows than selected would lose the delta
            // on the next requeue. Abort the whole batch instead of guessing which went.
            if (deleted != readable.Length)
            {
                // The rollback also undoes the quarantine moves, so the tables are left exactly as
                // they were before the call.
                tx.Rollback();
                throw new InvalidOperationException(
                    $"DequeueAllAsync consistency failure: selected {readable.Length} rows but deleted {deleted}. Transaction rolled back.");
            }
        }

        // Commits even when no row was readable, so quarantine moves persist on their own.
        tx.Commit();
        // Logging and the event run only after the commit, so listeners never see a move that
        // could still be rolled back.
        ReportQuarantine(nameof(DequeueAllAsync), quarantine);
        return entries;
    }

    /// <summary>
    /// Writes the entry back with a retry count one higher than the entry's; for example, an entry
    /// read with RetryCount 2 is stored with 3.
    /// </summary>
    public async Task RequeueAsync(PendingTranscriptEntry entry, CancellationToken cancellationToken)
    {
        var requestJson = JsonSerializer.Serialize(entry.Request, Server.ServerClientJson.Options);
        // enqueuedAt is used only on the INSERT path. An UPDATE keeps the row's original
        // enqueued_at, and with it the row's place in the order.
        var enqueuedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        await using SqliteConnection conn = await connectionFactory.OpenConnectionAsync(cancellationToken);
        var args = new
        {
            JobId = entry.JobId.ToString(),
            RequestJson = requestJson,
            EnqueuedAt = enqueuedAt,
            RetryCount = entry.RetryCount + 1,
            Origin = Server.ServerOrigin.Normalize(entry.ServerUrl)
        };
        // UPDATE-else-INSERT: re-queueing a job that is still queued must not create a
        // second row; in_flight is reset so the job can be claimed again.
        var updated = await conn.ExecuteAsync(Cmd(
            """
            UPDATE pending_transcripts
            SET request_json = @RequestJson, retry_count = @RetryCount, in_flight = 0
            WHERE job_id = @JobId
            """,
            args,
            cancellationToken));
        // Zero updated rows means no row exists for this job, so it is inserted at the back of the
        // order, with the incremented count and the entry's own origin.
        if (updated <= 0)
        {
            await conn.ExecuteAsync(Cmd(
                """
                INSERT INTO pending_transcripts (job_id, request_json, enqueued_at, retry_count, server_url)
                VALUES (@JobId, @RequestJson, @EnqueuedAt, @RetryCount, @Origin)
                """,
                args,
                cancellationToken));
        }
    }

    /// <summary>
    /// Counts pending rows of every origin, including in-flight, deferred and held ones.
    /// </summary>
    public async Task<int> CountAsync(CancellationToken cancellationToken)
    {
        await using SqliteConnection conn = await connectionFactory.OpenConnectionAsync(cancellationToken);

        return await conn.ExecuteScalarAsync<int>(Cmd(
            "SELECT COUNT(*) FROM pending_transcripts",
            null,
            cancellationToken));
    }

    /// <summary>
    /// Marks every eligible row in scope as in_flight and returns just those rows. Rows claimed by
    /// an earlier call that were never acked or released stay out until ResetInFlightAsync.
    /// </summary>
    public async Task<IReadOnlyList<PendingTranscriptEntry>> ClaimForDrainAsync(CancellationToken cancellationToken)
    {
        await using SqliteConnection conn = await connectionFactory.OpenConnectionAsync(cancellationToken);
        await using DbTransaction tx = await conn.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken);
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
	// The origin is read once, so the SELECT and the UPDATE below always filter on the same value.
	var claimOrigin = ActiveOrigin;
        // A row is eligible only when it is not in flight, not deferred and its next_attempt_at is
        // not in the future. A row held until 60 seconds from now stays unclaimed until a call
        // made after that second. Rows still in flight from an earlier claim are not returned.
	// Unlike DequeueAllAsync, this query selects next_attempt_at, so the entries carry their real
	// scheduled time.
	List<RawRow> rows = (await conn.QueryAsync<RawRow>(new CommandDefinition("SELECT id, job_id, request_json, enqueued_at, retry_count, next_attempt_at, server_url FROM pending_transcripts WHERE in_flight = 0 AND deferred = 0 AND next_attempt_at <= @Now AND (@Origin IS NULL OR server_url = @Origin) ORDER BY enqueued_at, id",
            new { Now = now, Origin = claimOrigin },
            transaction: tx,
            cancellationToken: cancellationToken)))
            .AsList();
        // Only the rows read above are marked, inside the same serializable transaction.
        if (rows.Count > 0)
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE pending_transcripts SET in_flight = 1 WHERE id IN @Ids",
                new { Ids = rows.Select(r => r.id).ToArray() },
                transaction: tx,
                cancellationToken: cancellationToken));
        // Unreadable in_flight rows are split off here; only parsed rows are returned.
        var (entries, poisonIds) = DeserializeRowsLenient(rows);
        // The drain moves in_flight rows into the durable outbox and then deletes them
        // here; a quarantined row that stayed in_flight would never be claimed again.
        var quarantine = await QuarantineUnreadableRowsAsync(conn, tx, poisonIds, cancellationToken);
        // Committing before reporting means the event fires only for quarantine moves that
        // persisted.
        await tx.CommitAsync(cancellationToken);
        ReportQuarantine(nameof(ClaimForDrainAsync), quarantine);
        return entries;
    }

    /// <summary>
    /// Deletes by job_id in any origin and records no delivery; acking a job that has no row does
    /// nothing.
    /// </summary>
    public async Task AckAsync(Guid jobId, CancellationToken cancellationToken)
    {
        await using SqliteConnection conn = await connectionFactory.OpenConnectionAsync(cancellationToken);
        await conn.ExecuteAsync(Cmd(
            "DELETE FROM pending_transcripts WHERE job_id = @JobId",
            new { JobId = jobId.ToString() },
            cancellationToken));
    }

    /// <summary>
    /// Releases a claimed job and increments its retry count. The job becomes claimable again once
    /// next_attempt_at is at or before the current Unix second. ToUnixTimeSeconds drops any
    /// fraction of a second.
    /// </summary>
    public async Task RequeueByIdAsync(Guid jobId, DateTimeOffset nextAttemptAt, CancellationToken cancellationToken)
    {
        await using SqliteConnection conn = await connectionFactory.OpenConnectionAsync(cancellationToken);
        await conn.ExecuteAsync(Cmd(
            "UPDATE pending_transcripts SET in_flight = 0, retry_count = retry_count + 1, next_attempt_at = @Next WHERE job_id = @JobId",
            new { JobId = jobId.ToString(), Next = nextAttemptAt.ToUnixTimeSeconds() },
            cancellationToken));
    }

    /// <summary>
    /// deferred = 1 keeps the row out of ClaimForDrainAsync until ResetInFlightAsync clears the
    /// flag. DequeueAllAsync still picks the row up, because it ignores the flag.
    /// </summary>
    public async Task DeferUntilRestartAsync(Guid jobId, CancellationToken cancellationToken)
    {
        await using SqliteConnection conn = await connectionFactory.OpenConnectionAsync(cancellationToken);
        await conn.ExecuteAsync(Cmd(
            "UPDATE pending_transcripts SET in_flight = 0, deferred = 1 WHERE job_id = @JobId",
            new { JobId = jobId.ToString() },
            cancellationToken));
    }

    /// <summary>
    /// Works like RequeueByIdAsync but leaves retry_count unchanged, so a hold is not counted as an
    /// attempt.
    /// </summary>
    public async Task HoldAsync(Guid jobId, DateTimeOffset until, CancellationToken cancellationToken)
    {
        await using SqliteConnection conn = await connectionFactory.OpenConnectionAsync(cancellationToken);
        await conn.ExecuteAsync(Cmd(
            "UPDATE pending_transcripts SET in_flight = 0, next_attempt_at = @Until WHERE job_id = @JobId",
            new { JobId = jobId.ToString(), Until = until.ToUnixTimeSeconds() },
            cancellationToken));
    }

    /// <summary>
    /// Clears in_flight, deferred, next_attempt_at and retry_count on every row of every origin, so
    /// all rows become claimable at once. Parked unreadable rows are released too, and the next
    /// claim quarantines them again.
    /// </summary>
    public async Task ResetInFlightAsync(CancellationToken cancellationToken)
    {
        await using SqliteConnection conn = await connectionFactory.OpenConnectionAsync(cancellationToken);
        await conn.ExecuteAsync(Cmd(
            "UPDATE pending_transcripts SET in_flight = 0, deferred = 0, next_attempt_at = 0, retry_count = 0",
            null,
            cancellationToken));
    }

    /// <summary>
    /// Records the delivery under the active origin, unless the pending row carries its own origin.
    /// </summary>
    public Task MarkDeliveredAsync(Guid jobId, int transcriptId, CancellationToken cancellationToken)
        => MarkDeliveredAsync(jobId, transcriptId, ActiveOrigin, cancellationToken);

    /// <summary>
    /// One transaction removes the pending row, drops the job's quarantine dead letters and writes
    /// the delivered row, so either all three changes happen or none do.
    /// </summary>
    public async Task MarkDeliveredAsync(Guid jobId, int transcriptId, string? serverUrl, CancellationToken cancellationToken)
    {
        await using SqliteConnection conn = await connectionFactory.OpenConnectionAsync(cancellationToken);
        // Delete pending + upsert delivered together so a crash between steps cannot leave
        // the row in both tables (which would falsely report Delivered via /status polling
        // while the drainer keeps re-POSTing INSERT OR IGNORE no-ops forever).
        await using DbTransaction tx = await conn.BeginTransactionAsync(cancellationToken);
        // The pending row's server_url takes priority over serverUrl, so the delivery is recorded
        // under the origin the job was queued for. serverUrl is used only when no pending row
        // exists or its server_url is null.
        var owner = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT server_url FROM pending_transcripts WHERE job_id = @JobId LIMIT 1",
            new { JobId = jobId.ToString() },
            transaction: tx,
            cancellationToken: cancellationToken));
        var args = new
        {
            JobId = jobId.ToString(),
            TranscriptId = transcriptId,
            Now = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            Origin = owner ?? Server.ServerOrigin.Normalize(serverUrl)
        };
        await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM pending_transcripts WHERE job_id = @JobId",
            args,
            transaction: tx,
            cancellationToken: cancellationToken));
        // Matches both the plain job id and the '<job id>#<row id>' keys created by
        // QuarantineUnreadableRowsAsync. Only rows with the unreadable-row reason are removed, so
        // an ordinary dead letter for the job stays.
        await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM dead_letters WHERE (job_id = @JobId OR job_id LIKE @Suffixed) AND reason = @Corrupt",
            new { JobId = jobId.ToString(), Suffixed = jobId.ToString() + "#%", Corrupt = UnreadableRowReason },
            transaction: tx,
            cancellationToken: cancellationToken));
        // OR REPLACE means that a conflicting existing row is replaced by this one instead of
        // failing the transaction.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT OR REPLACE INTO delivered_transcripts (job_id, transcript_id, delivered_at, server_url)
            VALUES (@JobId, @TranscriptId, @Now, @Origin)
            """,
            args,
            transaction: tx,
            cancellationToken: cancellationToken));
        await tx.CommitAsync(cancellationToken);
    }

    /// <summary>Atomically move a pending row into dead_letters; returns false if it was already moved.</summary>
    public async Task<bool> MoveToDeadLettersAsync(Guid jobId, int? httpStatus, string reason, CancellationToken cancellationToken)
    {
        // The Serializable transaction keeps the copy from pending_transcripts and its deletion
        // together, so a concurrent writer cannot change the row between the two steps.
        await using SqliteConnection conn = await connectionFactory.OpenConnectionAsync(cancellationToken);
        // INSERT OR REPLACE from a SELECT: the id PK collides on a re-dead-letter, so replace
        // keeps one row per job instead of one per dead-letter event.
        await using DbTransaction tx = await conn.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken);
        var args = new
        {
            JobId = jobId.ToString(),
            Status = httpStatus,
            Reason = reason,
            Now = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        };
        // LIMIT 1 copies at most one pending row. moved is 0 when the job has no pending row, for
        // example on a second call after the first already moved it.
        var moved = await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT OR REPLACE INTO dead_letters (job_id, request_json, http_status, reason, dead_at, server_url)
            SELECT job_id, request_json, @Status, @Reason, @Now, server_url
            FROM pending_transcripts WHERE job_id = @JobId
            LIMIT 1
            """,
            args,
            transaction: tx,
            cancellationToken: cancellationToken));
        // Also runs when nothing was copied, in which case there is no pending row for it to
        // delete.
        await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM pending_transcripts WHERE job_id = @JobId",
            args,
            transaction: tx,
            cancellationToken: cancellationToken));
        await tx.CommitAsync(cancellationToken);
        // The event fires only after the commit and only when a row actually moved.
        if (moved > 0)
            DeadLettersChanged?.Invoke(this, EventArgs.Empty);
        return moved > 0;
    }

    /// <summary>
    /// Counts dead letters of every origin, without looking at reason.
    /// </summary>
    public async Task<int> CountDeadLettersAsync(CancellationToken cancellationToken)
    {
        await using SqliteConnection conn = await connectionFactory.OpenConnectionAsync(cancellationToken);
        return await conn.ExecuteScalarAsync<int>(Cmd("SELECT COUNT(*) FROM dead_letters", null, cancellationToken));
    }

    /// <summary>
    /// Puts the dead letters in scope back into the queue with retry_count 0 and a new enqueued_at,
    /// then deletes the ones that are safely back.
    /// </summary>
    public async Task<int> RetryDeadLettersAsync(CancellationToken cancellationToken)
    {
        // The origin is read once, so the count, the insert and the delete all filter on the same
        // value.
        var retryOrigin = ActiveOrigin;
        await using SqliteConnection conn = await connectionFactory.OpenConnectionAsync(cancellationToken);
        await using DbTransaction tx = await conn.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken);
	// The count is taken inside the transaction, before the insert. The return value is how many
	// dead letters were in scope, not how many were re-queued or deleted.
	var count = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
	    "SELECT COUNT(*) FROM dead_letters WHERE (@Origin IS NULL OR server_url = @Origin)", new { Origin = retryOrigin }, tx, cancellationToken: cancellationToken));
        // Skip jobs that already exist in pending_transcripts: their request_json can be newer.
        // Overwriting it and then deleting the dead letter would lose data if a drain later
        // picked these jobs up via dequeue_all.
    await conn.ExecuteAsync(new CommandDefinition(
        """
        INSERT INTO pending_transcripts (job_id, request_json, enqueued_at, retry_count, server_url)
        SELECT d.job_id, d.request_json, @Now, 0, d.server_url FROM dead_letters d
        WHERE (@Origin IS NULL OR d.server_url = @Origin) AND NOT EXISTS (SELECT 1 FROM pending_transcripts p WHERE p.job_id = d.job_id)
        """,
        new { Now = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Origin = retryOrigin }, tx, cancellationToken: cancellationToken));
    // A quarantine dead letter is only dropped once its raw request_json is back in the
    // queue; otherwise the preserved evidence would be lost.
    await conn.ExecuteAsync(new CommandDefinition(
        """
        DELETE FROM dead_letters
        WHERE (@Origin IS NULL OR server_url = @Origin)
          AND (reason <> @Corrupt OR EXISTS (SELECT 1 FROM pending_transcripts p
               WHERE p.job_id = dead_letters.job_id AND p.request_json = dead_letters.request_json))
        """,
        new { Origin = retryOrigin, Corrupt = UnreadableRowReason }, tx, cancellationToken: cancellationToken));
    // A quarantine dead letter whose job was already pending with different JSON stays in
    // dead_letters after this commit.
    await tx.CommitAsync(cancellationToken);
    // The event fires whenever any dead letter was in scope, even if none was removed.
    if (count > 0)
        DeadLettersChanged?.Invoke(this, EventArgs.Empty);
    return count;
}

    /// <summary>
    /// Checks pending_transcripts, then non-quarantine dead letters, then delivered_transcripts,
    /// each by job_id across all origins. The first table that holds the job decides the state.
    /// </summary>
    public async Task<TranscriptJobLookup> LookupAsync(Guid jobId, CancellationToken cancellationToken)
    {
        await using SqliteConnection conn = await connectionFactory.OpenConnectionAsync(cancellationToken);
        var args = new { JobId = jobId.ToString() };

        if (await conn.ExecuteScalarAsync<int>(Cmd(
                "SELECT COUNT(*) FROM pending_transcripts WHERE job_id = @JobId", args, cancellationToken)) > 0)
            return new TranscriptJobLookup(TranscriptJobState.Pending, null);

        // Quarantine dead letters are skipped, so a job whose only record is an unreadable-row
        // dead letter falls through to Delivered or Unknown.
        if (await conn.ExecuteScalarAsync<int>(Cmd(
                "SELECT COUNT(*) FROM dead_letters WHERE job_id = @JobId AND reason <> @Corrupt",
                new { args.JobId, Corrupt = UnreadableRowReason }, cancellationToken)) > 0)
            return new TranscriptJobLookup(TranscriptJobState.DeadLetter, null);

        // The drain can race this query: a dead_letter => delivered transition moves the row
        // from one table to the other, so the two reads above may both miss while the job IS
        // known. Report Unknown (the caller's "retry later").
        long? transcriptId = await conn.ExecuteScalarAsync<long?>(Cmd(
            "SELECT transcript_id FROM delivered_transcripts WHERE job_id = @JobId", args, cancellationToken));
        // A null transcript_id means there is no delivered row, which gives Unknown with no id.
        return transcriptId is { } id
            ? new TranscriptJobLookup(TranscriptJobState.Delivered, (int)id)
            : new TranscriptJobLookup(TranscriptJobState.Unknown, null);
    }

    /// <summary>
    /// Returns null when the key is missing or its value isn't an invariant-culture integer; for
    /// example, '86400' yields one day after the Unix epoch.
    /// </summary>
    public async Task<DateTimeOffset?> DeliveryTrackingSinceAsync(CancellationToken cancellationToken)
    {
        await using SqliteConnection conn = await connectionFactory.OpenConnectionAsync(cancellationToken);
        var value = await conn.ExecuteScalarAsync<string?>(Cmd(
            "SELECT value FROM queue_meta WHERE key = @Key",
            new { Key = "delivery_tracking_since" },
            cancellationToken));
        return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var unixSeconds)
            ? DateTimeOffset.FromUnixTimeSeconds(unixSeconds)
            : null;
    }

    /// <summary>
    /// Within one transaction, records a first-run cutoff and a legacy origin in queue_meta once
    /// each. On the first run only, it assigns that origin to rows in all three tables whose
    /// server_url is null.
    /// </summary>
    public async Task InitializeServerScopeAsync(string? serverUrl, CancellationToken cancellationToken)
    {
        await using SqliteConnection conn = await connectionFactory.OpenConnectionAsync(cancellationToken);
        await using DbTransaction tx = await conn.BeginTransactionAsync(cancellationToken);
        var existing = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT COUNT(*) FROM queue_meta WHERE key = @Key",
            new { Key = LegacyOriginKey },
            transaction: tx,
            cancellationToken: cancellationToken));
        // fresh is true only when the legacy origin key was absent before this call, which happens
        // on the first initialization of the database.
        var fresh = existing == 0;
        var cutoffKey = "legacy_server_origin_before";
        // INSERT OR IGNORE keeps the first recorded cutoff; later calls read the stored value back
        // and don't move it.
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT OR IGNORE INTO queue_meta(key, value) VALUES(@Key, @Value)",
            new { Key = cutoffKey, Value = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture) },
            transaction: tx,
            cancellationToken: cancellationToken));
        var cutoffRaw = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value FROM queue_meta WHERE key = @Key",
            new { Key = cutoffKey },
            transaction: tx,
            cancellationToken: cancellationToken));
        // One second is added to the stored Unix seconds; for example, a stored 1000 gives 1001. A
        // time anywhere within the recorded second therefore still falls before the cutoff. A
        // value that can't be parsed leaves the property null.
        LegacyFilesBeforeUtc = long.TryParse(cutoffRaw, out var cutoffSeconds)
            ? DateTimeOffset.FromUnixTimeSeconds(cutoffSeconds + 1)
            : null;
        // Stores the first call's normalized origin, or an empty string when it normalizes to
        // null. Later calls with a different serverUrl leave the stored value unchanged.
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT OR IGNORE INTO queue_meta(key, value) VALUES(@Key, @Origin)",
            new { Key = LegacyOriginKey, Origin = Server.ServerOrigin.Normalize(serverUrl) ?? "" },
            transaction: tx,
            cancellationToken: cancellationToken));
        var storedOrigin = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value FROM queue_meta WHERE key = @Key",
            new { Key = LegacyOriginKey },
            transaction: tx,
            cancellationToken: cancellationToken));
        // The stored value is normalized again, and the backfill below runs only if the result is
        // non-null.
        LegacyServerUrl = storedOrigin;
        LegacyServerUrl = Server.ServerOrigin.Normalize(LegacyServerUrl);
        // The backfill runs only on the first run. Rows written with a null server_url after that
        // are left for AdoptUnknownServerOriginAsync.
        if (fresh && LegacyServerUrl != null)
        {
            // A single command carrying three statements, all run inside the same transaction.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE pending_transcripts SET server_url = @Origin WHERE server_url IS NULL;\nUPDATE dead_letters SET server_url = @Origin WHERE server_url IS NULL;\nUPDATE delivered_transcripts SET server_url = @Origin WHERE server_url IS NULL;",
                new { Origin = LegacyServerUrl }, transaction: tx, cancellationToken: cancellationToken));
        }
        await tx.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Set only by InitializeServerScopeAsync; stays null until that method has run.
    /// </summary>
    public string? LegacyServerUrl { get; private set; }
    /// <summary>
    /// Set only by InitializeServerScopeAsync; stays null until it runs or when the stored cutoff
    /// can't be parsed.
    /// </summary>
    public DateTimeOffset? LegacyFilesBeforeUtc { get; private set; }

    /// <summary>
    /// Counts pending rows that a scoped claim skips because their server_url differs or is null.
    /// The explicit IS NULL is needed because != against NULL is never true in SQL.
    /// </summary>
    public async Task<int> CountHeldForOtherServersAsync(CancellationToken cancellationToken)
    {
        if (endpoint == null) return 0;
        await using SqliteConnection conn = await connectionFactory.OpenConnectionAsync(cancellationToken);
        return await conn.ExecuteScalarAsync<int>(Cmd("SELECT COUNT(*) FROM pending_transcripts WHERE server_url IS NULL OR server_url != @Origin", new { Origin = ActiveOrigin }, cancellationToken));
    }

    /// <summary>
    /// Counts pending and dead-letter rows that have no origin, across the whole database.
    /// </summary>
    public async Task<int> CountUnknownServerOriginAsync(CancellationToken cancellationToken)
    {
        await using SqliteConnection conn = await connectionFactory.OpenConnectionAsync(cancellationToken);
        return await conn.ExecuteScalarAsync<int>(Cmd("SELECT (SELECT COUNT(*) FROM pending_transcripts WHERE server_url IS NULL) + (SELECT COUNT(*) FROM dead_letters WHERE server_url IS NULL)", null, cancellationToken));
    }

    // Throws when no endpoint is configured: "adopted 0" would be a lie that hides work
    // behind other origins — unconfigured callers fail loudly instead.
    public Task<int> AdoptUnknownServerOriginAsync(CancellationToken cancellationToken)
        => AdoptUnknownServerOriginAsync(Server.ServerOrigin.Current(endpoint)
            ?? throw new InvalidOperationException("No valid active server origin."), cancellationToken);

    /// <summary>
    /// Assigns the normalized origin to every pending and dead-letter row whose server_url is null.
    /// delivered_transcripts is not changed.
    /// </summary>
    public async Task<int> AdoptUnknownServerOriginAsync(string serverUrl, CancellationToken cancellationToken)
    {
        var origin = Server.ServerOrigin.Normalize(serverUrl)
            ?? throw new InvalidOperationException("No valid active server origin.");
        await using SqliteConnection conn = await connectionFactory.OpenConnectionAsync(cancellationToken);
        return await conn.ExecuteAsync(Cmd(
            "UPDATE pending_transcripts SET server_url = @Origin WHERE server_url IS NULL;\nUPDATE dead_letters SET server_url = @Origin WHERE server_url IS NULL;", new { Origin = origin }, cancellationToken));
    }

    // Marker for dead_letters rows that preserve an unreadable source row.
    public const string UnreadableRowReason = "corrupt_request_json";
/// <summary>
/// The queue_meta key whose presence marks that scope initialization has already run.
/// </summary>
private const string LegacyOriginKey = "legacy_server_origin";

    /// <summary>Move queue rows that couldn't be read into the dead letters, keeping
    /// their raw request_json as evidence (instant retry once fixed). Best-effort: rows that
    /// can't be moved are parked (in_flight/deferred) so the queue never wedges. Runs inside
    /// the caller's transaction; reports what moved via quarantine.Moved.</summary>
    private static async Task<QuarantineResult> QuarantineUnreadableRowsAsync(
        SqliteConnection conn, IDbTransaction tx, IReadOnlyList<long> poisonIds, CancellationToken cancellationToken)
    {
        // When nothing needs quarantining, no SQL runs and both lists are empty.
        if (poisonIds.Count == 0) return new QuarantineResult([], []);
        var moved = new List<long>();
        var parked = new List<long>();
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Each row is handled separately inside the caller's transaction, so a row that fails to
        // move doesn't stop the others.
        foreach (var id in poisonIds)
        {
            // INSERT OR IGNORE yields 0 when the source row is gone or the key conflicts, for
            // example when a '<job id>#<row id>' key already exists from an earlier quarantine of
            // the same row. Such a row is parked instead of moved.
            var args = new { Id = id, Reason = UnreadableRowReason, Now = now };
            // The plain job_id is used only while no dead letter owns it; otherwise the
            // row id is appended so the existing dead letter is not replaced.
            var deadLettered = await conn.ExecuteAsync(CmdTx(
                """
                INSERT OR IGNORE INTO dead_letters (job_id, request_json, http_status, reason, dead_at, server_url)
                SELECT CASE WHEN EXISTS (SELECT 1 FROM dead_letters d WHERE d.job_id = p.job_id)
                            THEN p.job_id || '#' || p.id ELSE p.job_id END,
                       p.request_json, NULL, @Reason, @Now, p.server_url
                FROM pending_transcripts p WHERE p.id = @Id
                """, args, tx, cancellationToken)) > 0;
            if (deadLettered)
            {
                // The pending row is deleted only after its raw text has been copied, so the
                // evidence always exists in one table or the other.
                await conn.ExecuteAsync(CmdTx("DELETE FROM pending_transcripts WHERE id = @Id", args, tx, cancellationToken));
                moved.Add(id);
            }
            else
            {
                // A parked row is left out of claims until ResetInFlightAsync runs, but
                // DequeueAllAsync still selects it and tries to quarantine it again.
                await conn.ExecuteAsync(CmdTx(
                    "UPDATE pending_transcripts SET in_flight = 0, deferred = 1 WHERE id = @Id", args, tx, cancellationToken));
                parked.Add(id);
            }
        }
        // Every poison id ends up in exactly one of the two lists.
        return new QuarantineResult(moved, parked);
    }

    /// <summary>
    /// The row ids that were moved into dead_letters, and those that were left parked in the queue.
    /// </summary>
    private readonly record struct QuarantineResult(IReadOnlyList<long> Moved, IReadOnlyList<long> Parked);

    /// <summary>
    /// Runs after the caller commits, logging moves as warnings and parked rows as errors.
    /// </summary>
    private void ReportQuarantine(string operation, QuarantineResult quarantine)
    {
        if (quarantine.Moved.Count > 0)
        {
            Log.Warning(
                "{Operation}: {Count} unreadable pending_transcripts row(s) (ids={Ids}) moved to the dead letters with their raw text",
                operation, quarantine.Moved.Count, string.Join(",", quarantine.Moved));
            // A listener that throws after the commit is logged, so a claim or dequeue that
            // succeeded still returns its entries.
            try { DeadLettersChanged?.Invoke(this, EventArgs.Empty); }
            catch (Exception ex) { Log.Warning(ex, "A DeadLettersChanged subscriber threw"); }
        }
        if (quarantine.Parked.Count > 0)
        {
            Log.Error(
                "{Operation}: {Count} unreadable pending_transcripts row(s) (ids={Ids}) could not be moved to the dead letters — parked in the queue, not deleted",
                operation, quarantine.Parked.Count, string.Join(",", quarantine.Parked));
        }
    }

    /// <summary>
    /// The property names match the snake_case column names so that Dapper maps them directly.
    /// next_attempt_at stays 0 when a query does not select it.
    /// </summary>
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

    /// <summary>
    /// Splits the rows into parsed entries and poison ids, keeping the order of the input.
    /// </summary>
    private static (IReadOnlyList<PendingTranscriptEntry> Entries, IReadOnlyList<long> PoisonIds)
        DeserializeRowsLenient(List<RawRow> rows)
    {
        var entries = new List<PendingTranscriptEntry>(rows.Count);
        var poisonIds = new List<long>();
	foreach (var r in rows)
        {
            // Any row whose request_json doesn't yield a TranscriptRequest is poison — non-object
            // JSON ("5"), invalid JSON, or "null" — since PendingTranscriptEntry.Request is non-null.
	    Server.TranscriptRequest? request;
            // Only JsonException and NotSupportedException mark a row as poison; any other
            // exception propagates and fails the whole call.
            try { request = JsonSerializer.Deserialize<Server.TranscriptRequest>(r.request_json, Server.ServerClientJson.Options); }
            catch (Exception ex) when (ex is JsonException or NotSupportedException) { poisonIds.Add(r.id); continue; }
            // The JSON literal null deserializes without throwing but yields no request.
            if (request == null) { poisonIds.Add(r.id); continue; }
            // A non-GUID job_id is just as bad: Guid.Parse would throw and wedge the queue the same way.
            if (!Guid.TryParse(r.job_id, out var jobId)) { poisonIds.Add(r.id); continue; }
            // Stored Unix seconds become UTC DateTimeOffset values; server_url passes through
            // unchanged and may be null.
            entries.Add(new PendingTranscriptEntry(
                r.id,
                jobId,
                request,
                DateTimeOffset.FromUnixTimeSeconds(r.enqueued_at),
                r.retry_count,
                DateTimeOffset.FromUnixTimeSeconds(r.next_attempt_at),
                r.server_url));
        }

        return (entries, poisonIds);
    }

    /// <summary>
    /// Builds a command without a transaction, for single-statement calls.
    /// </summary>
    private static CommandDefinition Cmd(string sql, object? param, CancellationToken ct) =>
        new(sql, param, cancellationToken: ct);

    /// <summary>
    /// Binds the command to the caller's transaction, which Dapper requires for commands that run
    /// on a connection with an open transaction.
    /// </summary>
    private static CommandDefinition CmdTx(string sql, object? param, IDbTransaction tx, CancellationToken ct) =>
        new(sql, param, transaction: tx, cancellationToken: ct);
}
