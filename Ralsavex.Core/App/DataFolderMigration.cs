using System.Globalization;
using System.Text.RegularExpressions;
using Ralsavex.Core.Storage;

namespace Ralsavex.Core.App;

/// <summary>
/// Moves the user's data out of an old release's folder into the
/// current data folder.
///
/// <para>Every file move uses <see cref="File.Move(string,string,bool)"/>
/// with overwrite:false, so nothing already in the data folder is
/// replaced. The settings files and the database move together and are
/// moved back if any of them fails. When the data folder already holds
/// settings or a database, the legacy copies are moved aside under a
/// timestamped <c>.legacy-</c> suffix. Directories are moved whole or
/// merged file by file; files that already exist at the destination are
/// left behind.</para>
///
/// <para>Failures never stop the host from starting: the folder keeps
/// what it had.</para>
/// </summary>
public static class DataFolderMigration
{
    /// <summary>
    /// Settings files owned by the shell, and the backup the settings
    /// store keeps.
    /// </summary>
    internal static readonly string[] SettingsFiles =
        ["settings.json", "settings.json.bak"];

    /// <summary>The SQLite database plus its WAL pair.</summary>
    internal static readonly string[] DatabaseFiles =
        ["ralsavex.db", "ralsavex.db-wal", "ralsavex.db-shm"];

    internal static readonly string[] DataDirectories =
    [
        "recordings",
        "models",
        "dictation",
        "dumps",
        "diagnostics-queue",
        "updates",
        "updater",
    ];

    /// <summary>
    /// Recognised single files, moved only when the data folder has no
    /// entry of the same name.
    /// </summary>
    internal static readonly string[] DataFiles =
    [
        "notifications.json",
        "session.json",
        "update-guard.json",
        "crash-restarts.json",
        "uninstall.log",
    ];

    /// <summary>
    /// <see cref="Run"/> for the profile's folders, followed by pointing
    /// <see cref="RalsavexPaths"/> back at the legacy folder when the
    /// settings and queue could not be moved.
    /// </summary>
    public static DataMigrationResult RunForProfile(BuildProfile profile)
    {
        // A null legacy folder means this profile has nothing to migrate from.
        var legacyDir = RalsavexPaths.LegacyAppDataDirFor(profile);
        if (legacyDir is null)
            return DataMigrationResult.Nothing;

        var result = Run(legacyDir, RalsavexPaths.AppDataDirFor(profile), DateTime.UtcNow);
        // Settings and queue stayed in the legacy folder, so this run reads from there instead of
        // an empty data folder.
        if (result.KeepUsingLegacyFolder)
            RalsavexPaths.UseDataDirForThisRun(legacyDir);
        return result;
    }

    /// <summary>
    /// The rollback scan against the profile's real folders.
    /// </summary>
    public static IReadOnlyList<(string Name, DataMigrationResult Result)> RunFromSetupRollback(
        BuildProfile profile)
    {
        var legacyDir = RalsavexPaths.LegacyAppDataDirFor(profile);
        return legacyDir is null
            ? []
            : RunFromSetupRollback(legacyDir, RalsavexPaths.AppDataDirFor(profile), DateTime.UtcNow);
    }

    /// <summary>
    /// Runs the migration for every sibling folder setup preserved (see
    /// <see cref="FindSetupRollbackDirs"/>), newest data first, and
    /// reports the folders where something happened.
    /// </summary>
    public static IReadOnlyList<(string Name, DataMigrationResult Result)> RunFromSetupRollback(
        string legacyDir,
        string dataDir,
        DateTime nowUtc)
    {
        var results = new List<(string, DataMigrationResult)>();
        var index = 0;
        foreach (var folder in FindSetupRollbackDirs(legacyDir))
        {
            // Each folder gets its own second so the moved-aside names stay distinct.
            var result = Run(folder, dataDir, nowUtc.AddSeconds(index++));
            if (result.Status != DataMigrationStatus.NothingToMove)
                results.Add((Path.GetFileName(folder), result));
        }
        return results;
    }

    /// <summary>
    /// Sibling folders named like the legacy folder plus a dot and a
    /// 16-character suffix (matched case-insensitively) that still look
    /// like app folders (a <c>current</c> folder or an <c>Update.exe</c>),
    /// ordered by their newest settings or database write. Empty on any
    /// error.
    /// </summary>
    public static IReadOnlyList<string> FindSetupRollbackDirs(string legacyDir)
    {
        try
        {
            var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(legacyDir));
            var parent = Path.GetDirectoryName(fullPath);
            var name = Path.GetFileName(fullPath);
            if (string.IsNullOrEmpty(parent) || string.IsNullOrEmpty(name) || !Directory.Exists(parent))
                return [];

            // Matches only the folder name, a dot and exactly 16 letters or digits; the wildcard
            // enumeration alone would also accept other suffixes.
            var pattern = new Regex(
                "^" + Regex.Escape(name) + @"\.[A-Za-z0-9]{16}$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            return Directory.EnumerateDirectories(parent, name + ".*")
                .Where(dir => pattern.IsMatch(Path.GetFileName(dir)))
                .Where(dir => Directory.Exists(Path.Combine(dir, "current")) ||
                              File.Exists(Path.Combine(dir, "Update.exe")))
                .OrderByDescending(LastDataWrite)
                .ToList();
        }
        catch (Exception)
        {
            return [];
        }
    }

