/*
 * STAND-IN, not the sherpa-onnx binding (org.k2fsa.sherpa.onnx is not served here). It keeps the
 * binding's shape for the members Ralsavex.Core calls and detects speech by signal energy instead
 * of the Silero model: a window whose RMS level reaches SileroVad.Threshold × 0.02 (0.5 → 0.01,
 * about −40 dBFS) is speech. A segment opens at the first speech window, closes after
 * MinSilenceDuration of silence (or at MaxSpeechDuration, or on Flush) and is queued when it holds
 * at least MinSpeechDuration of audio. As in the binding, a Silero model file that does not exist
 * leaves the native handle null.
 */
using System.Runtime.InteropServices;

namespace SherpaOnnx;

public struct SileroVadModelConfig
{
    public string Model;
    public float Threshold;
    public float MinSilenceDuration;
    public float MinSpeechDuration;
    public int WindowSize;
    public float MaxSpeechDuration;
}

public struct VadModelConfig
{
    public SileroVadModelConfig SileroVad;
    public int SampleRate;
    public int NumThreads;
    public string Provider;
    public int Debug;
}

/// <summary>One detected stretch of speech: its first sample in the stream and its samples.</summary>
public sealed class SpeechSegment
{
    internal SpeechSegment(int start, float[] samples)
    {
        Start = start;
        Samples = samples;
    }

    public int Start { get; }

    public float[] Samples { get; }
}

public sealed class VoiceActivityDetector : IDisposable
{
    private const double RmsPerThreshold = 0.02;

    private HandleRef _handle;
    private readonly int _window;
    private readonly double _rmsThreshold;
    private readonly int _minSilence;
    private readonly int _minSpeech;
    private readonly int _maxSpeech;
    private readonly Queue<SpeechSegment> _ready = new();
    private readonly List<float> _pending = new();
    private readonly List<float> _speech = new();
    private int _position;
    private int _speechStart = -1;
    private int _silentSamples;

    public VoiceActivityDetector(VadModelConfig config, float bufferSizeInSeconds)
    {
        var rate = config.SampleRate > 0 ? config.SampleRate : 16000;
        var silero = config.SileroVad;
        _window = silero.WindowSize > 0 ? silero.WindowSize : 512;
        _rmsThreshold = (silero.Threshold > 0 ? silero.Threshold : 0.5f) * RmsPerThreshold;
        _minSilence = (int)(Math.Max(0, silero.MinSilenceDuration) * rate);
        _minSpeech = (int)(Math.Max(0, silero.MinSpeechDuration) * rate);
        _maxSpeech = silero.MaxSpeechDuration > 0 ? (int)(silero.MaxSpeechDuration * rate) : int.MaxValue;
        _handle = new HandleRef(this, File.Exists(silero.Model) ? Energy.NextHandle() : IntPtr.Zero);
    }

    public void AcceptWaveform(float[] samples)
    {
        _pending.AddRange(samples);
        var whole = _pending.Count / _window * _window;
        if (whole == 0) return;
        var windows = _pending.GetRange(0, whole).ToArray();
        _pending.RemoveRange(0, whole);
        for (var offset = 0; offset < whole; offset += _window) AcceptWindow(windows, offset, _window);
    }

    public bool IsEmpty() => _ready.Count == 0;

    public SpeechSegment Front() =>
        _ready.Count > 0 ? _ready.Peek() : throw new InvalidOperationException("No speech segment is queued.");

    public void Pop()
    {
        if (_ready.Count > 0) _ready.Dequeue();
    }

    /// <summary>Closes the segment still open at the end of the audio.</summary>
    public void Flush()
    {
        if (_pending.Count > 0)
        {
            var rest = _pending.ToArray();
            _pending.Clear();
            AcceptWindow(rest, 0, rest.Length);
        }
        Close();
    }

    public void Dispose() => _handle = new HandleRef(this, IntPtr.Zero);

    private void AcceptWindow(float[] samples, int offset, int count)
    {
        var voiced = Energy.Rms(samples, offset, count) >= _rmsThreshold;
        if (_speechStart < 0)
        {
            if (voiced)
            {
                _speechStart = _position;
                _speech.AddRange(new ArraySegment<float>(samples, offset, count));
                _silentSamples = 0;
            }
        }
        else
        {
            _speech.AddRange(new ArraySegment<float>(samples, offset, count));
            _silentSamples = voiced ? 0 : _silentSamples + count;
            if (!voiced && _silentSamples >= _minSilence) Close();
            else if (_speech.Count >= _maxSpeech) Close();
        }
        _position += count;
    }

    private void Close()
    {
        if (_speechStart < 0) return;
        // The segment keeps one window of the closing pause; shorter speech than the minimum is dropped.
        var voiced = _speech.Count - _silentSamples;
        var keep = Math.Min(_speech.Count, voiced + _window);
        if (voiced > 0 && voiced >= _minSpeech)
            _ready.Enqueue(new SpeechSegment(_speechStart, _speech.GetRange(0, keep).ToArray()));
        _speech.Clear();
        _speechStart = -1;
        _silentSamples = 0;
    }
}
