/*
 * Why a recording ended; CoordinatorState.Idle(reason) carries it to observers.
 */
namespace Ralsavex.Core.Pipeline;

public enum RecordingStopReason
{
    /// <summary>The user stopped it (tray, main window). Zero, so <c>default</c> means the user.</summary>
    User = 0,
    /// <summary>The auto-recorder's name for a stop by the user.</summary>
    UserRequested = User,
    Hotkey,
    /// <summary>Call detection stopped the recording because the call ended.</summary>
    CallEnded,
    PromptAccepted,
    /// <summary>The app exits after the user confirmed it.</summary>
    ExitCommitted,
    /// <summary>The auto-recorder's name for the stop on exit.</summary>
    AppExit = ExitCommitted,
    /// <summary>
    /// The computer went to sleep (or its battery ran out); not the user's stop, so the call's
    /// recording may resume after the wake.
    /// </summary>
    Sleep,
}
