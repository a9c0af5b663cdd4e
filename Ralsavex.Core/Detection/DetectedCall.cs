/*
 * The call detector's public surface: which apps it knows, what it reports about a call it found,
 * the states of its machine, and the interface the auto-recorder, the tray and the notification
 * code subscribe to.
 */
namespace Ralsavex.Core.Detection;

/// <summary>The call apps the detector watches (each one has a watch switch in the settings).</summary>
public enum CallAppKind
{
    Zoom,
    MicrosoftTeams,
    Telemost,
    GoogleMeet,
    Discord,
}

/// <summary>States of <see cref="ProcessCallDetector"/>: no call, a call window seen, or the
/// window gone and the countdown to the call's end running.</summary>
public enum CallDetectionState
{
    Idle,
    InCall,
    Grace,
}

/// <summary>
/// One detection of a call: the app, the window title it was found by, the process owning that
/// window and, where the title names a meeting, a stable meeting key
/// (<see cref="MeetingTitleIdentity"/>).
/// </summary>
public sealed record DetectedCall(
    CallAppKind Kind,
    string AppName,
    string Title,
    int Pid,
    DateTimeOffset DetectedAtUtc,
    bool ViaBrowser = false,
    string? MeetingKey = null)
{
    /// <summary>The moment of detection (UTC), as the call prompts take it.</summary>
    public DateTimeOffset DetectedAt => DetectedAtUtc;
}

/// <summary>
/// Reports calls: <see cref="CallStarted"/> when a call window appears, <see cref="CallEnded"/>
/// when it is gone for good; <see cref="CurrentCall"/> is null while no call runs.
/// </summary>
public interface ICallDetector
{
    DetectedCall? CurrentCall { get; }

    event EventHandler<DetectedCall>? CallStarted;

    event EventHandler<DetectedCall>? CallEnded;
}
