/*
 * STAND-IN, not the sherpa-onnx binding (org.k2fsa.sherpa.onnx is not served here). It keeps the
 * binding's shape for the members Ralsavex.Core calls, but recognizes no words: Decode splits the
 * stream's samples into voiced stretches (RMS of 10 ms frames at least 0.01, pauses under 0.2 s
 * bridged) and writes one "word" per stretch, the stretch's length in seconds ("0.84"), closing
 * with a full stop. Tokens, timestamps (seconds from the stream start) and durations describe the
 * same stretches, so they agree with the text. As in the binding, a transducer whose model files
 * do not exist leaves the native handle null.
 */
using System.Globalization;
using System.Runtime.InteropServices;

namespace SherpaOnnx;

public struct FeatureConfig
{
    public int SampleRate;
    public int FeatureDim;
}

public struct OfflineTransducerModelConfig
{
    public string Encoder;
    public string Decoder;
    public string Joiner;
}

public struct OfflineModelConfig
{
    public OfflineTransducerModelConfig Transducer;
    public string Tokens;
    public int NumThreads;
    public int Debug;
    public string Provider;
    public string ModelType;
}

public struct OfflineRecognizerConfig
{
    public FeatureConfig FeatConfig;
    public OfflineModelConfig ModelConfig;
    public string DecodingMethod;
}

public sealed class OfflineRecognizerResult
{
    internal OfflineRecognizerResult(string text, string[] tokens, float[] timestamps, float[] durations)
    {
        Text = text;
        Tokens = tokens;
        Timestamps = timestamps;
        Durations = durations;
    }

    public string Text { get; }

    public string[] Tokens { get; }

    public float[] Timestamps { get; }

    public float[] Durations { get; }
}

public sealed class OfflineStream : IDisposable
{
    private static readonly OfflineRecognizerResult Empty = new("", [], [], []);
    private readonly List<float> _samples = new();
    private int _sampleRate = 16000;

    internal OfflineStream()
    {
    }

    public OfflineRecognizerResult Result { get; private set; } = Empty;

    public void AcceptWaveform(int sampleRate, float[] samples)
    {
        _sampleRate = sampleRate;
        _samples.AddRange(samples);
    }

    internal void Decode()
    {
        const double frameSeconds = 0.01, bridgeSeconds = 0.2, voicedRms = 0.01;
        var samples = _samples.ToArray();
        var frame = Math.Max(1, (int)(_sampleRate * frameSeconds));
        var runs = new List<(int Start, int End)>();
        for (var offset = 0; offset < samples.Length; offset += frame)
        {
            var count = Math.Min(frame, samples.Length - offset);
            if (Energy.Rms(samples, offset, count) < voicedRms) continue;
            if (runs.Count > 0 && offset - runs[^1].End < _sampleRate * bridgeSeconds)
                runs[^1] = (runs[^1].Start, offset + count);
            else
                runs.Add((offset, offset + count));
        }

        var tokens = new List<string>();
        var timestamps = new List<float>();
        var durations = new List<float>();
        foreach (var (start, end) in runs)
        {
            var seconds = (end - start) / (double)_sampleRate;
            tokens.Add(" " + seconds.ToString("0.00", CultureInfo.InvariantCulture));
            timestamps.Add((float)(start / (double)_sampleRate));
            durations.Add((float)seconds);
        }
        if (tokens.Count > 0)
        {
            tokens.Add(".");
            timestamps.Add((float)(runs[^1].End / (double)_sampleRate));
            durations.Add(0f);
        }
        Result = new OfflineRecognizerResult(
            string.Concat(tokens).Trim(), tokens.ToArray(), timestamps.ToArray(), durations.ToArray());
    }

    public void Dispose() => _samples.Clear();
}

public sealed class OfflineRecognizer : IDisposable
{
    private HandleRef _handle;

    public OfflineRecognizer(OfflineRecognizerConfig config)
    {
        var model = config.ModelConfig;
        var present = new[] { model.Transducer.Encoder, model.Transducer.Decoder, model.Transducer.Joiner, model.Tokens }
            .All(File.Exists);
        _handle = new HandleRef(this, present ? Energy.NextHandle() : IntPtr.Zero);
    }

    public OfflineStream CreateStream() => new();

    public void Decode(OfflineStream stream)
    {
        if (_handle.Handle == IntPtr.Zero) throw new InvalidOperationException("The recognizer was not created.");
        stream.Decode();
    }

    public void Dispose() => _handle = new HandleRef(this, IntPtr.Zero);
}
