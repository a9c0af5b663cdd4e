/*
 * Keeps one earlier full installer on disk for rollback, and decides when installs and rollbacks
 * may run. PreviousPackageCache copies a package through a .part file, hashes it, moves it into
 * place and only then writes its JSON metadata through a .tmp file. OpenVerifiedAsync works in
 * reverse: it reads and checks the metadata, then opens the package and rehashes it under the same
 * handle it returns. QuietWindowPolicy is a set of pure checks over busy state, idle time and lock
 * state.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Ralsavex.Core.Diagnostics;
using Ralsavex.Core.Storage;

namespace Ralsavex.Core.Updates;

/// <summary>Сохранённый локально установщик, из которого можно развернуть
/// предыдущую версию.</summary>
public sealed record PreviousPackage(string Version, string FileName, string Sha256, long Size);

/// <summary>Last previous full installer retained for rollback. Only verified bytes
/// leave this cache — metadata alone identifies nothing on disk.</summary>
public sealed class PreviousPackageCache
{
    private string directory;

    public PreviousPackageCache(string directory) => this.directory = directory;

    private string PackagePath => Path.Combine(directory, "previous.nupkg");
    private string MetadataPath => Path.Combine(directory, "previous.json");

    /// <summary>
    /// The package is copied, flushed to disk and hashed before it replaces previous.nupkg, and the
    /// metadata is written only afterwards. A failure during the copy leaves the old pair
    /// untouched. A failure between the two moves leaves a new package under old metadata, which
    /// OpenVerifiedAsync then rejects with null.
    /// </summary>
    public async Task<PreviousPackage> RememberAsync(string source, string version, string fileName, CancellationToken ct)
    {
        // Checked first, so an invalid name throws InvalidDataException before any directory is
        // created or any byte is copied.
        ValidateName(fileName);
        RecordingPathSafety.CheckAncestors(directory);
        Directory.CreateDirectory(directory);
        var temp = PackagePath + ".part";
        await using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true))
        await using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
        {
            await input.CopyToAsync(output, ct).ConfigureAwait(false);
            await output.FlushAsync(ct).ConfigureAwait(false);
            output.Flush(flushToDisk: true);
        }
        var hash = await HashAsync(temp, ct).ConfigureAwait(false);
        var package = new PreviousPackage(version, fileName, hash, new FileInfo(temp).Length);
        File.Move(temp, PackagePath, overwrite: true);
        DurableFile.WriteAllText(MetadataPath + ".tmp", JsonSerializer.Serialize(package));
        File.Move(MetadataPath + ".tmp", MetadataPath, overwrite: true);
        return package;
    }

    /// <summary>Opens the cached package for reading and re-validates it under that
    /// handle: FileShare.Read keeps writers away, and a size-and-hash mismatch
    /// disposes the handle and names no bytes. The returned stream is therefore
    /// exactly what was verified.</summary>
    public async Task<(PreviousPackage Metadata, FileStream Package)?> OpenVerifiedAsync(CancellationToken ct)
    {
        // Missing files, or metadata larger than 8192 bytes, yield null before any path check or
        // parsing takes place.
        if (!File.Exists(MetadataPath) || new FileInfo(MetadataPath).Length > 8192 || !File.Exists(PackagePath))
            return null;
        RecordingPathSafety.CheckAncestors(directory);
        PreviousPackage? metadata;
        try { metadata = JsonSerializer.Deserialize<PreviousPackage>(File.ReadAllText(MetadataPath)); }
        catch (JsonException) { return null; }
        // Rejects metadata whose hash is not exactly 64 hex characters (the length of a SHA-256
        // hex string) or whose size is zero or negative.
        if (metadata is null || string.IsNullOrWhiteSpace(metadata.Version)
            || metadata.Sha256 is not { Length: 64 } || !metadata.Sha256.All(Uri.IsHexDigit)
            || metadata.Size <= 0)
            return null;
        // Unlike the checks above, a bad stored file name throws rather than returning null.
        ValidateName(metadata.FileName);
        var held = new FileStream(PackagePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        try
        {
            if (held.Length != metadata.Size
                || !Convert.ToHexString(await SHA256.HashDataAsync(held, ct).ConfigureAwait(false))
                    .Equals(metadata.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                held.Dispose();
                return null;
            }
            // Hashing read the stream to its end, so rewinding lets the caller read the package
            // from the start. The caller owns the returned stream and must dispose of it.
            held.Position = 0;
            return (metadata, held);
        }
        catch
        {
            // Any failure, including cancellation during hashing, disposes of the handle before
            // rethrowing, so no open stream escapes.
            held.Dispose();
            throw;
        }
    }

    private static void ValidateName(string name)
    {
        // The name must be a bare file name with no directory part and must end in -full.nupkg,
        // compared without regard to case. For example, sub/x-full.nupkg fails because GetFileName
        // returns only x-full.nupkg.
        if (string.IsNullOrWhiteSpace(name) || Path.GetFileName(name) != name || !name.EndsWith("-full.nupkg", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Invalid previous package filename.");
    }

    private static async Task<string> HashAsync(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false));
    }
}

/// <summary>
/// Both gates require the feature to be enabled, no activity to be busy, and at least 10 idle
/// minutes or a locked session. Install also requires a first sighting at least 24 hours old that
/// is not in the future. For example, an offer first seen 25 hours ago with 12 idle minutes passes,
/// while one seen 23 hours ago does not.
/// </summary>
public static class QuietWindowPolicy
{
    /// <summary>
    /// True when any one of the six activities is running.
    /// </summary>
    public static bool IsBusy(App.IBusyState state) =>
        state.IsRecording || state.IsDictating || state.IsProcessing
        || state.IsCallActive || state.IsUploading || state.IsDownloading;

    /// <summary>Install needs idle >=10 min (or the session already locked), plus a >=24 h self-deferral.</summary>
    public static bool CanInstall(DateTimeOffset firstSeen, DateTimeOffset now, TimeSpan idleFor, bool locked, bool busy, bool declined, bool enabled) =>
        enabled && !busy && !declined && firstSeen <= now && now - firstSeen >= TimeSpan.FromHours(24)
        && (locked || idleFor >= TimeSpan.FromMinutes(10));

    /// <summary>Automatic rollback has no self-deferral and requires the same 10-minute quiet window.</summary>
    public static bool CanRollback(TimeSpan idleFor, bool locked, bool busy, bool enabled) =>
        enabled && !busy && (locked || idleFor >= TimeSpan.FromMinutes(10));

    /// <summary>
    /// Joins version, URL, hash and signature with a pipe character, so a change in any one of them
    /// gives a different identity even when the version is unchanged.
    /// </summary>
    public static string Identity(OwnUpdateDecision decision) =>
        $"{decision.Version}|{decision.Url}|{decision.Sha256}|{decision.Signature}";
}
