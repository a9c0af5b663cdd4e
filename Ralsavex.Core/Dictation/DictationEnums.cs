/*
 * The small value sets of dictation: the mode machine's answers, the key filter's events, the
 * cues, the environment changes, the delivery outcomes and the results of a key check or a key
 * capture. Where the settings page and the engine name one value two ways, the second name is the
 * same value.
 */
namespace Ralsavex.Core.Dictation;

/// <summary>What the mode machine asks the controller to do with the clip.</summary>
public enum DictationAction
{
    None,
    StartClip,
    StopClip,
    DiscardClip,
}

/// <summary>What one key or pointer event means to dictation.</summary>
public enum DictationKeyEvent
{
    None,
    HoldBegan,
    HoldEnded,
    HoldCancelled,
    /// <summary>Space while the key is held: the hold becomes a long session.</summary>
    Combo,
    Escape,
    /// <summary>The key arrived while a key check was armed.</summary>
    ProbeHit,
}

/// <summary>The short sounds dictation plays.</summary>
public enum DictationCue
{
    ClipStarted,
    LongSessionStarted,
    Error,
    Empty,
    Cancelled,
    Inserted,
}

/// <summary>A change of the machine's state that ends the dictation in flight.</summary>
public enum DictationEnvironmentChange
{
    Suspending,
    Resumed,
    SessionUnlocked,
    SessionConnected,
}

/// <summary>How recognized text reaches the user.</summary>
public enum DictationDeliveryMode
{
    /// <summary>Typed into the window captured at the start.</summary>
    Insert,
    /// <summary>Only put on the clipboard.</summary>
    CopyOnly,
    /// <summary>Neither: the target is a password field.</summary>
    Blocked,
}

/// <summary>Why text was copied instead of typed.</summary>
public enum DictationDeliveryReason
{
    None,
    TargetChanged,
    InputNotAllowed,
    RemoteApplication,
    ModifiersHeld,
    ApplicationCopyOnly,
    ClipboardUnavailable,
    InputRejected,
}

/// <summary>The key check's state on the settings page.</summary>
public enum DictationProbeStatus
{
    None,
    Waiting,
    Ok,
    Failed,
}

/// <summary>The answer of a key check.</summary>
public enum DictationProbeResult
{
    /// <summary>The key press reached the hook.</summary>
    Received,
    /// <summary>Nothing arrived in time.</summary>
    NotReceived,
    /// <summary>Dictation is off, there is nothing to check.</summary>
    DictationOff,

    Reached = Received,
    TimedOut = NotReceived,
}

/// <summary>Where a key capture stands after one key event.</summary>
public enum KeyCaptureStatus
{
    Waiting,
    Accepted,
    Refused,
    Cancelled,

    Captured = Accepted,
    Rejected = Refused,
}

/// <summary>How the microphone failed during a clip.</summary>
public enum DictationCaptureFailureKind
{
    /// <summary>The microphone delivers no sound.</summary>
    NoAudio,
    /// <summary>The microphone went away.</summary>
    DeviceLost,

    Disconnected = DeviceLost,
}
