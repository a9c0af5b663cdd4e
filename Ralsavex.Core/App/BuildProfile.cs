/*
 * Which build this is: its name, the identities that keep builds apart on one machine (kernel
 * object names, Velopack package, data folder, credential targets) and the server it is built for.
 * Production, Msk and Staging are fixed; a custom server build ("contour") is made by baking
 * the server address (and optionally a test instance name) into the assembly metadata: the
 * build properties RalsavexServerUrl and RalsavexTestInstance (see Ralsavex.Core.csproj).
 */
using System.Reflection;

namespace Ralsavex.Core.App;

/// <summary>
/// Профиль сборки: имя, идентификаторы и сервер, для которого она собрана.
/// </summary>
public sealed record BuildProfile(
    string Name,
    string InstanceId,
    string VelopackPackId,
    string AppDataFolderName,
    string? LegacyAppDataFolderName,
    string CredentialTargetPrefix,
    string DefaultServerUrl,
    bool IsCustomServerBuild,
    bool ReadsLegacyCredential,
    string? TestInstance = null)
{
    public static readonly BuildProfile Production = new(
        "production", "Ralsavex", "Ralsavex", "Ralsavex Data", "Ralsavex", "Ralsavex",
        "https://api.server.example", IsCustomServerBuild: false, ReadsLegacyCredential: true);

    public static readonly BuildProfile Msk = new(
        "msk", "Ralsavex-msk", "RalsavexMsk", "Ralsavex-msk", "RalsavexMsk", "Ralsavex",
        "https://msk.server.example", IsCustomServerBuild: false, ReadsLegacyCredential: true);

    public static readonly BuildProfile Staging = new(
        "staging", "Ralsavex-staging", "RalsavexStaging", "Ralsavex-staging", "RalsavexStaging", "Ralsavex",
        "https://staging.server.example", IsCustomServerBuild: false, ReadsLegacyCredential: true);

    /// <summary>
    /// Сборка для сервера организации: адрес зашит в сборку, у тестового экземпляра — свои
    /// имена, чтобы он не пересекался с рабочим.
    /// </summary>
    public static BuildProfile Contour(string serverUrl, string? testInstance = null)
    {
        var suffix = string.IsNullOrEmpty(testInstance) ? "" : "-" + testInstance;
        return new BuildProfile(
            "contour", "Ralsavex-contour" + suffix, "RalsavexContour" + suffix, "Ralsavex-contour" + suffix,
            "RalsavexContour" + suffix, "RalsavexContour" + suffix, serverUrl,
            IsCustomServerBuild: true, ReadsLegacyCredential: false,
            string.IsNullOrEmpty(testInstance) ? null : testInstance);
    }

    /// <summary>A custom server build keeps its baked server whatever the settings say.</summary>
    public bool PinsServerUrl => IsCustomServerBuild;

    /// <summary>
    /// The server this build talks to for a stored settings value: the baked one when the build
    /// pins it or nothing is stored.
    /// </summary>
    public string ResolveServerUrl(string? storedServerUrl) =>
        PinsServerUrl || string.IsNullOrWhiteSpace(storedServerUrl) ? DefaultServerUrl : storedServerUrl;

    /// <summary>What is wrong with the baked server address, or null when it is usable.</summary>
    public string? ServerUrlProblem => ServerUrlPolicy.Problem(DefaultServerUrl);

    /// <summary>
    /// The disabled tray-menu line about the server: the warning when the baked address is bad,
    /// the address itself on a test instance, otherwise null (no line).
    /// </summary>
    public string? ServerUrlMenuWarning =>
        ServerUrlProblem is not null ? ServerUrlPolicy.MenuWarning
        : TestInstance is not null ? DefaultServerUrl
        : null;

    /// <summary>Header of the tray menu when idle: the build's display name.</summary>
    public string MenuHeader => Notifications.ToastAppIdentity.DisplayNameFor(this);
}

/// <summary>
/// Константы этой сборки: её профиль и адрес сервера по умолчанию.
/// </summary>
public static class AppConstants
{
    /// <summary>
    /// The profile baked into this assembly (metadata RalsavexProfile, RalsavexServerUrl,
    /// RalsavexTestInstance); Production when nothing is baked.
    /// </summary>
    public static BuildProfile Profile { get; } = FromMetadata();

    public static string DefaultServerUrl => Profile.DefaultServerUrl;

    private static BuildProfile FromMetadata()
    {
        var metadata = typeof(AppConstants).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Where(a => !string.IsNullOrEmpty(a.Value))
            .GroupBy(a => a.Key)
            .ToDictionary(g => g.Key, g => g.Last().Value!);
        // A baked server address makes a custom server build, whatever the profile name says.
        if (metadata.TryGetValue("RalsavexServerUrl", out var serverUrl))
            return BuildProfile.Contour(serverUrl, metadata.GetValueOrDefault("RalsavexTestInstance"));
        return metadata.GetValueOrDefault("RalsavexProfile") switch
        {
            "msk" => BuildProfile.Msk,
            "staging" => BuildProfile.Staging,
            _ => BuildProfile.Production,
        };
    }
}
