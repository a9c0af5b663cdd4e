using System;
using System.Security.Cryptography;

namespace Ralsavex.Core.Transcription;

/// <summary>
/// Detects whether an already-downloaded model file no longer matches its pinned hash.
/// The downloaders verify once, right after the network write; this checks a file that has
/// been on disk since. The file is read sequentially.
/// </summary>
public static class ModelIntegrity
{
    /// <summary>True if the variant is known and the file's SHA-256 differs from the pinned one.</summary>
    public static bool IsCorrupt(string modelPath, string variant) =>
        WhisperModelCatalog.TryGet(variant, out var entry) && DiffersFromHash(modelPath, entry.ExpectedSha256);

    /// <summary>
    /// Hashes the whole file; throws if it is missing or cannot be opened.
    /// </summary>
    public static bool DiffersFromHash(string modelPath, string expectedSha256)
    {
        using var stream = new FileStream(
            modelPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan);
        var actual = Convert.ToHexString(SHA256.HashData(stream));
        return !string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Deletes the model and its sidecar. The file is downloaded again on the next use.
    /// </summary>
    public static void Discard(string modelPath)
    {
        // The model goes first; the sidecar is removed only when it exists.
        File.Delete(modelPath);
        var sidecar = WhisperModelDownloader.SidecarPath(modelPath);
        if (File.Exists(sidecar)) File.Delete(sidecar);
    }
}
