/*
 * Merges the two tracks of a recording into one file.
 */
namespace Ralsavex.Core.Audio;

public interface IAudioMerger
{
    Task MergeAsync(string micPath, string systemPath, string outputPath, CancellationToken ct);
}
