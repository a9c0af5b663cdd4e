/*
 * Contract for recording a meeting: start, pause, and stop yielding two file paths, plus failure
 * and device-change notices. Most members have default bodies, so a capture implements only what
 * it supports.
 */
namespace Ralsavex.Core.Audio;

public interface IAudioCapture
{
    bool IsRecording { get; }

    Task StartAsync(CancellationToken ct);
    /// <summary>
    /// The tuple holds the microphone path first, then the system-audio path.
    /// </summary>
    Task<(string MicPath, string SysPath)> StopAsync(CancellationToken ct);
    void SetPaused(bool paused);
    event EventHandler<AudioCaptureFailedEventArgs>? Failed;
    /// <summary>
    /// Default false; an implementation overrides it to report its own state.
    /// </summary>
    bool SystemAudioUnavailable => false;
    /// <summary>
    /// Default accessors discard subscribers, so handlers on an implementation that does not
    /// override an event are never called.
    /// </summary>
    event EventHandler? SystemOutputUnavailable { add { } remove { } }

    /// <summary>The microphone changed mid-recording.</summary>
    event EventHandler<MicrophoneSwitchedEventArgs>? MicrophoneSwitched { add { } remove { } }

    /// <summary>The microphone is gone for good mid-recording; the recording continues on system audio.</summary>
    event EventHandler? MicrophoneLost { add { } remove { } }

    /// <summary>The microphone stream is delivering silence.</summary>
    event EventHandler? MicrophoneSilent { add { } remove { } }

    /// <summary>System audio can no longer be recorded mid-recording.</summary>
    bool SystemAudioLost => false;
    event EventHandler? SystemAudioLostMidRecording { add { } remove { } }

    /// <summary>The system-audio endpoint came back mid-recording and capture continues.</summary>
    event EventHandler? SystemAudioRestored { add { } remove { } }

    /// <summary>The system-audio capture has been silent mid-meeting while the microphone heard speech.</summary>
    event EventHandler? SystemAudioSilentWhileTalking { add { } remove { } }

    /// <summary>
    /// Default completes at once with nothing released; DisposalCompletion below likewise defaults
    /// to a completed task.
    /// </summary>
    ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>Quiesces capture threads before suspension.</summary>
    void QuiesceForSuspend() { }

    /// <summary>Completes once the capture's resources have been released.</summary>
    Task DisposalCompletion => Task.CompletedTask;

    CaptureOwnershipContext? OwnershipContext => null;

    /// <summary>Gives a capture the configured server url for its diagnostics.</summary>
    void SetServerOrigin(string? serverUrl) { }
}
