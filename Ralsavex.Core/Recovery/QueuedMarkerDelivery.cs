/*
 * After the server accepted a transcript: the recording's set gets its uploaded marker (holding
 * the server's transcript id) and loses the companions that mark it as still in delivery, so
 * retention can clean it once its window has passed.
 */
using Microsoft.Extensions.Logging;
using Ralsavex.Core.Audio;
using Ralsavex.Core.Storage;

namespace Ralsavex.Core.Recovery;

public static class QueuedMarkerDelivery
{
    /// <summary>
    /// Finds the recording of <paramref name="jobId"/> under <paramref name="recordingsRoot"/> by
    /// its queued marker (which holds the job id) and marks it delivered. A recording that is not
    /// there (moved, deleted) only logs. The uploaded marker is owned as the queued marker it
    /// replaces, which the processing tracked with the job's ownership context.
    /// </summary>
    public static async Task MarkDeliveredAsync(string recordingsRoot, Guid jobId, int transcriptId, ILogger log,
        IRecordingsOwnershipStore? ownership = null)
    {
        if (!Directory.Exists(recordingsRoot)) return;

        var sidecars = FindByQueuedMarker(recordingsRoot, jobId);
        if (sidecars is null)
        {
            log.LogDebug("Job {JobId}: no queued marker under the recordings folder; nothing to mark", jobId);
            return;
        }

        RecordingPathSafety.CheckAncestors(sidecars.UploadedMarkerPath);
        sidecars.WriteUploadedMarker(transcriptId);
        if (ownership is not null)
            await CaptureOwnershipContext.TrackAsync(ownership,
                await CaptureOwnershipContext.OfAsync(ownership, recordingsRoot, sidecars.QueuedMarkerPath).ConfigureAwait(false),
                sidecars.UploadedMarkerPath).ConfigureAwait(false);

        // The request goes first and the queued marker last: a crash in between still leaves the
        // set findable by its marker.
        File.Delete(sidecars.RequestPath);
        File.Delete(sidecars.QueuedMarkerPath);
        log.LogInformation("Job {JobId}: recording marked delivered (transcript {TranscriptId})", jobId, transcriptId);
    }

    private static RecordingSidecars? FindByQueuedMarker(string root, Guid jobId)
    {
        foreach (var marker in DataWipe.SafeFiles(root))
        {
            var name = Path.GetFileName(marker);
            if (!name.StartsWith("recording_", StringComparison.Ordinal)
                || !name.EndsWith("_queued.marker", StringComparison.Ordinal))
                continue;

            var timestamp = name["recording_".Length..^"_queued.marker".Length];
            string text;
            try { text = File.ReadAllText(marker).Trim(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }

            // An empty marker (an older writer) is matched by the id of its timestamp.
            var matches = Guid.TryParse(text, out var id)
                ? id == jobId
                : text.Length == 0 && RecordingJobId.ForTimestamp(timestamp) == jobId;
            if (matches)
                return new RecordingSidecars(Path.GetDirectoryName(marker)!, timestamp);
        }
        return null;
    }
}
