/*
 * Where a recording start came from; CoordinatorState carries it so observers (auto-record,
 * tray) can tell a user's start from an automatic one.
 */
namespace Ralsavex.Core.Pipeline;

public enum RecordingStartSource
{
    /// <summary>The default when a caller does not say.</summary>
    Manual,
    /// <summary>The main action of the tray or the main window.</summary>
    User,
    /// <summary>The tray item for the detected call.</summary>
    Call,
    /// <summary>The Record action of a call prompt toast.</summary>
    CallPrompt,
    /// <summary>Started by call detection without asking.</summary>
    Automatic,
    /// <summary>The toast dispatcher's name for a start confirmed on the call prompt.</summary>
    Confirmed = CallPrompt,
}
