/*
 * Builds every per-user storage path from one root folder: an override set for this run, or else
 * the build profile's folder under local application data. Every path is recomputed from that root
 * on each read, so all of them follow the override once it is set. EnsureDirectories creates the
 * root plus the recordings and models folders, while the settings file, database and logs sit
 * directly in the root.
 */
using Ralsavex.Core.App;

namespace Ralsavex.Core.Storage;

/// <summary>
/// Resolves the per-user app-data directory (<c>%LOCALAPPDATA%\&lt;profile folder&gt;</c>) and
/// every well-known file or subdirectory underneath it. Settings, the SQLite database, recordings
/// and downloaded models all live here. Directories are NOT created on call;
/// <see cref="EnsureDirectories"/> does it.
/// </summary>
public static class RalsavexPaths
{
    /// <summary>
    /// Null until UseDataDirForThisRun sets it, and read and written through Volatile so a value
    /// set on one thread is seen by readers on another.
    /// </summary>
    private static string? _dataDirForThisRun;

    /// <summary>
    /// The data folder this run uses: the one set by <see cref="UseDataDirForThisRun"/>, or else
    /// the current build profile's folder.
    /// </summary>
    public static string AppDataDir => Volatile.Read(in _dataDirForThisRun) ?? AppDataDirFor(AppConstants.Profile);

    /// <summary>Per-user data folder for a profile: <c>%LOCALAPPDATA%\&lt;profile folder&gt;</c>.</summary>
    public static string AppDataDirFor(BuildProfile profile) => Path.Combine(LocalAppData, profile.AppDataFolderName);

    /// <summary>The legacy data folder for a profile, or null when the profile has none.</summary>
    public static string? LegacyAppDataDirFor(BuildProfile profile) =>
        profile.LegacyAppDataFolderName is { Length: > 0 } folder
            ? Path.Combine(LocalAppData, folder)
            : null;

    /// <summary>
    /// Sets the data folder this run uses (call before the first <see cref="AppDataDir"/> read).
    /// </summary>
    public static void UseDataDirForThisRun(string directory) => Volatile.Write(ref _dataDirForThisRun, directory);

    /// <summary>
    /// Joined to AppDataDir on every access, so a path read before the override still points at the
    /// profile folder.
    /// </summary>
    public static string SettingsPath => Path.Combine(AppDataDir, "settings.json");
    public static string DatabasePath => Path.Combine(AppDataDir, "ralsavex.db");
    public static string RecordingsDir => Path.Combine(AppDataDir, "recordings");
    public static string ModelsDir => Path.Combine(AppDataDir, "models");

    /// <summary>Log files are written to <see cref="AppDataDir"/>.</summary>
    public static string LogDirectory => AppDataDir;

    /// <summary>Idempotent. Call at startup so the active folder always exists.</summary>
    public static void EnsureDirectories()
    {
        // CreateDirectory does nothing when the folder already exists, which is why repeat calls
        // are harmless.
        Directory.CreateDirectory(AppDataDir);
        Directory.CreateDirectory(RecordingsDir);
        Directory.CreateDirectory(ModelsDir);
    }

    private static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
}
