using Ralsavex.Core.App;

namespace Ralsavex.Core.Storage;

/// <summary>
/// Every path here is rebuilt on each read, so an override set later is picked up by all properties
/// that derive from AppDataDir.
/// </summary>
public static class RalsavexPaths
{
    // Per-run app-data override for a test-family host, set once at startup and read by
    // every DataRoot consumer in the process.
    private static string? _dataDirForThisRun;

    /// <summary>
    /// The running host's data root: the per-run override when one was set, otherwise
    /// <see cref="AppDataDirFor"/> for the host's stamped profile. Settings, database,
    /// recordings and models all live under it.
    /// </summary>
    public static string AppDataDir => Volatile.Read(ref _dataDirForThisRun) ?? AppDataDirFor(AppConstants.Profile);

    /// <summary>
    /// An inspector path: the data root AnotherGet <paramref name="profile"/>'s own process
    /// uses, regardless of whether that process is the running host — a caller that cannot
    /// assume its own sibling install needs the other profile's root on demand. Built from
    /// profile.AppDataFolderName under LocalApplicationData; the per-run override does not
    /// apply here.
    /// </summary>
    public static string AppDataDirFor(BuildProfile profile)
        => Path.Combine(LocalAppData, profile.AppDataFolderName);

    /// <summary>
    /// The legacy data directory for <paramref name="profile"/> under LocalApplicationData.
    /// Returns null when the profile has no legacy folder name.
    /// </summary>
    public static string? LegacyAppDataDirFor(BuildProfile profile)
    {
        var legacyFolderName = profile.LegacyAppDataFolderName;
        // An empty folder name is treated the same as null, so no path is ever returned that
        // equals the LocalApplicationData root itself.
        return string.IsNullOrEmpty(legacyFolderName)
            ? null
            : Path.Combine(LocalAppData, legacyFolderName);
    }

    /// <summary>
    /// Test/drill override hook — pins every <see cref="AppDataDir"/>-derived path to
    /// <paramref name="directory"/> for the remainder of this process.
    /// </summary>
    public static void UseDataDirForThisRun(string directory)
        => Volatile.Write(ref _dataDirForThisRun, directory);

    public static string SettingsPath => Path.Combine(AppDataDir, "settings.json");
    public static string DatabasePath => Path.Combine(AppDataDir, "ralsavex.db");
    public static string RecordingsDir => Path.Combine(AppDataDir, "recordings");
    public static string ModelsDir => Path.Combine(AppDataDir, "models");

    // Crash logs land beside the run's own settings/database/recordings (AppDataDir)
    // rather than a global sibling under LocalAppData, so every crash log is data-dir scoped.
    public static string LogDirectory => AppDataDir;

    /// <summary>
    /// Creates the per-run data directories (the root plus recordings and models).
    /// </summary>
    public static void EnsureDirectories()
    {
        // Each call re-reads AppDataDir, so the override has to be set before this runs or the
        // folders land in the profile root.
        Directory.CreateDirectory(AppDataDir);
        Directory.CreateDirectory(RecordingsDir);
        Directory.CreateDirectory(ModelsDir);
    }

    private static string LocalAppData
        => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
}
