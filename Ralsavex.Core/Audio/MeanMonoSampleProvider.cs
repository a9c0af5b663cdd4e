/*
 * Pulls interleaved blocks from the source into _input, gathers them a frame at a time in _frame,
 * and writes each frame's average as one mono sample. Both buffers persist across Read calls, so a
 * frame split between source reads is still completed.
 */
using NAudio.Wave;

namespace Ralsavex.Core.Audio;

/// <summary>
/// Means the channels of a source into one, so a voice recorded on any single channel is kept instead of being
/// lost by a fold that only reads the first one.
/// </summary>
internal sealed class MeanMonoSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly float[] _frame;
    private int _filled;

    private readonly float[] _input;
    private int _readAt;
    private int _available;

    internal MeanMonoSampleProvider(ISampleProvider source)
    {
        _source = source;
        if (source.WaveFormat.Channels < 1) throw new ArgumentException("No input channels", nameof(source));
        _frame = new float[source.WaveFormat.Channels];
        // At least one frame long. A block need not hold a whole number of frames, as with 4,096
        // samples of 3-channel audio.
        _input = new float[Math.Max(4096, _frame.Length)];
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 1);
    }

    public WaveFormat WaveFormat { get; }

    public int Read(float[] buffer, int offset, int count)
    {
        int written = 0;
        while (written < count)
        {
            if (_readAt == _available)
            {
                _available = _source.Read(_input, 0, _input.Length);
                _readAt = 0;
                // When the source is exhausted, a partly filled frame stays in _frame and is not
                // emitted by this call.
                if (_available == 0) return written;
            }

            int take = Math.Min(_frame.Length - _filled, _available - _readAt);
            Array.Copy(_input, _readAt, _frame, _filled, take);
            _readAt += take;
            _filled += take;
            if (_filled < _frame.Length) continue;

            double sum = 0;
            foreach (var v in _frame) sum += v;
            // Example: stereo 0.2 and 0.4 give 0.3.
            buffer[offset + written++] = (float)(sum / _frame.Length);
            _filled = 0;
        }

        return written;
    }
}
