/*
 * Where the device token issued at pairing is kept, one per server. The calls without a server use
 * the configured one. A store that cannot be read throws CredentialStoreUnavailableException, so
 * callers can tell it apart from a missing token (null).
 */
namespace Ralsavex.Core.Server;

/// <summary>Хранилище токена устройства по серверам.</summary>
public interface IDeviceTokenStore
{
    Task<string?> GetDeviceTokenAsync(CancellationToken ct);

    Task<string?> GetDeviceTokenForServerAsync(Uri server, CancellationToken ct);

    Task SaveDeviceTokenAsync(string token, CancellationToken ct);

    Task SaveDeviceTokenForServerAsync(Uri server, string token, CancellationToken ct);

    /// <summary>
    /// Deletes the server's token only while it still equals <paramref name="expectedToken"/>;
    /// false when another token has replaced it meanwhile.
    /// </summary>
    Task<bool> DeleteDeviceTokenForServerAsync(Uri server, string expectedToken, CancellationToken ct);

    Task DeleteDeviceTokenAsync(CancellationToken ct);
}
