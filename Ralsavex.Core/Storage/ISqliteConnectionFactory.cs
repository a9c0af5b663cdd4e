/*
 * Opens SQLite connections; by default it reports no database path and refuses switching.
 */
using Microsoft.Data.Sqlite;

namespace Ralsavex.Core.Storage;

public interface ISqliteConnectionFactory
{
    Task<SqliteConnection> OpenConnectionAsync(CancellationToken cancellationToken);
    string? DatabasePath => null;
    bool TryUseDatabaseAt(string databasePath) => false;
}
