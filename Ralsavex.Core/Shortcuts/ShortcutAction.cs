/*
 * The global shortcuts Ralsavex registers, and the ways an in-app shortcut check can end. Callers
 * name some values two ways (the hotkey service says Pause where the settings page reads the
 * PauseResume row); the second name is the same value.
 */
namespace Ralsavex.Core.Shortcuts;

/// <summary>A global shortcut's action.</summary>
public enum ShortcutAction
{
    /// <summary>Start or stop a meeting recording.</summary>
    Record,
    /// <summary>Pause or resume the meeting recording.</summary>
    PauseResume,
    /// <summary>Open the transcript page.</summary>
    TranscriptPage,

    MeetingRecord = Record,
    MeetingPauseResume = PauseResume,
    Pause = PauseResume,
}

/// <summary>How a shortcut check ended.</summary>
public enum ShortcutCheckEnd
{
    /// <summary>The user pressed «Закончить проверку».</summary>
    UserFinished,
    /// <summary>The check ran out its two minutes.</summary>
    Timeout,
    /// <summary>The dialog was laid down, a capture or a new check took over.</summary>
    Interrupted,
    /// <summary>A meeting recording started under the check.</summary>
    MeetingStarted,

    Aborted = UserFinished,
    Cancelled = Interrupted,
}
