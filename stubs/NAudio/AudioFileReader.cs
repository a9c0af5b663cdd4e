/*
 * Stand-in for NAudio's AudioFileReader, which sits in the umbrella NAudio package (that package
 * needs NAudio.WinForms, not served here). Only what Core's AAC merger calls, for WAV files:
 * samples as floats, the file's format and length.
 */
namespace NAudio.Wave;

public sealed class AudioFileReader : ISampleProvider, IDisposable
{
    private readonly WaveFileReader _reader;
    private readonly ISampleProvider _samples;

    public AudioFileReader(string fileName)
    {
        _reader = new WaveFileReader(fileName);
        _samples = _reader.ToSampleProvider();
    }

    /// <summary>The samples' format: IEEE float at the file's rate and channel count.</summary>
    public WaveFormat WaveFormat => _samples.WaveFormat;

    public TimeSpan TotalTime => _reader.TotalTime;

    public int Read(float[] buffer, int offset, int count) => _samples.Read(buffer, offset, count);

    public void Dispose() => _reader.Dispose();
}
