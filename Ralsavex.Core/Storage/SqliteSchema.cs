using System.Data.Common;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Ralsavex.Core.Storage;

/// <summary>
/// Creates the tables backing the pending-transcript queue and the saved
/// transcript files, and migrates an older database up to the current schema.
///
/// <c>user_version</c> (<see cref="CurrentVersion"/>) tracks which revision of
/// this schema has been applied so each later DDL change is applied
/// incrementally. <see cref="InitializeAsync"/> runs the ordered migration
/// steps below in a single transaction each, so an upgrade is all-or-nothing
/// rather than leaving a table half-converted.
/// </summary>
public static class SqliteSchema
{
    /// <summary>
    /// Version 6 (the current revision) = v2 table shape
    /// (<c>request_json</c> column), plus the v3 <c>in_flight</c> column, the
    /// v4 backoff / dead-letter columns (<c>next_attempt_at</c>,
    /// <c>deferred</c>), v5's <c>dead_letters</c> / <c>delivered_transcripts</c> /
    /// <c>queue_meta</c> tables, and v6's per-server <c>server_url</c> columns.
    /// </summary>
    public const int CurrentVersion = 6;

    /// <summary>
    /// <c>queue_meta</c> key written once (via INSERT-OR-IGNORE) by the v4 → v5
    /// migration: the Unix time of that migration when the queue table already
    /// existed before this initialization, otherwise 0.
    /// </summary>
    public const string DeliveryTrackingSinceKey = "delivery_tracking_since";

