/*
 * The main window as the tray and the settings coordinator see it: they only bring it up.
 */
namespace Ralsavex.App.Main;

/// <summary>Brings the main window up from anywhere in the app.</summary>
public interface IMainWindowController
{
    /// <summary>Shows the window (restoring it when minimized) and brings it to the front.</summary>
    void ShowAndActivate();
}
