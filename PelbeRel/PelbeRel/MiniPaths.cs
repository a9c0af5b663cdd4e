using Ralsavex.Core.App;

namespace PelbeRel;

/// <summary>Mini's own data folders, next to but separate from the full app's.</summary>
public static class MiniPaths
{
    /// <summary>
    /// Non-production ids drop the "Ralsavex-" prefix of InstanceId, e.g. "Ralsavex-beta" gives
    /// "PelbeRel-beta"; the InstanceId must start with that prefix.
    /// </summary>
    public static string ProfileIdFor(BuildProfile profile) =>
        profile.Name == "production" ? "PelbeRel" : $"PelbeRel-{profile.InstanceId["Ralsavex-".Length..]}";

    public static string ProfileId => ProfileIdFor(AppConstants.Profile);

    /// <summary>
    /// Production uses "PelbeRel Data", apart from the legacy "PelbeRel" folder the migration
    /// reads from.
    /// </summary>
    public static string DataFolderFor(BuildProfile profile) =>
        profile.Name == "production" ? "PelbeRel Data" : ProfileIdFor(profile);

    public static string AppDataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        DataFolderFor(AppConstants.Profile));

    public static string SettingsPath => Path.Combine(AppDataDir, "settings.json");

    public static string LogDirectory => AppDataDir;

    public static void EnsureDirectories() => Directory.CreateDirectory(AppDataDir);
}
