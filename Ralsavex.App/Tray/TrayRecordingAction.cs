/*
 * What the tray's main record/stop item does in the current state, as TrayIconStatusFormatter
 * decides it and TrayIconCoordinator carries it out.
 */
namespace Ralsavex.App.Tray;

/// <summary>The meaning of a click on the tray's main action item.</summary>
public enum TrayRecordingAction
{
    /// <summary>Nothing: the item only reports a state (audio is being saved).</summary>
    None,

    /// <summary>Start a recording.</summary>
    Start,

    /// <summary>Stop the recording (or cancel its launch, or retry a failed stop).</summary>
    Stop,

    /// <summary>Open the recordings folder after a stopped capture.</summary>
    OpenRecordings,
}
