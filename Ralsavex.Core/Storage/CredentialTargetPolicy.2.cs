/*
 * Builds credential-store target names as "prefix/authority/leaf" from the build profile, the
 * server's normalized scheme-and-authority and a leaf name, and decides when older targets may be
 * migrated. Target throws ServerResponseException if the authority cannot be normalized. The older
 * host-only form drops scheme and port, so it is migrated only for HTTPS on the default port.
 * Migration from the global legacy credential also requires the production pack id, a profile that
 * reads it, and the profile's default server.
 */
using Ralsavex.Core.App;
using Ralsavex.Core.Server;

namespace Ralsavex.Core.Storage;

public static class CredentialTargetPolicy
{
    public static string Target(BuildProfile profile, Uri server, string leaf)
    {
        var authority = ServerOrigin.Normalize(server.GetLeftPart(UriPartial.Authority))
            ?? throw new ServerResponseException("Неверный адрес сервера.", null);
        return $"{profile.CredentialTargetPrefix}/{authority}/{leaf}";
    }

    public static string LegacyHostTarget(BuildProfile profile, Uri server, string leaf)
        => $"{profile.CredentialTargetPrefix}/{server.Host}/{leaf}";

    /// <summary>
    /// Expects a target ending in "deviceToken" and swaps that suffix, so "p/h/deviceToken" becomes
    /// "p/h/legacyConsumed"; any other suffix is cut by the same length regardless.
    /// </summary>
    public static string MigrationMarker(string tokenTarget)
        => tokenTarget[..^"deviceToken".Length] + "legacyConsumed";
    public static bool CanMigrateHostLegacy(Uri server)
        => server.Scheme == Uri.UriSchemeHttps && server.IsDefaultPort;

    public static bool CanMigrateGlobalLegacy(BuildProfile profile, Uri server)
        => profile.ReadsLegacyCredential && profile.VelopackPackId == BuildProfile.Production.VelopackPackId
            && CanMigrateHostLegacy(server)
            && ServerOrigin.Normalize(server.GetLeftPart(UriPartial.Authority)) == ServerOrigin.Normalize(profile.DefaultServerUrl);
}
