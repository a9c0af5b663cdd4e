/*
 * The state of the home page, chosen by MainWindowViewModel.ComputeViewState by fixed priority;
 * the window shows the panel and texts of the current one.
 */
namespace Ralsavex.App.Main;

/// <summary>What the home page of the main window shows.</summary>
public enum MainViewState
{
    /// <summary>The device is not paired with the server.</summary>
    SetupNeeded,

    /// <summary>Paired, but no recognition is available (model or server).</summary>
    NeedsModel,

    Starting,
    Stopping,
    Idle,
    Recording,

    /// <summary>Recordings are waiting in, or going through, the processing queue.</summary>
    Processing,

    Error,
}
