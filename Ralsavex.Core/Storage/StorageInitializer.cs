/*
 * Prepares local storage when the host starts, before the hosted services registered after it:
 * the data folders, settings.json, the SQLite schema, the server scope of the transcript queue
 * (rows from before per-server queues belong to the configured server) and jobs left claimed by a
 * run that ended in the middle of a drain.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Ralsavex.Core.Server;

namespace Ralsavex.Core.Storage;

/// <summary>Подготовка локального хранилища при запуске.</summary>
public sealed class StorageInitializer : IHostedService
{
    private readonly ISettingsStore _settings;
    private readonly ISqliteConnectionFactory _connections;
    private readonly IServerOriginScope _scope;
    private readonly IPendingTranscriptQueue _queue;
    private readonly IServerEndpointProvider _endpoint;
    private readonly ILogger<StorageInitializer> _log;

    public StorageInitializer(
        ISettingsStore settings,
        ISqliteConnectionFactory connections,
        IServerOriginScope scope,
        IPendingTranscriptQueue queue,
        IServerEndpointProvider endpoint,
        ILogger<StorageInitializer> log)
    {
        _settings = settings;
        _connections = connections;
        _scope = scope;
        _queue = queue;
        _endpoint = endpoint;
        _log = log;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        RalsavexPaths.EnsureDirectories();
        await _settings.LoadAsync(cancellationToken).ConfigureAwait(false);

        await using (var connection = await _connections.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
        {
            await SqliteSchema.InitializeAsync(connection, cancellationToken).ConfigureAwait(false);
        }

        // The origin is read after the settings load, so it is the configured server's.
        var origin = ServerOrigin.Current(_endpoint);
        if (origin is null)
            _log.LogWarning("Server address in settings is not usable; queued transcripts keep no server scope");
        await _scope.InitializeServerScopeAsync(origin, cancellationToken).ConfigureAwait(false);

        // Jobs claimed by a drain that never finished go back to the queue.
        await _queue.ResetInFlightAsync(cancellationToken).ConfigureAwait(false);
        _log.LogInformation("Storage initialized at {Path}", RalsavexPaths.AppDataDir);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
