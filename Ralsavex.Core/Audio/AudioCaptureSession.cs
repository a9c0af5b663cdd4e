/*
 * One WAV track of a recording. The file keeps one format from start to stop (48 kHz, 16-bit,
 * mono for the microphone, stereo for the system audio) whatever the devices deliver, so a device
 * switch mid-recording only changes the input conversion. Packets that say where they end on the
 * capture clock keep the track in step with time: a gap (a loopback that delivers nothing while
 * nothing plays, a device switch) is filled with silence, so both tracks of a recording line up.
 * Paused time is left out of the file and out of that reckoning.
 */
using NAudio.Wave;

namespace Ralsavex.Core.Audio;

internal sealed class AudioCaptureSession : IDisposable
{
    public const int SampleRate = 48_000;

    /// <summary>A gap shorter than this is jitter, not missing audio.</summary>
    internal static readonly TimeSpan GapTolerance = TimeSpan.FromMilliseconds(100);

    /// <summary>The RIFF sizes are 32-bit; the header takes the rest.</summary>
    internal const long MaxDataBytes = uint.MaxValue - 1024;

    private readonly object _lock = new();
    private readonly WaveFileWriter _writer;
    private readonly int _channels;
    private readonly Func<TimeSpan> _clock;
    private WaveFormat _input;
    private StreamingResampler? _resampler;
    /// <summary>Where sample 0 lies on the capture clock, moved on by every pause.</summary>
    private TimeSpan _origin;
    private long _framesWritten;
    private bool _paused;
    private TimeSpan _pausedAt;
    private bool _limitReported;
    private bool _disposed;

    public AudioCaptureSession(string path, WaveFormat inputFormat, int channels, TimeSpan startedAt, Func<TimeSpan> clock)
    {
        Path = path;
        _channels = channels;
        _clock = clock;
        _origin = startedAt;
        _input = inputFormat;
        _resampler = CreateResampler(inputFormat);
        _writer = new WaveFileWriter(path, new WaveFormat(SampleRate, 16, channels));
    }

    public string Path { get; }

    public void Write(byte[] buffer, int count, TimeSpan? capturedEnd)
    {
        if (count <= 0) return;
        lock (_lock)
        {
            if (_disposed || _paused) return;

            var samples = PcmConverter.ReadAsFloatSamples(buffer, count, _input);
            var inputFrames = samples.Length / Math.Max(1, _input.Channels);
            samples = AdaptChannels(samples, _input.Channels);
            if (_resampler is not null)
                samples = _resampler.Process(samples);

            if (capturedEnd is { } end && _input.SampleRate > 0)
            {
                var start = end - TimeSpan.FromSeconds((double)inputFrames / _input.SampleRate);
                var expected = _origin + TimeSpan.FromSeconds((double)_framesWritten / SampleRate);
                var gap = start - expected;
                if (gap > GapTolerance)
                    WriteSilence((long)(gap.TotalSeconds * SampleRate));
            }

            WriteSamples(samples);
        }
    }

    public void SetPaused(bool paused)
    {
        lock (_lock)
        {
            if (paused == _paused) return;
            _paused = paused;
            if (paused)
            {
                _pausedAt = _clock();
            }
            else
            {
                // The paused span is not in the file, so the track's time reckoning skips it too.
                _origin += _clock() - _pausedAt;
            }
        }
    }

    /// <summary>The next packets come in this format (a new device); the file's format stays.</summary>
    public void UpdateInputFormat(WaveFormat inputFormat)
    {
        lock (_lock)
        {
            _input = inputFormat;
            _resampler = CreateResampler(inputFormat);
        }
    }

    /// <summary>Writes the WAV sizes for what is on disk, so a file cut off by sleep still reads.</summary>
    public void QuiesceForSuspend()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _writer.Flush();
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            _writer.Dispose();
        }
    }

    private StreamingResampler? CreateResampler(WaveFormat input) =>
        input.SampleRate == SampleRate ? null : new StreamingResampler(input.SampleRate, SampleRate, _channels);

    private float[] AdaptChannels(float[] samples, int inputChannels)
    {
        if (inputChannels == _channels) return samples;
        if (_channels == 1) return PcmConverter.MeanToMono(samples, inputChannels);
        // A stereo track: fold down anything wider, copy mono to both sides.
        return inputChannels == 1
            ? PcmConverter.UpmixToStereo(samples)
            : PcmConverter.FoldDownToStereo(samples, inputChannels);
    }

    private void WriteSilence(long frames)
    {
        var chunk = new byte[SampleRate * _channels * 2];
        while (frames > 0)
        {
            var take = (int)Math.Min(frames, SampleRate);
            if (!Reserve(take * _channels * 2)) return;
            _writer.Write(chunk, 0, take * _channels * 2);
            _framesWritten += take;
            frames -= take;
        }
    }

    private void WriteSamples(float[] samples)
    {
        if (samples.Length == 0) return;
        var bytes = new byte[samples.Length * 2];
        for (int i = 0; i < samples.Length; i++)
        {
            var value = (short)Math.Round(Math.Clamp(samples[i], -1f, 1f) * short.MaxValue);
            bytes[i * 2] = (byte)value;
            bytes[i * 2 + 1] = (byte)(value >> 8);
        }
        if (!Reserve(bytes.Length)) return;
        _writer.Write(bytes, 0, bytes.Length);
        _framesWritten += samples.Length / _channels;
    }

    /// <summary>
    /// False when the bytes would take the file past the WAV limit. The first refusal throws, so
    /// the capture reports it; later audio is dropped quietly and the file stays valid.
    /// </summary>
    private bool Reserve(int bytes)
    {
        if (_writer.Length + bytes <= MaxDataBytes) return true;
        if (_limitReported) return false;
        _limitReported = true;
        throw new RecordingFileLimitException(Path);
    }
}
