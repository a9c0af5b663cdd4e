/*
 * A WAV track cannot grow past 4 GB: its RIFF sizes are 32-bit.
 */
namespace Ralsavex.Core.Audio;

public sealed class RecordingFileLimitException(string path)
    : IOException($"The recording file {Path.GetFileName(path)} reached the 4 GB WAV limit")
{
    public string FilePath { get; } = path;
}
