/*
 * Hands out opened SQLite connections to one database file whose path can be switched at run time.
 * The connection string is built once per path, which also creates the parent folder. Each
 * connection gets secure_delete before it is returned, so deleted content is overwritten in the
 * file.
 */
using Microsoft.Data.Sqlite;

namespace Ralsavex.Core.Storage;

public sealed class SqliteConnectionFactory : ISqliteConnectionFactory
{
    /// <summary>
    /// Volatile, so a switch made on one thread is seen by connections opened on other threads.
    /// </summary>
    private volatile string _path;
    private volatile string _connectionString;

    public SqliteConnectionFactory(string? databasePath = null)
    {
        _path = databasePath ?? RalsavexPaths.DatabasePath;
        _connectionString = BuildConnectionString(_path);
    }

    public string DatabasePath => _path;

    public bool TryUseDatabaseAt(string databasePath)
    {
        try
        {
            // Built first, so a failure to create the folder leaves the current path and
            // connection string unchanged.
            var connectionString = BuildConnectionString(databasePath);
            _path = databasePath;
            _connectionString = connectionString;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return false; }
    }

    private static string BuildConnectionString(string path)
    {
        // A path with no directory part makes CreateDirectory throw an ArgumentException.
        // TryUseDatabaseAt turns that into false, while the constructor lets it through.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadWriteCreate, DefaultTimeout = 5, Pooling = true }.ToString();
    }

    public async Task<SqliteConnection> OpenConnectionAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(_connectionString);
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            using var pragma = connection.CreateCommand();
            pragma.CommandText = "PRAGMA secure_delete=ON";
            await pragma.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
