/*
 * Each source packet is converted and queued, under one lock, in that source's Input. Every
 * arrival emits one block summed across all queues, sized to the longest queue minus a jitter
 * margin. A clean stop from every started source flushes the rest; any error stops the mix at
 * once.
 */
using NAudio.Wave;
using Serilog;

namespace Ralsavex.Core.Audio;

/// <summary>
/// Mixes several loopback captures into the one system track. Each source keeps its own queue, converted to
/// 48 kHz float32 stereo; mixing is an additive sum, clamped at the end.
/// </summary>
internal sealed class MixedLoopbackSource : ICaptureSource
{
    private static readonly WaveFormat MixFormat = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);

    /// <summary>
    /// How long a fast source may wait for slower ones before its audio is mixed.
    /// </summary>
    internal static readonly TimeSpan Jitter = TimeSpan.FromMilliseconds(100);

    private readonly Input[] _inputs;
    private readonly int _jitterFrames;
    private int _stoppedInputs;
    /// <summary>
    /// Once set, later data and stops are ignored until the next StartRecording.
    /// </summary>
    private bool _stopRaised;

    public MixedLoopbackSource(ICaptureSource primary, ICaptureSource secondary)
        : this([primary, secondary])
    { }

    public MixedLoopbackSource(IReadOnlyList<ICaptureSource> sources)
    {
        if (sources.Count < 2)
            throw new ArgumentException("At least two sources are required", nameof(sources));

        _inputs = new Input[sources.Count];
        _jitterFrames = (int)(Jitter.TotalSeconds * MixFormat.SampleRate);
        for (int index = 0; index < sources.Count; index++)
        {
            var input = new Input(sources[index], $"output {index + 1}");
            _inputs[index] = input;
            // input is declared inside the loop, so each handler captures its own Input.
            input.Source.DataAvailable += (_, e) => OnData(input, e);
            input.Source.RecordingStopped += (_, e) => OnStopped(input, e.Exception);
        }
    }

    public WaveFormat WaveFormat => MixFormat;
    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    private readonly object _mixLock = new();

    public void StartRecording()
    {
        lock (_mixLock)
        {
            // Reset before any source starts, so callbacks from the first source already see a
            // fresh run.
            _stoppedInputs = 0;
            _stopRaised = false;
            foreach (var input in _inputs)
            {
                input.Reset();
                input.Running = false;
                input.Stopped = false;
            }
        }

        for (int index = 0; index < _inputs.Length; index++)
        {
            var input = _inputs[index];
            // Marked running before the start call, so a stop the source raises during or right
            // after starting is counted.
            lock (_mixLock)
                input.Running = true;
            try
            {
                input.Source.StartRecording();
            }
            catch (Exception ex)
            {
                lock (_mixLock)
                    input.Running = false;
                // The first source starts first, so its failure leaves nothing running; a later
                // failure only drops that output.
                if (index == 0)
                    throw;

                Log.Warning(ex, "Audio capture: an additional output could not start — recording the other outputs");
            }
        }
    }

    public void StopRecording()
    {
        foreach (var input in _inputs)
        {
            bool running;
            lock (_mixLock)
                running = input.Running;
            if (!running)
                continue;

            // StopRecording runs outside the lock, which covers only the flag read, so the
            // source's own callbacks can still take the lock.
            try
            {
                input.Source.StopRecording();
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Output loopback StopRecording threw");
            }
        }
    }

    private void OnData(Input input, WaveInEventArgs e)
    {
        if (e.BytesRecorded <= 0) return;

        lock (_mixLock)
        {
            if (_stopRaised) return;
            input.Append(e.Buffer, e.BytesRecorded);
            // A non-flushing emit holds back 4,800 frames (0.1 s at 48 kHz), giving slower sources
            // time to fill in.
            Emit(false);
        }
    }

    private void OnStopped(Input input, Exception? error)
    {
        lock (_mixLock)
        {
            if (_stopRaised || input.Stopped) return;
            input.Stopped = true;

            if (error is null)
            {
                // A clean stop from an input that never started counts for nothing.
                if (!input.Running) return;
                // Example: of three outputs, one failed to start, so runningSources is 2. The
                // first clean stop returns, and the second flushes and raises.
                int runningSources = _inputs.Count(static source => source.Running);
                if (++_stoppedInputs < runningSources) return;
                Emit(true);
            }
            else
            {
                // An error from any one input ends the mix at once, without flushing queued audio.
                Log.Warning(error, "Audio capture: the {Input} loopback failed", input.Name);
            }

            _stopRaised = true;
            RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
        }
    }

    private void Emit(bool flush)
    {
        int bufferedFrames = 0;
        foreach (var input in _inputs)
            bufferedFrames = Math.Max(bufferedFrames, input.Frames);

        // Example: queues of 6,000 and 2,000 frames emit 1,200 frames, each source giving its
        // first 1,200. A source with fewer queued frames than the block leaves the remainder to
        // the others.
        int frames = flush ? bufferedFrames : bufferedFrames - _jitterFrames;
        if (frames <= 0) return;

        var mix = new float[frames * MixFormat.Channels];
        foreach (var input in _inputs)
            input.TakeInto(mix, frames);

        for (int sample = 0; sample < mix.Length; sample++)
            mix[sample] = Math.Clamp(mix[sample], -1f, 1f);

        var bytes = new byte[mix.Length * sizeof(float)];
        Buffer.BlockCopy(mix, 0, bytes, 0, bytes.Length);
        // Raised while OnData or OnStopped holds the lock, so subscribers get blocks one at a time
        // and in order.
        DataAvailable?.Invoke(this, new WaveInEventArgs(bytes, bytes.Length));
    }

    public void Dispose()
    {
        // Each source is disposed in its own try, so one that throws does not stop the rest being
        // disposed.
        foreach (var input in _inputs)
            try
            {
                input.Source.Dispose();
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Output loopback Dispose threw");
            }
    }

    private sealed class Input
    {
        private readonly WaveFormat _format;
        private readonly List<float> _queue = [];
        private StreamingResampler? _resampler;

        public Input(ICaptureSource source, string name)
        {
            var format = source.WaveFormat;
            bool floatSource = format.Encoding == WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 32;
            bool s16Source = format.Encoding == WaveFormatEncoding.Pcm && format.BitsPerSample == 16;
            // Only 32-bit float and 16-bit PCM are read; anything else fails at construction.
            if ((!floatSource && !s16Source) || format.Channels < 1)
                throw new NotSupportedException(
                    $"Unsupported {name} loopback format: {format.Encoding} {format.BitsPerSample}-bit, {format.Channels}ch");

            Source = source;
            Name = name;
            _format = format;
            Reset();
        }

        public bool Running { get; set; }
        public bool Stopped { get; set; }
        public ICaptureSource Source { get; }
        public string Name { get; }
        public int Frames => _queue.Count / 2;

        public void Reset()
        {
            _queue.Clear();
            // Each Reset creates a new resampler for the run; a source already at 48 kHz needs
            // none.
            _resampler = _format.SampleRate == MixFormat.SampleRate
                ? null
                : new StreamingResampler(_format.SampleRate, MixFormat.SampleRate, MixFormat.Channels);
        }

        public void Append(byte[] buffer, int count)
        {
            var frames = PcmConverter.ReadAsFloatSamples(buffer, count, _format);
            // Channels reach stereo before resampling because the resampler is built for the mix's
            // two channels. More than two are folded down, one is upmixed, and two pass as they
            // are.
            if (_format.Channels > MixFormat.Channels)
                frames = PcmConverter.FoldDownToStereo(frames, _format.Channels);
            else if (_format.Channels == 1)
                frames = PcmConverter.UpmixToStereo(frames);

            if (_resampler is not null)
                frames = _resampler.Process(frames);
            _queue.AddRange(frames);
        }

        public void TakeInto(float[] mix, int frames)
        {
            // take counts samples, so 1,200 frames with 2,000 queued take 2,400 samples.
            int take = Math.Min(frames, Frames) * MixFormat.Channels;
            for (int index = 0; index < take; index++)
                mix[index] += _queue[index];
            // Removing from the front keeps the queue starting at the oldest unmixed sample.
            _queue.RemoveRange(0, take);
        }
    }
}
