/*
 * The system audio of one output device through NAudio's WASAPI loopback.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Ralsavex.Core.Audio;

/// <summary>
/// Output loopback of one render device through NAudio. Loopback delivers nothing while nothing
/// plays; the receipt stamps let the WAV session fill that silence.
/// </summary>
internal sealed class WasapiSystemLoopbackSource : WasapiCaptureSourceBase
{
    public WasapiSystemLoopbackSource(MMDevice device)
        : base(CaptureThreadPriority.WithoutSynchronizationContext(() => new WasapiLoopbackCapture(device)))
    { }
}