    public static async Task InitializeAsync(SqliteConnection connection, CancellationToken ct)
    {
        await connection.ExecuteAsync(new CommandDefinition(
            "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=5000;",
            cancellationToken: ct)).ConfigureAwait(false);

        // This check must run before the CREATE TABLE below, which would otherwise make it always
        // true. The flag later decides whether delivery_tracking_since gets the current time or 0.
        var queueTableExisted = await connection.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'pending_transcripts'",
            cancellationToken: ct)).ConfigureAwait(false) > 0;

        // Create-if-missing keeps the rows of an existing database. On a new database user_version
        // is still 0 afterwards, so every migration step below also runs against these freshly
        // created tables.
        await connection.ExecuteAsync(new CommandDefinition(
            """
            CREATE TABLE IF NOT EXISTS pending_transcripts (
              id INTEGER PRIMARY KEY AUTOINCREMENT,
              job_id TEXT NOT NULL,
              request_json TEXT NOT NULL,
              audio_path TEXT,
              enqueued_at INTEGER NOT NULL
              -- This CREATE TABLE deliberately stops at the v2 shape: retry_count
              -- and everything after it (in_flight, next_attempt_at, deferred) is
              -- added by the migrations below, which run for a brand-new database
              -- too. Keeping one definition means a fresh install and an upgraded
              -- one end up with exactly the same table.
              , retry_count INTEGER NOT NULL DEFAULT 0
            );

            CREATE INDEX IF NOT EXISTS idx_pending_transcripts_enqueued_at
            ON pending_transcripts(enqueued_at);

            CREATE TABLE IF NOT EXISTS transcript_files (
              transcript_id INTEGER PRIMARY KEY,
              file_path TEXT NOT NULL,
              saved_at INTEGER NOT NULL,
              uploaded_at INTEGER
            );

            CREATE INDEX IF NOT EXISTS idx_transcript_files_saved_at
            ON transcript_files(saved_at);
            """,
            cancellationToken: ct)).ConfigureAwait(false);

        // Read once and never re-read, so each step compares against the starting value. For
        // example, a database at 3 runs steps 4, 5 and 6 in order, and one at 0 runs all five.
        var dbVersion = await connection.ExecuteScalarAsync<int>(new CommandDefinition(
            "PRAGMA user_version",
            cancellationToken: ct)).ConfigureAwait(false);

        // On a brand-new database this rebuild also runs, copying zero rows.
        if (dbVersion < 2)
        {
            // v1 -> v2: rebuild pending_transcripts in the v2 shape, copying the
            // existing rows into a new table, swapping it in and recreating the
            // enqueued_at index.
            await using var tx = await connection.BeginTransactionAsync(ct).ConfigureAwait(false);

            // The new table is built beside the old one so the copy can still read from the
            // original before it is dropped.
            await connection.ExecuteAsync(new CommandDefinition(
                """
                CREATE TABLE IF NOT EXISTS pending_transcripts_new (
                    id          INTEGER PRIMARY KEY AUTOINCREMENT,
                    job_id      TEXT    NOT NULL,
                    request_json TEXT   NOT NULL,
                    audio_path  TEXT,
                    enqueued_at INTEGER NOT NULL,
                    retry_count INTEGER NOT NULL DEFAULT 0
                );
                """,
                transaction: tx,
                cancellationToken: ct)).ConfigureAwait(false);

            // Ids are copied as they are rather than renumbered. A v1 table may lack retry_count, so
            // every copied row starts at 0, as the start-up ResetInFlightAsync sets it anyway.
            await connection.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO pending_transcripts_new (id, job_id, request_json, audio_path, enqueued_at, retry_count)
                    SELECT id, job_id, request_json, audio_path, enqueued_at, 0
                    FROM pending_transcripts;
                """,
                transaction: tx,
                cancellationToken: ct)).ConfigureAwait(false);

            // Dropping the old table also drops its enqueued_at index, which is why that index is
            // recreated after the rename.
            await connection.ExecuteAsync(new CommandDefinition(
                "DROP TABLE pending_transcripts;",
                transaction: tx,
                cancellationToken: ct)).ConfigureAwait(false);

            // The rename can only happen once the drop has freed the name pending_transcripts.
            await connection.ExecuteAsync(new CommandDefinition(
                "ALTER TABLE pending_transcripts_new RENAME TO pending_transcripts;",
                transaction: tx,
                cancellationToken: ct)).ConfigureAwait(false);

            await connection.ExecuteAsync(new CommandDefinition(
                """
                CREATE INDEX IF NOT EXISTS idx_pending_transcripts_enqueued_at
                ON pending_transcripts(enqueued_at);
                """,
                transaction: tx,
                cancellationToken: ct)).ConfigureAwait(false);

            // Because the stamp sits in the same transaction, a rollback also restores the old
            // version number, and the whole rebuild reruns on the next call.
            await connection.ExecuteAsync(new CommandDefinition(
                "PRAGMA user_version = 2",
                transaction: tx,
                cancellationToken: ct)).ConfigureAwait(false);

            // Nothing from this step is visible until this commit. An exception earlier leaves the
            // transaction uncommitted, and disposing it through await using rolls it back.
            await tx.CommitAsync(ct).ConfigureAwait(false);
        }

        if (dbVersion < 3)
        {
            // v2 -> v3: add the in_flight claim flag. Adding the column and
            // advancing user_version share one transaction, so a crash between
            // them cannot leave the new column under the old version stamp.
            await using var tx = await connection.BeginTransactionAsync(ct).ConfigureAwait(false);

            // SQLite needs a default to add a NOT NULL column, so every existing row is filled
            // with 0.
            await connection.ExecuteAsync(new CommandDefinition(
                "ALTER TABLE pending_transcripts ADD COLUMN in_flight INTEGER NOT NULL DEFAULT 0",
                transaction: tx,
                cancellationToken: ct)).ConfigureAwait(false);

            await connection.ExecuteAsync(new CommandDefinition(
                "PRAGMA user_version = 3",
                transaction: tx,
                cancellationToken: ct)).ConfigureAwait(false);

            await tx.CommitAsync(ct).ConfigureAwait(false);
        }

        if (dbVersion < 4)
        {
            // v3 -> v4: add the per-row backoff/dead-letter columns:
            // next_attempt_at is a forward-dating cursor for retries, and
            // deferred keeps a row out of the dequeue head-of-line. Same
            // transaction pattern as the other steps so the DDL and the
            // user_version stamp stay atomic.
            await using var tx = await connection.BeginTransactionAsync(ct).ConfigureAwait(false);

            // DEFAULT 0 fills every existing row, since SQLite needs a default to add a NOT NULL
            // column.
            await connection.ExecuteAsync(new CommandDefinition(
                "ALTER TABLE pending_transcripts ADD COLUMN next_attempt_at INTEGER NOT NULL DEFAULT 0",
                transaction: tx,
                cancellationToken: ct)).ConfigureAwait(false);

            // With 0 as the default, every row queued before this step is left not deferred.
            await connection.ExecuteAsync(new CommandDefinition(
                "ALTER TABLE pending_transcripts ADD COLUMN deferred INTEGER NOT NULL DEFAULT 0",
                transaction: tx,
                cancellationToken: ct)).ConfigureAwait(false);

            await connection.ExecuteAsync(new CommandDefinition(
                "PRAGMA user_version = 4",
                transaction: tx,
                cancellationToken: ct)).ConfigureAwait(false);

            await tx.CommitAsync(ct).ConfigureAwait(false);
        }

        if (dbVersion < 5)
        {
            // v4 -> v5: add the dead_letters / delivered_transcripts /
            // queue_meta tables, and record delivery_tracking_since: the
            // current time when the queue table already existed before this
            // initialization, 0 for a brand-new database.
            await using var tx = await connection.BeginTransactionAsync(ct).ConfigureAwait(false);

            // job_id is the primary key, so each job has at most one dead-letter row. http_status
            // is the only nullable column.
            await connection.ExecuteAsync(new CommandDefinition(
                "CREATE TABLE IF NOT EXISTS dead_letters (" +
                "job_id TEXT PRIMARY KEY, " +
                "request_json TEXT NOT NULL, " +
                "http_status INTEGER, " +
                "reason TEXT NOT NULL, " +
                "dead_at INTEGER NOT NULL)",
                transaction: tx,
                cancellationToken: ct)).ConfigureAwait(false);

            // Keyed by job_id, so each job has at most one delivery row.
            await connection.ExecuteAsync(new CommandDefinition(
                "CREATE TABLE IF NOT EXISTS delivered_transcripts (" +
                "job_id TEXT PRIMARY KEY, " +
                "transcript_id INTEGER NOT NULL, " +
                "delivered_at INTEGER NOT NULL)",
                transaction: tx,
                cancellationToken: ct)).ConfigureAwait(false);

            // A plain key/value store with every value kept as text, so numeric settings must be
            // parsed by readers.
            await connection.ExecuteAsync(new CommandDefinition(
                "CREATE TABLE IF NOT EXISTS queue_meta (" +
                "key TEXT PRIMARY KEY, " +
                "value TEXT NOT NULL)",
                transaction: tx,
                cancellationToken: ct)).ConfigureAwait(false);

            // Upgrading a database whose queue table was already there gives the current Unix
            // seconds. A brand-new database, whose queue table was only just created above, gives
            // 0.
            var backfillSeconds = queueTableExisted
                ? DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                : 0;

            // INSERT OR IGNORE keeps any value already stored under this key. Invariant culture
            // keeps the number in plain digits, free of locale formatting, so it parses back the
            // same way on any machine.
            await connection.ExecuteAsync(new CommandDefinition(
                "INSERT OR IGNORE INTO queue_meta (key, value) VALUES (@Key, @Value)",
                new
                {
                    Key = DeliveryTrackingSinceKey,
                    Value = backfillSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture),
                },
                transaction: tx,
                cancellationToken: ct)).ConfigureAwait(false);

            // The version is stamped last, after the three tables and the meta row exist.
            await connection.ExecuteAsync(new CommandDefinition(
                "PRAGMA user_version = 5",
                transaction: tx,
                cancellationToken: ct)).ConfigureAwait(false);

            // Commits the tables, the meta row and the version 5 stamp together.
            await tx.CommitAsync(ct).ConfigureAwait(false);
        }

        if (dbVersion < 6)
        {
            // v5 -> v6: per-server ownership. Adds a nullable server_url column
            // to the queue, dead-letter and delivered tables, plus an index for
            // picking due rows per server.
            await using var tx = await connection.BeginTransactionAsync(ct).ConfigureAwait(false);

            // All five statements run as one batch under tx, with the version stamp last. The new
            // columns are nullable with no default, so existing rows get NULL server_url. In the
            // index, the three equality columns come first so a lookup that fixes them can then
            // range over next_attempt_at.
            await connection.ExecuteAsync(new CommandDefinition(
                """
                ALTER TABLE pending_transcripts ADD COLUMN server_url TEXT;
                ALTER TABLE dead_letters ADD COLUMN server_url TEXT;
                ALTER TABLE delivered_transcripts ADD COLUMN server_url TEXT;
                CREATE INDEX IF NOT EXISTS idx_pending_transcripts_server_due
                ON pending_transcripts(server_url, in_flight, deferred, next_attempt_at);
                PRAGMA user_version = 6;
                """,
                transaction: tx,
                cancellationToken: ct)).ConfigureAwait(false);

            // Commits the three new columns, the index and the version 6 stamp together.
            await tx.CommitAsync(ct).ConfigureAwait(false);
        }
    }
}
