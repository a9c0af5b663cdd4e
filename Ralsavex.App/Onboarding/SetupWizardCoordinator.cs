/*
 * Opens the setup wizard inside the main window, the same way SettingsWindowCoordinator opens
 * Settings: ShowAsync navigates the main view model to the wizard page and then shows and
 * activates the window. The wizard page attaches its view model here; when that wizard reaches
 * Done, Completed is raised once, so the tray and the toasts can drop their "not paired" state.
 * It is also the ISetupWizardTrigger that Core's auto-recorder is built with.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Ralsavex.App.Main;
using Ralsavex.Core.AutoRecord;
using Microsoft.Extensions.Logging;

namespace Ralsavex.App.Onboarding;

public sealed class SetupWizardCoordinator : ISetupWizardCoordinator, ISetupWizardTrigger
{
    /// <summary>
    /// Lazy defers building the main window view model and controller until first use.
    /// </summary>
    private readonly Lazy<MainWindowViewModel> _vm;
    private readonly Lazy<IMainWindowController> _window;
    private readonly IUiDispatcher _dispatcher;
    private readonly ILogger<SetupWizardCoordinator> _log;
    private SetupWizardViewModel? _active;
    /// <summary>
    /// Set once Completed has been raised for the attached wizard, so a Step notification repeated
    /// on Done does not raise it twice.
    /// </summary>
    private bool _completedRaised;

    public event EventHandler? Completed;

    public SetupWizardCoordinator(
        Lazy<MainWindowViewModel> vm,
        Lazy<IMainWindowController> window,
        IUiDispatcher dispatcher,
        ILogger<SetupWizardCoordinator> log)
    {
        _vm = vm;
        _window = window;
        _dispatcher = dispatcher;
        _log = log;
    }

    public Task ShowAsync(SetupWizardReason reason, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return _dispatcher.InvokeAsync(() =>
        {
            _log.LogInformation("Navigating MainWindow to the setup wizard (reason={Reason})", reason);
            // Navigation comes before showing, so the window appears already on the wizard page.
            _vm.Value.NavigateToWizard(reason);
            _window.Value.ShowAndActivate();
        });
    }

    public void AttachActiveWizard(SetupWizardViewModel wizard)
    {
        if (_active is not null)
        {
            _active.PropertyChanged -= OnWizardPropertyChanged;
        }

        _active = wizard;
        _completedRaised = false;
        wizard.PropertyChanged += OnWizardPropertyChanged;
    }

    public void DetachActiveWizard(SetupWizardViewModel wizard)
    {
        if (!ReferenceEquals(_active, wizard))
        {
            return;
        }

        wizard.PropertyChanged -= OnWizardPropertyChanged;
        _active = null;
    }

    private void OnWizardPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SetupWizardViewModel.Step)
            || sender is not SetupWizardViewModel wizard
            || !ReferenceEquals(wizard, _active)
            || wizard.Step != Ralsavex.Core.Onboarding.PairingStep.Done
            || _completedRaised)
        {
            return;
        }

        _completedRaised = true;
        _log.LogInformation("Setup wizard completed: the device is paired");
        Completed?.Invoke(this, EventArgs.Empty);
    }
}
