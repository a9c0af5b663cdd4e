/*
 * Mirrors NAudio's capture events, so wrappers such as the loopback mixer can stand in for a
 * device.
 */
using NAudio.Wave;

namespace Ralsavex.Core.Audio;

/// <summary>
/// A capture endpoint that exposes its resolved wave format before recording starts, so callers can prepare
/// for the device's actual format instead of assuming one.
/// </summary>
public interface ICaptureSource : IDisposable
{
    WaveFormat WaveFormat { get; }
    event EventHandler<WaveInEventArgs>? DataAvailable;
    event EventHandler<StoppedEventArgs>? RecordingStopped;
    void StartRecording();
    void StopRecording();
    /// <summary>
    /// Completes at once unless a source has teardown to wait for.
    /// </summary>
    Task DisposalCompletion => Task.CompletedTask;
}
