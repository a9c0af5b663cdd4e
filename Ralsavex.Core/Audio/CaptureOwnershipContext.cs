/*
 * Who a recording's files belong to and under which recordings root they were written; it
 * travels with the job and the upload journal as JSON.
 */
using System.Text.Json.Serialization;
using Ralsavex.Core.App;
using Ralsavex.Core.Storage;
using Serilog;

namespace Ralsavex.Core.Audio;

public sealed record CaptureOwnershipContext(
    [property: JsonPropertyName("recordings_root")] string RecordingsRoot,
    [property: JsonPropertyName("owner")] RecordingFileOwner Owner)
{
    /// <summary>
    /// Records files of a recording in the ownership store under <paramref name="context"/>, as the
    /// capture records its tracks, so retention, the move of the recordings folder and the data
    /// wipe may touch them outside the default folder. Best effort: nothing happens without a store
    /// or a context, a file that was never written, or has been removed since, is skipped, and one
    /// failure is only logged and does not stop the others.
    /// </summary>
    public static async Task TrackAsync(IRecordingsOwnershipStore? store, CaptureOwnershipContext? context,
        params string?[] paths)
    {
        if (store is null || context is null) return;
        foreach (var path in paths)
        {
            if (path is null || !File.Exists(path)) continue;
            try
            {
                await store.TrackAsync(context.RecordingsRoot,
                    Path.GetRelativePath(context.RecordingsRoot, path),
                    context.Owner.ServerOrigin == string.Empty ? "private_capture" : "capture", context.Owner,
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not persist the ownership of {File}", Path.GetFileName(path));
            }
        }
    }

    /// <summary>
    /// The context the store holds <paramref name="path"/> under, inside <paramref name="root"/>;
    /// null when the file is not owned by this profile or the store cannot be read (logged).
    /// </summary>
    public static async Task<CaptureOwnershipContext?> OfAsync(IRecordingsOwnershipStore store, string root, string path)
    {
        try
        {
            var relative = Path.GetRelativePath(root, path);
            var owned = await store.EnumerateOwnedAsync(root, AppConstants.Profile.CredentialTargetPrefix, CancellationToken.None)
                .ConfigureAwait(false);
            var file = owned.FirstOrDefault(entry =>
                string.Equals(entry.RelativePath, relative, RecordingPathSafety.Comparison));
            return file is null ? null : new CaptureOwnershipContext(root, file.Owner);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Log.Warning(ex, "Could not read the ownership of {File}", Path.GetFileName(path));
            return null;
        }
    }
}
