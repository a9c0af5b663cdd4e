/*
 * Linear-interpolation resampler for a stream cut into packets: the fractional read position
 * and the last input frame carry over from one Process call to the next, so packet borders
 * leave no clicks or gaps.
 */
namespace Ralsavex.Core.Audio;

internal sealed class StreamingResampler
{
    private readonly int _channels;
    private readonly double _step;
    /// <summary>The last frame of the previous call; interpolation from it covers the border.</summary>
    private readonly float[] _previous;
    private bool _hasPrevious;
    /// <summary>Read position relative to the previous frame (0 = previous frame, 1 = first new frame).</summary>
    private double _position;

    public StreamingResampler(int inputRate, int outputRate, int channels)
    {
        if (inputRate <= 0 || outputRate <= 0 || channels <= 0)
            throw new ArgumentOutOfRangeException(nameof(inputRate), "Rates and channels must be positive");
        _channels = channels;
        _step = (double)inputRate / outputRate;
        _previous = new float[channels];
        _position = 1;
    }

    /// <summary>Resamples interleaved frames; returns the output frames produced so far.</summary>
    public float[] Process(float[] input)
    {
        int inputFrames = input.Length / _channels;
        if (inputFrames == 0) return [];

        var output = new List<float>((int)(inputFrames / _step) + 2 * _channels);
        if (!_hasPrevious)
        {
            // The very first frame has nothing before it: start exactly on it.
            Array.Copy(input, 0, _previous, 0, _channels);
            _hasPrevious = true;
            _position = 0;
        }

        // Index -1 is the carried-over previous frame; 0.. are this call's frames.
        while (_position < inputFrames)
        {
            int index = (int)Math.Floor(_position) - 1;
            double fraction = _position - Math.Floor(_position);
            for (int channel = 0; channel < _channels; channel++)
            {
                float a = index < 0 ? _previous[channel] : input[index * _channels + channel];
                float b = input[(index + 1) * _channels + channel];
                output.Add((float)(a + (b - a) * fraction));
            }
            _position += _step;
        }

        _position -= inputFrames;
        Array.Copy(input, (inputFrames - 1) * _channels, _previous, 0, _channels);
        return output.ToArray();
    }
}