    private static DateTime LastDataWrite(string dir)
    {
        // A folder with none of these files sorts last with DateTime.MinValue.
        var latest = DateTime.MinValue;
        foreach (var name in SettingsFiles.Concat(DatabaseFiles))
        {
            var path = Path.Combine(dir, name);
            if (File.Exists(path) && File.GetLastWriteTimeUtc(path) > latest)
                latest = File.GetLastWriteTimeUtc(path);
        }
        return latest;
    }

    /// <summary>
    /// Moves every recognised name from <paramref name="legacyDir"/> into
    /// <paramref name="dataDir"/>. <paramref name="nowUtc"/> is stamped
    /// onto names moved aside. Never throws.
    /// </summary>
    public static DataMigrationResult Run(string legacyDir, string dataDir, DateTime nowUtc)
    {
        try
        {
            // Migrating a folder onto itself would treat every file as already taken.
            if (!Directory.Exists(legacyDir) || SamePath(legacyDir, dataDir))
                return DataMigrationResult.Nothing;

            var present = new HashSet<string>(
                Directory.EnumerateFileSystemEntries(legacyDir).Select(p => Path.GetFileName(p) ?? p),
                StringComparer.OrdinalIgnoreCase);
            // A folder with none of the recognised names is left untouched and reported as
            // NothingToMove.
            if (!present.Any(IsOurs))
                return DataMigrationResult.Nothing;

            var moved = new List<string>();
            var left = new List<string>();
            // Example: 2024-01-02 03:04:05 UTC gives "20240102_030405", used in the ".legacy-"
            // suffix.
            var stamp = nowUtc.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);

            void MoveAsideGroup(string[] group, bool inUse)
            {
                var names = group.Where(present.Contains).ToList();
                if (names.Count == 0)
                    return;
                if (TryMoveAll(names, legacyDir, dataDir, inUse ? ".legacy-" + stamp : null))
                    moved.AddRange(names);
                else
                    left.AddRange(names);
            }

            try
            {
                Directory.CreateDirectory(dataDir);
            }
            catch (Exception)
            {
                // Without the data folder nothing can move, so every recognised name is reported
                // as left behind and the legacy folder stays in use.
                return NotMoved(present);
            }

            var settingsAndDatabase = SettingsFiles.Concat(DatabaseFiles).Where(present.Contains).ToList();
            if (settingsAndDatabase.Count > 0)
            {
                var settingsTaken = File.Exists(Path.Combine(dataDir, "settings.json"));
                var databaseTaken = File.Exists(Path.Combine(dataDir, "ralsavex.db"));
                // Settings and database move as one unit only when the data folder has neither, so
                // they never come from different folders.
                if (!settingsTaken && !databaseTaken)
                {
                    // If that all-or-nothing move fails, the run stops before directories and
                    // other files, keeping the legacy folder whole.
                    if (!TryMoveAll(settingsAndDatabase, legacyDir, dataDir, null))
                        return NotMoved(present);
                    moved.AddRange(settingsAndDatabase);
                }
                else
                {
                    // Each group is moved aside under the stamp when its main file is taken, or
                    // moved as-is otherwise; groups succeed or fail separately.
                    MoveAsideGroup(SettingsFiles, settingsTaken);
                    MoveAsideGroup(DatabaseFiles, databaseTaken);
                }
            }

            foreach (var dir in DataDirectories.Where(present.Contains))
                MoveOrMergeDirectory(Path.Combine(legacyDir, dir), Path.Combine(dataDir, dir), dir, moved, left);

            // Ordinal sort keeps the reported order stable across runs.
            foreach (var name in present.Where(IsOtherDataFile).OrderBy(n => n, StringComparer.Ordinal))
            {
                var target = Path.Combine(dataDir, name);
                // A name that already exists in the data folder is never replaced; the legacy copy
                // stays and is reported.
                if (File.Exists(target) || Directory.Exists(target))
                    left.Add(name);
                else if (TryMoveFile(Path.Combine(legacyDir, name), target))
                    moved.Add(name);
                else
                    left.Add(name);
            }

            // Any leftover makes the result MovedWithLeftovers even when most entries moved.
            var status = moved.Count == 0 && left.Count == 0
                ? DataMigrationStatus.NothingToMove
                : left.Count == 0
                    ? DataMigrationStatus.Moved
                    : DataMigrationStatus.MovedWithLeftovers;
            return new DataMigrationResult(status, moved, left);
        }
        catch (Exception)
        {
            // Any unexpected error is reported as NothingToMove so startup continues.
            return DataMigrationResult.Nothing;
        }
    }

    internal static bool IsOurs(string name) =>
        SettingsFiles.Contains(name, StringComparer.OrdinalIgnoreCase) ||
        DatabaseFiles.Contains(name, StringComparer.OrdinalIgnoreCase) ||
        DataDirectories.Contains(name, StringComparer.OrdinalIgnoreCase) ||
        IsOtherDataFile(name);

    internal static bool IsOtherDataFile(string name) =>
        DataFiles.Contains(name, StringComparer.OrdinalIgnoreCase) ||
        (name.StartsWith("debug", StringComparison.OrdinalIgnoreCase) &&
         name.EndsWith(".log", StringComparison.OrdinalIgnoreCase)) ||
        name.StartsWith("settings.json.broken-", StringComparison.OrdinalIgnoreCase) ||
        (name.StartsWith("ralsavex.db", StringComparison.OrdinalIgnoreCase) &&
         name.Contains(".broken-", StringComparison.OrdinalIgnoreCase)) ||
        (name.StartsWith("ralsavex.recovered-", StringComparison.OrdinalIgnoreCase) &&
         (name.EndsWith(".db", StringComparison.OrdinalIgnoreCase) ||
          name.EndsWith(".db-wal", StringComparison.OrdinalIgnoreCase) ||
          name.EndsWith(".db-shm", StringComparison.OrdinalIgnoreCase) ||
          name.EndsWith(".db.salvaged", StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Lists every recognised name as left behind, in ordinal order, with nothing moved.
    /// </summary>
    private static DataMigrationResult NotMoved(HashSet<string> present) =>
        new(DataMigrationStatus.SettingsAndQueueNotMoved,
            [],
            present.Where(IsOurs).OrderBy(n => n, StringComparer.Ordinal).ToList());

    /// <summary>
    /// Moves all names or none: on the first failure, the files already
    /// moved are moved back.
    /// </summary>
    private static bool TryMoveAll(IReadOnlyList<string> names, string fromDir, string toDir, string? suffix)
    {
        var done = new List<(string From, string To)>();
        foreach (var name in names)
        {
            var from = Path.Combine(fromDir, name);
            var to = Path.Combine(toDir, suffix is null ? name : InsertSuffix(name, suffix));
            if (!TryMoveFile(from, to))
            {
                // Rolls back in reverse order; a failed move back is ignored and leaves that file
                // at its destination.
                for (var i = done.Count - 1; i >= 0; i--)
                    TryMoveFile(done[i].To, done[i].From);
                return false;
            }
            done.Add((from, to));
        }
        return true;
    }

    /// <summary>
    /// Puts the suffix before SQLite's <c>-wal</c>/<c>-shm</c> so the
    /// sidecars keep matching their database.
    /// </summary>
    internal static string InsertSuffix(string name, string suffix)
    {
        foreach (var sqliteSuffix in new[] { "-wal", "-shm" })
        {
            if (name.EndsWith(sqliteSuffix, StringComparison.OrdinalIgnoreCase))
                return name[..^sqliteSuffix.Length] + suffix + sqliteSuffix;
        }
        return name + suffix;
    }

    private static void MoveOrMergeDirectory(
        string from,
        string to,
        string relative,
        List<string> moved,
        List<string> left)
    {
        if (!Directory.Exists(to))
        {
            try
            {
                // A whole-directory move fails across volumes or when the folder is locked; the
                // per-file merge then moves what it can.
                Directory.Move(from, to);
                moved.Add(relative);
                return;
            }
            catch (Exception)
            {
                // Fall through and merge file by file.
            }
        }

        try
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.EnumerateFiles(from))
            {
                var name = Path.GetFileName(file);
                var relativeName = relative + "/" + name;
                var target = Path.Combine(to, name);
                // Existing destination entries are kept; the legacy one stays and is recorded as
                // relative/name.
                if (File.Exists(target) || Directory.Exists(target))
                    left.Add(relativeName);
                else if (TryMoveFile(file, target))
                    moved.Add(relativeName);
                else
                    left.Add(relativeName);
            }

            foreach (var dir in Directory.EnumerateDirectories(from))
            {
                var name = Path.GetFileName(dir);
                MoveOrMergeDirectory(dir, Path.Combine(to, name), relative + "/" + name, moved, left);
            }
        }
        catch (Exception)
        {
            // An enumeration failure reports the whole directory as left, even when some files
            // inside already moved.
            left.Add(relative);
            return;
        }

        try
        {
            // The source is removed only when the merge emptied it, so nothing left behind is
            // deleted.
            if (!Directory.EnumerateFileSystemEntries(from).Any())
                Directory.Delete(from);
        }
        catch (Exception)
        {
            // An empty leftover directory is harmless.
        }
    }

    private static bool TryMoveFile(string from, string to)
    {
        try
        {
            // overwrite:false makes an existing target fail the move instead of replacing it.
            File.Move(from, to, overwrite: false);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static bool SamePath(string a, string b) =>
        string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
            StringComparison.OrdinalIgnoreCase);
}
