using System.Data.Common;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Ralsavex.Core.Storage;

/// <summary>Creates and upgrades the desktop client's local SQLite database.</summary>
public static class SqliteSchema
{
    /// <summary>
    /// Equals the highest user_version the migration blocks write, so a new step should raise both
    /// together.
    /// </summary>
    public const int CurrentVersion = 6;

    /// <summary>
    /// <c>queue_meta</c> key recording, in whole Unix seconds, the moment
    /// delivery tracking began.
    /// On upgrade to v5 it is seeded to "now" for a PRE-EXISTING queue only:
    /// for such a queue <c>delivered_transcripts</c> holds no rows yet it still
    /// holds genuinely delivered transcripts whose <c>pending_transcripts</c>
    /// rows were already deleted, so "there is no tracking row" is
    /// indistinguishable from "this transcript was delivered long ago". Rather
    /// than guess orphan delivery, the backfill records a baseline:
    /// since_seconds = now.
    /// </summary>
    public const string DeliveryTrackingSinceKey = "delivery_tracking_since";

    public static async Task InitializeAsync(SqliteConnection connection, CancellationToken ct)
    {
        // WAL journal mode is stored in the database file and persists. busy_timeout applies only
        // to this connection and makes a locked database wait up to 5000 ms before the statement
        // fails.
        await connection.ExecuteAsync(new CommandDefinition(
            "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=5000;",
            cancellationToken: ct)).ConfigureAwait(false);

        // Detect whether the queue already existed BEFORE this call creates it,
        // so the v5 migration below can tell a fresh install (queue created
        // here, never delivered anything) from an upgrade (queue already has
        // records the v5 tracking table knows nothing about). Must be
        // evaluated before the CREATE TABLE IF NOT EXISTS executes.
        var queueExistedBefore = await connection.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'pending_transcripts'",
            cancellationToken: ct)).ConfigureAwait(false);

        // On an existing database every statement here is a no-op, so existing rows and columns
        // are untouched. On a new database this creates the tables the migration steps below then
        // reshape.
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

        // Read once and never refreshed. Each later block compares against this original value, so
        // a database at version 3 runs the v4, v5 and v6 steps in that order. A new database
        // reports 0 and runs all five steps.
        var dbVersion = await connection.ExecuteScalarAsync<int>(new CommandDefinition(
            "PRAGMA user_version",
            cancellationToken: ct)).ConfigureAwait(false);

        // Adds retry_count by rebuilding the table under a new name, copying the rows, dropping
        // the old table and renaming the new one. All of this happens in one transaction, so a
        // failure partway leaves the original table intact.
        if (dbVersion < 2)
        {
            // Disposing the transaction without committing it rolls back every statement in this
            // block, including the version bump.
            await using var tx = await connection.BeginTransactionAsync(ct).ConfigureAwait(false);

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
                transaction: tx, cancellationToken: ct)).ConfigureAwait(false);

            // Ids are copied explicitly so rows keep their identities across the rebuild. Every
            // copied row starts with retry_count 0, whatever the old table held.
            await connection.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO pending_transcripts_new (id, job_id, request_json, audio_path, enqueued_at, retry_count)
                    SELECT id, job_id, request_json, audio_path, enqueued_at, 0
                    FROM pending_transcripts;
                """,
                transaction: tx, cancellationToken: ct)).ConfigureAwait(false);

            await connection.ExecuteAsync(new CommandDefinition(
                "DROP TABLE pending_transcripts;",
                transaction: tx, cancellationToken: ct)).ConfigureAwait(false);

            await connection.ExecuteAsync(new CommandDefinition(
                "ALTER TABLE pending_transcripts_new RENAME TO pending_transcripts;",
                transaction: tx, cancellationToken: ct)).ConfigureAwait(false);

            // The index is recreated because dropping the old table also dropped its index.
            await connection.ExecuteAsync(new CommandDefinition(
                """
                CREATE INDEX IF NOT EXISTS idx_pending_transcripts_enqueued_at
                ON pending_transcripts(enqueued_at);
                """,
                transaction: tx, cancellationToken: ct)).ConfigureAwait(false);

            // Written inside the transaction, so the version only advances if the rebuild commits.
            await connection.ExecuteAsync(new CommandDefinition(
                "PRAGMA user_version = 2",
                transaction: tx, cancellationToken: ct)).ConfigureAwait(false);

            // The later blocks each open their own transaction on the same connection, so this one
            // must be committed and disposed first.
            await tx.CommitAsync(ct).ConfigureAwait(false);
        }

        // Existing rows get in_flight 0 through the column default.
        if (dbVersion < 3)
        {
            await using var tx = await connection.BeginTransactionAsync(ct).ConfigureAwait(false);

            await connection.ExecuteAsync(new CommandDefinition(
                "ALTER TABLE pending_transcripts ADD COLUMN in_flight INTEGER NOT NULL DEFAULT 0",
                transaction: tx, cancellationToken: ct)).ConfigureAwait(false);

            await connection.ExecuteAsync(new CommandDefinition(
                "PRAGMA user_version = 3",
                transaction: tx, cancellationToken: ct)).ConfigureAwait(false);

            await tx.CommitAsync(ct).ConfigureAwait(false);
        }

        // Existing rows receive next_attempt_at 0 and deferred 0. A zero next_attempt_at compares
        // as already due against any later Unix-seconds time.
        if (dbVersion < 4)
        {
            await using var tx = await connection.BeginTransactionAsync(ct).ConfigureAwait(false);

            // ADD COLUMN is not idempotent, so these ALTERs rely on the version check to run only
            // once per database.
            await connection.ExecuteAsync(new CommandDefinition(
                "ALTER TABLE pending_transcripts ADD COLUMN next_attempt_at INTEGER NOT NULL DEFAULT 0",
                transaction: tx, cancellationToken: ct)).ConfigureAwait(false);

            await connection.ExecuteAsync(new CommandDefinition(
                "ALTER TABLE pending_transcripts ADD COLUMN deferred INTEGER NOT NULL DEFAULT 0",
                transaction: tx, cancellationToken: ct)).ConfigureAwait(false);

            await connection.ExecuteAsync(new CommandDefinition(
                "PRAGMA user_version = 4",
                transaction: tx, cancellationToken: ct)).ConfigureAwait(false);

            await tx.CommitAsync(ct).ConfigureAwait(false);
        }

        // Creates three tables that are new at version 5 and seeds the tracking baseline in
        // queue_meta.
        if (dbVersion < 5)
        {
            await using var tx = await connection.BeginTransactionAsync(ct).ConfigureAwait(false);

            // job_id is the primary key, so each job can have at most one dead-letter row.
            await connection.ExecuteAsync(new CommandDefinition(
                """
                CREATE TABLE IF NOT EXISTS dead_letters (
                  job_id TEXT PRIMARY KEY,
                  request_json TEXT NOT NULL,
                  http_status INTEGER,
                  reason TEXT NOT NULL,
                  dead_at INTEGER NOT NULL
                )
                """,
                transaction: tx, cancellationToken: ct)).ConfigureAwait(false);

            // job_id is the primary key, so each job has at most one delivery row.
            await connection.ExecuteAsync(new CommandDefinition(
                """
                CREATE TABLE IF NOT EXISTS delivered_transcripts (
                  job_id TEXT PRIMARY KEY,
                  transcript_id INTEGER NOT NULL,
                  delivered_at INTEGER NOT NULL
                )
                """,
                transaction: tx, cancellationToken: ct)).ConfigureAwait(false);

            // A generic key/value store. Values are TEXT, so numbers are written as
            // invariant-culture strings.
            await connection.ExecuteAsync(new CommandDefinition(
                """
                CREATE TABLE IF NOT EXISTS queue_meta (
                  key TEXT PRIMARY KEY,
                  value TEXT NOT NULL
                )
                """,
                transaction: tx, cancellationToken: ct)).ConfigureAwait(false);

            // See DeliveryTrackingSinceKey's doc comment: only a PRE-EXISTING
            // queue (created before this call) needs a baseline, since its
            // already-delivered transcripts have no tracking rows. A fresh
            // install gets 0.
            var sinceValue = queueExistedBefore > 0
                ? DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                : 0L;
            // INSERT OR IGNORE keeps any value already stored under this key. For example, on an
            // upgrade at Unix time 1000 the row holds "1000", while a new install holds "0".
            await connection.ExecuteAsync(new CommandDefinition(
                "INSERT OR IGNORE INTO queue_meta (key, value) VALUES (@Key, @Value)",
                new { Key = DeliveryTrackingSinceKey, Value = sinceValue.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                transaction: tx, cancellationToken: ct)).ConfigureAwait(false);

            // Recorded in the same transaction as the new tables, so they and the version number
            // commit together or not at all.
            await connection.ExecuteAsync(new CommandDefinition(
                "PRAGMA user_version = 5",
                transaction: tx, cancellationToken: ct)).ConfigureAwait(false);

            await tx.CommitAsync(ct).ConfigureAwait(false);
        }

        // The columns are added to existing tables, so pre-v6 rows hold NULL in server_url.
        if (dbVersion < 6)
        {
            await using var tx = await connection.BeginTransactionAsync(ct).ConfigureAwait(false);

            await connection.ExecuteAsync(new CommandDefinition(
                """
                ALTER TABLE pending_transcripts ADD COLUMN server_url TEXT;
                ALTER TABLE dead_letters ADD COLUMN server_url TEXT;
                ALTER TABLE delivered_transcripts ADD COLUMN server_url TEXT;
                CREATE INDEX IF NOT EXISTS idx_pending_transcripts_server_due
                ON pending_transcripts(server_url, in_flight, deferred, next_attempt_at);
                PRAGMA user_version = 6;
                """,
                transaction: tx, cancellationToken: ct)).ConfigureAwait(false);

            // After this commit the database reports version 6, matching CurrentVersion, and later
            // calls skip every migration block.
            await tx.CommitAsync(ct).ConfigureAwait(false);
        }
    }
}
