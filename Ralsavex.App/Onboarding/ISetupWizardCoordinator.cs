/*
 * Opens the setup wizard from anywhere in the app (tray, toasts, Settings, the main window) and
 * tells listeners when a wizard has paired the device. The wizard page of the main window attaches
 * its view model while the page exists.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ralsavex.App.Onboarding;

/// <summary>Показ мастера настройки и сигнал о его завершении.</summary>
public interface ISetupWizardCoordinator
{
    /// <summary>Raised when the active wizard reaches its Done step, i.e. the device is paired.</summary>
    event EventHandler? Completed;

    /// <summary>Navigates the main window to the wizard page and brings the window forward.</summary>
    Task ShowAsync(SetupWizardReason reason, CancellationToken ct = default);

    /// <summary>The wizard page's view model, from the moment the page is built.</summary>
    void AttachActiveWizard(SetupWizardViewModel wizard);

    /// <summary>Called when the page goes away; a wizard other than the attached one is ignored.</summary>
    void DetachActiveWizard(SetupWizardViewModel wizard);
}
