/*
 * Saves a transcript as `recording_<timestamp>_transcript.json` next to the recording's microphone
 * track. The file is written to a temp name and moved over the target, as the recording's other
 * sidecars are, so a reader never sees half a transcript.
 */
using System.Text.Json;
using Ralsavex.Core.Models;

namespace Ralsavex.Core.Pipeline;

public sealed class JsonTranscriptPersistence : ITranscriptPersistence
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static string PathFor(string micPath)
    {
        var directory = Path.GetDirectoryName(micPath) ?? ".";
        var name = Path.GetFileName(micPath);
        var stem = name.EndsWith("_mic.wav", StringComparison.Ordinal)
            ? name[..^"_mic.wav".Length]
            : Path.GetFileNameWithoutExtension(name);
        return Path.Combine(directory, stem + "_transcript.json");
    }

    public async Task<string> SaveAsync(ProcessingJob job, Transcript transcript, CancellationToken cancellationToken)
    {
        var path = PathFor(job.MicPath);
        var tempPath = path + ".tmp";
        await using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await JsonSerializer.SerializeAsync(stream, new { segments = transcript.Segments }, Options, cancellationToken)
                .ConfigureAwait(false);
        }
        File.Move(tempPath, path, overwrite: true);
        return path;
    }
}
