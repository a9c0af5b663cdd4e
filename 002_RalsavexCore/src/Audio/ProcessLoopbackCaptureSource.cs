/*
 * Process loopback: everything the system plays, on every output, except this process's own
 * sound, through ActivateAudioInterfaceAsync (Windows 10 2004 and later).
 */
using NAudio.Wave;

namespace Ralsavex.Core.Audio;

internal sealed class ProcessLoopbackCaptureSource : ICaptureSource
{
    private ProcessLoopbackCaptureSource() { }

    /// <summary>Opens a loopback of the whole system that leaves out the process tree of <paramref name="excludedProcessId"/>.</summary>
    public static ICaptureSource Open(int excludedProcessId) =>
        throw new NotImplementedException("issue 4: process loopback activation");

    public WaveFormat WaveFormat => throw new NotImplementedException("issue 4: process loopback");
    public event EventHandler<WaveInEventArgs>? DataAvailable { add { } remove { } }
    public event EventHandler<StoppedEventArgs>? RecordingStopped { add { } remove { } }
    public void StartRecording() => throw new NotImplementedException("issue 4: process loopback");
    public void StopRecording() => throw new NotImplementedException("issue 4: process loopback");
    public void Dispose() { }
}
