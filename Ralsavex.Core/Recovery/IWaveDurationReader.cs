/*
 * Reads how long a recorded WAV track lasts, for rebuilding a job from an orphan recording.
 */
namespace Ralsavex.Core.Recovery;

public interface IWaveDurationReader
{
    /// <summary>The track's length, or null when the file cannot be read as a WAV.</summary>
    TimeSpan? ReadDuration(string wavPath);
}
