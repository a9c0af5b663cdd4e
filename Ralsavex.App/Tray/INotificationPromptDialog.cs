/*
 * The dialog that would ask the user to turn Windows notifications on. Windows owns the actual
 * permission prompt, so TrayIconCoordinator only takes it optionally and no implementation is
 * registered.
 */
namespace Ralsavex.App.Tray;

/// <summary>Asks the user to allow Ralsavex notifications.</summary>
public interface INotificationPromptDialog
{
}
