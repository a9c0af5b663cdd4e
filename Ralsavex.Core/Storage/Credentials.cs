/*
 * Stores per-server device tokens and install ids in Windows Credential Manager, behind
 * IWindowsCredentialApi so the Windows calls can be swapped out. Targets come from
 * CredentialTargetPolicy for the build profile and server. A missing token falls back once to
 * older entries and copies them forward; a per-target migration marker, also set by saves and
 * deletes, stops any later fallback. The install-id store creates a random GUID on first read and
 * flags a pending legacy device migration when a device token already exists, until MarkPaired
 * clears the flag. Each store serializes its read-modify-write steps with its own lock; every
 * method returns an already finished task, so failures throw directly to the caller.
 */
using System.ComponentModel;
using System.Runtime.Versioning;
using System.Text.Json;

using Ralsavex.Core.App;
using Ralsavex.Core.Server;

using Meziantou.Framework.Win32;
using Microsoft.Extensions.Logging;

namespace Ralsavex.Core.Storage;

public interface IWindowsCredentialApi
{
    void Write(string target, string userName, string secret);
    string? ReadSecret(string target);
    void Delete(string target);
}

[SupportedOSPlatform("windows5.1.2600")]
public sealed class WindowsCredentialApi : IWindowsCredentialApi
{
    /// <summary>
    /// LocalMachine persistence keeps the entry on this computer across logon sessions.
    /// </summary>
    public void Write(string target, string userName, string secret) =>
        CredentialManager.WriteCredential(target, userName, secret,
            "Ralsavex device token",
            CredentialPersistence.LocalMachine);

    /// <summary>
    /// The ?. operator yields null when no credential object is returned.
    /// </summary>
    public string? ReadSecret(string target) => CredentialManager.ReadCredential(target)?.Password;
    public void Delete(string target) => CredentialManager.DeleteCredential(target);
}

public sealed class WindowsCredentialStore : IDeviceTokenStore
{
    /// <summary>
    /// A target not tied to any server. It is read only as the last migration fallback when the
    /// policy allows it, and is also checked by WindowsDeviceInstallIdStore.
    /// </summary>
    internal const string LegacyDeviceTokenTarget = "Ralsavex/deviceToken";
    private const string UserName = "Ralsavex";
    private readonly IWindowsCredentialApi _api;
    private readonly IServerEndpointProvider _endpointProvider;
    private readonly ILogger<WindowsCredentialStore>? _log;
    private readonly BuildProfile _profile;

    public WindowsCredentialStore(
        IWindowsCredentialApi api,
        IServerEndpointProvider endpointProvider,
        ILogger<WindowsCredentialStore>? log = null)
        : this(api, endpointProvider, AppConstants.Profile, log)
    {
    }

    internal WindowsCredentialStore(
        IWindowsCredentialApi api,
        IServerEndpointProvider endpointProvider,
        BuildProfile profile,
        ILogger<WindowsCredentialStore>? log = null)
    {
        _api = api;
        _endpointProvider = endpointProvider;
        _profile = profile;
        _log = log;
    }

    private string TargetFor(Uri server) =>
        CredentialTargetPolicy.Target(_profile, server, "deviceToken");

    private readonly object _credentialGate = new();

    public Task<string?> GetDeviceTokenAsync(CancellationToken ct)
    {
        // The called method is not async, so failures of BaseUri and of the read throw
        // synchronously here. Everything except cancellation and the store's own exception is
        // wrapped as CredentialStoreUnavailableException.
        try { return GetDeviceTokenForServerAsync(_endpointProvider.BaseUri, ct); }
        catch (OperationCanceledException) { throw; }
        catch (CredentialStoreUnavailableException) { throw; }
        catch (Exception ex) { throw new CredentialStoreUnavailableException(ex); }
    }

