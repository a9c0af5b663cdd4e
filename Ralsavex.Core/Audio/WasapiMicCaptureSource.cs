/*
 * The microphone through NAudio's shared-mode WASAPI capture. Each packet goes on as a
 * TimestampedCapturePacket whose end is its receipt on the capture clock.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Ralsavex.Core.Audio;

internal sealed class WasapiMicCaptureSource : WasapiCaptureSourceBase
{
    public WasapiMicCaptureSource(MMDevice device)
        : base(CaptureThreadPriority.WithoutSynchronizationContext(() => new WasapiCapture(device)))
    { }
}

/// <summary>Shared forwarding of an NAudio capture's events.</summary>
internal abstract class WasapiCaptureSourceBase : ICaptureSource
{
    private readonly WasapiCapture _capture;
    private int _promoted;

    protected WasapiCaptureSourceBase(WasapiCapture capture)
    {
        _capture = capture;
        _capture.DataAvailable += OnDataAvailable;
        _capture.RecordingStopped += (_, e) => RecordingStopped?.Invoke(this, e);
    }

    public WaveFormat WaveFormat => _capture.WaveFormat;
    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording() => _capture.StartRecording();

    public void StopRecording() => _capture.StopRecording();

    public void Dispose() => _capture.Dispose();

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        // The capture thread is NAudio's own; lift it once so packets are picked up in time.
        CaptureThreadPriority.PromoteOnce(ref _promoted);
        DataAvailable?.Invoke(this, new TimestampedCapturePacket(e.Buffer, e.BytesRecorded, CaptureClock.Now()));
    }
}
