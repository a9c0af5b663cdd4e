/*
 * Copies Mini's settings and debug logs from the old shared "PelbeRel" folder, or from setup
 * rollback folders, into the profile's own data folder. Only the plain production profile is
 * migrated. Each accepted file is copied to a uniquely named temporary file, checked against a
 * snapshot of the source, and then renamed into place. Existing destination entries are never
 * overwritten. A reparse point anywhere on the source or target path stops the run with an
 * IOException, as does any failure to copy settings.json.
 */
using System.IO;
using System.Text.RegularExpressions;
using Ralsavex.Core.App;

namespace PelbeRel;

/// <summary>
/// One-time move of Mini settings/logs from the shared PelbeRel folder to its profile folder.
/// </summary>
internal static class MiniDataFolderMigration
{
    /// <summary>
    /// Accepts "debug.log" with an optional eight-digit block and an optional underscore plus three
    /// digits, such as "debug12345678_001.log" or "debug_001.log"; "debug_1.log" is rejected.
    /// </summary>
    private static readonly Regex LogName = new(
        @"^debug(?:[0-9]{8})?(?:_[0-9]{3})?\.log$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Returns how many files were copied. A null localAppData falls back to the current user's
    /// LocalApplicationData folder.
    /// </summary>
    internal static int RunForProfile(BuildProfile profile, string? localAppData = null)
    {
        // Only the plain production profile shares the old "PelbeRel" folder; every other
        // profile returns 0 and touches nothing.
        if (profile.Name != BuildProfile.Production.Name || profile.IsCustomServerBuild)
        {
            return 0;
        }

        var local = localAppData
            ?? System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.LocalApplicationData);
        // For production the target is "PelbeRel Data" (from MiniPaths.DataFolderFor), so source
        // and target never coincide.
        return CopyKnownFiles(
            Path.Combine(local, "PelbeRel"),
            Path.Combine(local, MiniPaths.DataFolderFor(profile)));
    }

    /// <summary>
    /// Uninstall rollback temporarily moves data to an isolated folder. The next fresh
    /// install copies only known settings/log files and refuses reparse points.
    /// </summary>
    internal static int RunFromSetupRollback(BuildProfile profile, string? localAppData = null)
    {
        if (profile.Name != BuildProfile.Production.Name || profile.IsCustomServerBuild)
        {
            return 0;
        }

        var local = localAppData
            ?? System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
        var target = Path.Combine(local, MiniPaths.DataFolderFor(profile));
        var copied = 0;
        foreach (var rollback in DataFolderMigration.FindSetupRollbackDirs(Path.Combine(local, "PelbeRel")))
        {
            try
            {
                // Every rollback folder copies into the same target, and existing files are
                // skipped, so the first folder supplying a given name wins.
                copied += CopyKnownFiles(rollback, target);
            }
            catch (Exception)
            {
                // A corrupt backup must not prevent a fresh installation; the backup remains.
            }
        }

        return copied;
    }

    /// <summary>
    /// Exceptions for settings.json propagate to the caller; RunFromSetupRollback swallows them,
    /// RunForProfile does not.
    /// </summary>
    private static int CopyKnownFiles(string legacy, string target)
    {
        if (!Directory.Exists(legacy)) return 0;
        // Both checks run before CreateDirectory, so a linked target is refused before anything is
        // created inside it.
        RequireNoReparse(legacy);
        RequireNoReparse(target);
        Directory.CreateDirectory(target);
        var copied = 0;
        // Only the top level of the legacy folder is enumerated; subfolders are ignored.
        foreach (var file in Directory.EnumerateFiles(legacy))
        {
            var name = Path.GetFileName(file);
            if (name != "settings.json"
                && name != "settings.json.bak"
                && !LogName.IsMatch(name))
            {
                continue;
            }

            var destination = Path.Combine(target, name);
            if (File.Exists(destination) || Directory.Exists(destination)) continue;
            RequireNoReparse(file);
            // The temporary name sits in the target folder with a random GUID, so the later
            // File.Move is a rename within one folder.
            var temp = destination + ".migration-" + Guid.NewGuid().ToString("N");
            try
            {
                var source = new FileInfo(file);
                var expectedLength = source.Length;
                var expectedWriteUtc = source.LastWriteTimeUtc;
                // The source is opened allowing others to write or delete it, so a running older
                // version is not blocked; the length and timestamp check below catches such
                // changes.
                using (var input = new FileStream(file, FileMode.Open,
                    FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                using (var output = new FileStream(temp, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None))
                {
                    input.CopyTo(output);
                    // Flushing to disk before the rename keeps a half-written file from appearing
                    // under the final name.
                    output.Flush(flushToDisk: true);
                }

                var after = new FileInfo(file);
                if (after.Length != expectedLength || after.LastWriteTimeUtc != expectedWriteUtc)
                {
                    throw new IOException("Старые настройки Mini изменились во время "
                        + "переноса. Закройте предыдущую версию и повторите запуск.");
                }

                // File.Move without overwrite throws if the destination appeared since the
                // existence check.
                File.Move(temp, destination);
                copied++;
            }
            catch (Exception) when (name != "settings.json")
            {
                // Only the settings file is required; a backup or log may be skipped.
            }
            finally
            {
                try { if (File.Exists(temp)) File.Delete(temp); }
                catch (Exception)
                {
                    // A stale temp file is harmless.
                }
            }
        }

        return copied;
    }

    /// <summary>
    /// Walks from the full path up through every parent; GetDirectoryName returns null at the root,
    /// which ends the loop. Missing parts, such as a target not yet created, are skipped.
    /// </summary>
    private static void RequireNoReparse(string path)
    {
        for (var current = Path.GetFullPath(path);
             !string.IsNullOrEmpty(current);
             current = Path.GetDirectoryName(current))
        {
            if (!File.Exists(current) && !Directory.Exists(current)) continue;
            var attributes = File.GetAttributes(current);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("Папка данных Mini содержит ссылку. "
                    + "Автоматический перенос отменён.");
            }
        }
    }
}
