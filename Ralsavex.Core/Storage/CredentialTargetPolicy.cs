/*
 * Builds credential-store target names as prefix/origin/leaf or prefix/host/leaf, and decides when
 * older credentials may be migrated.
 */
using Ralsavex.Core.App;
using Ralsavex.Core.Server;

namespace Ralsavex.Core.Storage;

/// <summary>Pure credential-target naming and migration eligibility rules.</summary>
public static class CredentialTargetPolicy
{
    public static string Target(BuildProfile profile, Uri server, string leaf)
    {
        // GetLeftPart keeps scheme, host and any non-default port; a null from Normalize throws
        // instead of yielding a target.
        var origin = ServerOrigin.Normalize(server.GetLeftPart(UriPartial.Authority))
            ?? throw new ServerResponseException("Неверный адрес сервера.", null);
        return $"{profile.CredentialTargetPrefix}/{origin}/{leaf}";
    }

    public static string LegacyHostTarget(BuildProfile profile, Uri server, string leaf)
        => $"{profile.CredentialTargetPrefix}/{server.Host}/{leaf}";

    /// <summary>
    /// Cuts as many trailing characters as "deviceToken" has, so prefix/o/deviceToken becomes
    /// prefix/o/legacyConsumed; input shorter than that throws.
    /// </summary>
    public static string MigrationMarker(string tokenTarget)
        => tokenTarget[..^"deviceToken".Length] + "legacyConsumed";

    /// <summary>HTTPS plus default port.</summary>
    public static bool CanMigrateHostLegacy(Uri server)
        => server.Scheme == Uri.UriSchemeHttps && server.IsDefaultPort;

    public static bool CanMigrateGlobalLegacy(BuildProfile profile, Uri server)
        => profile.ReadsLegacyCredential
            && profile.VelopackPackId == BuildProfile.Production.VelopackPackId
            && CanMigrateHostLegacy(server)
            && ServerOrigin.Normalize(server.GetLeftPart(UriPartial.Authority))
                == ServerOrigin.Normalize(profile.DefaultServerUrl);
}
