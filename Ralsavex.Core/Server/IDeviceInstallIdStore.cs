/*
 * The install id this device pairs under, one per server, and whether that install still has a
 * token from before per-server ids existed (a legacy device to migrate at the next pairing). The
 * in-memory store keeps the same state for one process; PairingFlow uses it when none is given.
 */
namespace Ralsavex.Core.Server;

/// <summary>Идентификатор установки, под которым устройство привязывается к серверу.</summary>
public interface IDeviceInstallIdStore
{
    /// <summary>Whether the last id read or created belongs to a legacy device not yet re-paired.</summary>
    bool NeedsLegacyDeviceMigration { get; }

    Task<string> GetOrCreateAsync(CancellationToken cancellationToken);

    Task<string> GetOrCreateForServerAsync(Uri server, CancellationToken cancellationToken);

    Task<bool> NeedsLegacyDeviceMigrationForServerAsync(Uri server, CancellationToken cancellationToken);

    Task MarkPairedAsync(CancellationToken cancellationToken);

    Task MarkPairedForServerAsync(Uri server, CancellationToken cancellationToken);

    /// <summary>
    /// Replaces the configured server's id with <paramref name="installId"/>, so a request whose
    /// outcome is unknown is never repeated under the id it may already have used.
    /// </summary>
    Task ReplaceWithAsync(string installId, CancellationToken cancellationToken);
}

/// <summary>Идентификаторы установки только в памяти процесса.</summary>
public sealed class InMemoryDeviceInstallIdStore : IDeviceInstallIdStore
{
    // Key "" holds the id of the configured server, used by the calls without a server.
    private readonly Dictionary<string, string> _ids = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    public bool NeedsLegacyDeviceMigration => false;

    public Task<string> GetOrCreateAsync(CancellationToken cancellationToken) => Get("", cancellationToken);

    public Task<string> GetOrCreateForServerAsync(Uri server, CancellationToken cancellationToken) =>
        Get(ServerOrigin.Normalize(server.GetLeftPart(UriPartial.Authority)) ?? server.AbsoluteUri, cancellationToken);

    public Task<bool> NeedsLegacyDeviceMigrationForServerAsync(Uri server, CancellationToken cancellationToken) =>
        Task.FromResult(false);

    public Task MarkPairedAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task MarkPairedForServerAsync(Uri server, CancellationToken cancellationToken) => Task.CompletedTask;

    public Task ReplaceWithAsync(string installId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
            _ids[""] = installId;
        return Task.CompletedTask;
    }

    private Task<string> Get(string key, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            if (!_ids.TryGetValue(key, out var id))
                _ids[key] = id = Guid.NewGuid().ToString("D");
            return Task.FromResult(id);
        }
    }
}