    public Task<string?> GetDeviceTokenForServerAsync(Uri server, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var target = TargetFor(server);
        try
        {
            lock (_credentialGate)
            {
                var value = _api.ReadSecret(target);
                // An empty stored value counts as missing and triggers the one-time migration.
                return Task.FromResult(string.IsNullOrEmpty(value) ? MigrateLegacyToken(server, target) : value);
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Win32Exception ex)
        {
            _log?.LogWarning("Credential Manager unavailable ({Error})", ex.NativeErrorCode);
            throw new CredentialStoreUnavailableException(ex);
        }
        catch (Exception ex) { throw new CredentialStoreUnavailableException(ex); }
    }

    private string? MigrateLegacyToken(Uri server, string target)
    {
        // Once a marker exists for a target, migration does not run again, so a deleted token is
        // not brought back from old entries.
        var marker = CredentialTargetPolicy.MigrationMarker(target);
        if (!string.IsNullOrEmpty(_api.ReadSecret(marker)))
            return null;
        var legacy = _api.ReadSecret(CredentialTargetPolicy.LegacyHostTarget(_profile, server, "deviceToken"));
        // The host-specific legacy entry wins; the global entry is tried only when that one is
        // empty and the policy allows it for this server.
        if (string.IsNullOrEmpty(legacy) && CredentialTargetPolicy.CanMigrateGlobalLegacy(_profile, server))
            legacy = _api.ReadSecret(LegacyDeviceTokenTarget);
        if (string.IsNullOrEmpty(legacy))
            return null;
        // The token is written before the marker: if the marker write fails, the next read finds
        // the copied token and does not migrate again.
        _api.Write(target, UserName, legacy);
        _api.Write(marker, UserName, "1");
        _log?.LogWarning("legacy device token migrated");
        return legacy;
    }

    public Task SaveDeviceTokenAsync(string token, CancellationToken ct) =>
        SaveDeviceTokenForServerAsync(_endpointProvider.BaseUri, token, ct);

    public Task SaveDeviceTokenForServerAsync(Uri server, string token, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Empty or whitespace-only tokens are rejected before anything is written.
        if (string.IsNullOrWhiteSpace(token))
            throw new ArgumentException("Device token cannot be empty.", nameof(token));
        var target = TargetFor(server);
        lock (_credentialGate)
        {
            // The marker comes first: even if the token write then fails, no legacy token can
            // later be migrated into this target.
            _api.Write(CredentialTargetPolicy.MigrationMarker(target), UserName, "1");
            _api.Write(target, UserName, token);
        }
        return Task.CompletedTask;
    }

    public Task<bool> DeleteDeviceTokenForServerAsync(Uri server, string expectedToken, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var target = TargetFor(server);
        lock (_credentialGate)
        {
            // Compare-and-delete under the lock: a token replaced since the caller read it is kept
            // and false is returned. A missing entry also returns false unless expectedToken is
            // null.
            if (_api.ReadSecret(target) != expectedToken)
                return Task.FromResult(false);
            // Der dauerhafte Migrationsmarker verhindert, dass nach dem Löschen
            // ein alter Eintrag erneut übernommen wird.
            _api.Write(CredentialTargetPolicy.MigrationMarker(target), UserName, "1");
            _api.Delete(target);
            return Task.FromResult(true);
        }
    }

    public Task DeleteDeviceTokenAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var server = _endpointProvider.BaseUri;
        var target = TargetFor(server);
        lock (_credentialGate)
        {
            // The unconditional counterpart for the current server; the marker likewise stops
            // later migration.
            _api.Write(CredentialTargetPolicy.MigrationMarker(target), UserName, "1");
            _api.Delete(target);
        }
        return Task.CompletedTask;
    }
}

public sealed class WindowsDeviceInstallIdStore : IDeviceInstallIdStore
{
    private readonly IWindowsCredentialApi _api;
    private readonly IServerEndpointProvider _endpoint;
    private readonly BuildProfile _profile;
    /// <summary>
    /// Mirrors the flag of whichever target was last read, created, marked or replaced, not of one
    /// fixed server.
    /// </summary>
    private bool _migrationPending;

    public WindowsDeviceInstallIdStore(IWindowsCredentialApi api, IServerEndpointProvider endpoint)
        : this(api, endpoint, AppConstants.Profile)
    {
    }

    internal WindowsDeviceInstallIdStore(
        IWindowsCredentialApi api,
        IServerEndpointProvider endpoint,
        BuildProfile profile)
    {
        _api = api;
        _endpoint = endpoint;
        _profile = profile;
    }

    public bool NeedsLegacyDeviceMigration
    {
        get { lock (_gate) return _migrationPending; }
    }

    internal string CurrentTarget()
    {
        // Falls back to a server-independent target when the endpoint or the policy throws, so an
        // id is still available.
        try { return TargetFor(_endpoint.BaseUri); }
        catch (Exception) { return _profile.CredentialTargetPrefix + "/installId"; }
    }

    private string TargetFor(Uri server) =>
        CredentialTargetPolicy.Target(_profile, server, "installId");

    private readonly object _gate = new();

    public Task<string> GetOrCreateAsync(CancellationToken cancellationToken)
    {
        // CurrentServer is null on the same failures, which turns off the legacy lookups in
        // GetForTarget.
        return GetForTarget(CurrentTarget(), cancellationToken, CurrentServer());
    }

    public Task<string> GetOrCreateForServerAsync(Uri server, CancellationToken cancellationToken)
    {
        return GetForTarget(TargetFor(server), cancellationToken, server);
    }

    private Uri? CurrentServer()
    {
        try { return _endpoint.BaseUri; }
        catch (Exception) { return null; }
    }

    private Task<string> GetForTarget(string target, CancellationToken cancellationToken, Uri? server)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            // A missing, blank or unparsable record counts as absent and is overwritten below with
            // a fresh id.
            var existing = Read(target);
            if (existing is null)
            {
                // Derives the token target by swapping the trailing "installId" for "deviceToken",
                // so "…/installId" becomes "…/deviceToken". This relies on install targets ending
                // in "installId", as TargetFor and the fallback target do.
                var tokenTarget = target[..^"installId".Length] + "deviceToken";
                var hasLegacy = !string.IsNullOrEmpty(_api.ReadSecret(tokenTarget));
                // The legacy host and global entries are consulted only for the current server's
                // target, not when another server is passed.
                if (!hasLegacy && server is not null && target == CurrentTarget())
                    hasLegacy = !string.IsNullOrEmpty(_api.ReadSecret(
                        CredentialTargetPolicy.LegacyHostTarget(_profile, server, "deviceToken")));
                if (!hasLegacy && server is not null
                    && CredentialTargetPolicy.CanMigrateGlobalLegacy(_profile, server)
                    && target == CurrentTarget())
                    hasLegacy = !string.IsNullOrEmpty(
                        _api.ReadSecret(WindowsCredentialStore.LegacyDeviceTokenTarget));
                // The new id is flagged as pending when any of the token lookups above found a
                // non-empty value.
                existing = new InstallIdentity(Guid.NewGuid().ToString("D"), hasLegacy);
                _api.Write(target, "Ralsavex", JsonSerializer.Serialize(existing));
            }

            _migrationPending = existing.LegacyMigrationPending;
            return Task.FromResult(existing.Id);
        }
    }

    public Task<bool> NeedsLegacyDeviceMigrationForServerAsync(Uri server, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
            return Task.FromResult(Read(TargetFor(server))?.LegacyMigrationPending ?? false);
    }

    public Task MarkPairedAsync(CancellationToken cancellationToken)
    {
        return MarkForTarget(CurrentTarget(), cancellationToken);
    }

    public Task MarkPairedForServerAsync(Uri server, CancellationToken cancellationToken)
    {
        return MarkForTarget(TargetFor(server), cancellationToken);
    }

    private Task MarkForTarget(string target, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            var existing = Read(target);
            // The record is rewritten only when its stored flag is set; the cached flag is cleared
            // either way, even when no record exists.
            if (existing?.LegacyMigrationPending == true)
                _api.Write(
                    target,
                    "Ralsavex",
                    JsonSerializer.Serialize(
                        existing with { LegacyMigrationPending = false }));
            _migrationPending = false;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Replaces the current server's id with installId and keeps its legacy-migration flag, so a
    /// pairing request whose outcome is unknown is never repeated under its old id.
    /// </summary>
    public Task ReplaceWithAsync(string installId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var target = CurrentTarget();
        lock (_gate)
        {
            var existing = Read(target);
            // With no existing record, the flag starts as false.
            var replaced = new InstallIdentity(installId, existing?.LegacyMigrationPending ?? false);
            _api.Write(target, "Ralsavex", JsonSerializer.Serialize(replaced));
            _migrationPending = replaced.LegacyMigrationPending;
        }
        return Task.CompletedTask;
    }

    private InstallIdentity? Read(string target)
    {
        var raw = _api.ReadSecret(target);
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        // A bare GUID without JSON is read as an id with no pending migration; it becomes JSON
        // only when ReplaceWithAsync or GetForTarget writes it.
        if (Guid.TryParse(raw, out var legacyGuid))
            return new InstallIdentity(legacyGuid.ToString("D"), false);
        try
        {
            var parsed = JsonSerializer.Deserialize<InstallIdentity>(raw);
            // JSON whose Id is not a GUID counts as absent.
            return parsed is not null && Guid.TryParse(parsed.Id, out _) ? parsed : null;
        }
        catch (JsonException) { return null; }
    }

    private sealed record InstallIdentity(string Id, bool LegacyMigrationPending);
}
