/*
 * The WPF application. Program.Main builds it with the host and the second-instance signal, and
 * Run blocks until WPF shuts down. The host is started here, once the Application exists (the
 * tray view needs Application.Current); when the host stops, WPF is shut down with the exit code
 * AppShutdown gives for the recorded reason. A Windows session end records its reason and stops
 * the host before WPF goes away. A second launch brings the main window up, a launch by autostart
 * stays in the tray, and an unpaired device opens the setup wizard. When another build holds the
 * hotkeys, a notice says so once.
 */
using System.Windows;
using System.Windows.Threading;
using Ralsavex.App.Lifecycle;
using Ralsavex.App.Main;
using Ralsavex.App.Onboarding;
using Ralsavex.Core.App;
using Ralsavex.Core.Notifications;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Ralsavex.App;

/// <summary>
/// The WPF application: owns the host's run from start to stop and the main window.
/// </summary>
public partial class App : Application
{
    private readonly IHost _host;
    private readonly SecondInstanceSignal _secondInstance;
    private readonly IDispatcherExceptionPolicy _exceptionPolicy;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ILogger<App> _log;

    /// <summary>
    /// Completes once the host has been asked to stop and has stopped; null until the host has
    /// started.
    /// </summary>
    private Task? _hostStopped;

    public App(
        IHost host,
        SecondInstanceSignal secondInstance,
        IDispatcherExceptionPolicy exceptionPolicy,
        IHostApplicationLifetime lifetime,
        ILogger<App> log)
    {
        _host = host;
        _secondInstance = secondInstance;
        _exceptionPolicy = exceptionPolicy;
        _lifetime = lifetime;
        _log = log;
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;

        try
        {
            // Hosted services start on this thread; the tray view they build is created through
            // the dispatcher, which stays free while this await is pending.
            await _host.StartAsync();
        }
        catch (Exception ex)
        {
            _log.LogCritical(ex, "Ralsavex host failed to start");
            StartupFailureDialog.ShowStartFailed(ex);
            // The services that did start (the tray icon among them) are stopped before WPF goes.
            try
            {
                await _host.StopAsync();
            }
            catch (Exception stopEx)
            {
                _log.LogWarning(stopEx, "Stopping the half-started host failed");
            }
            Shutdown(1);
            return;
        }

        _hostStopped = _host.WaitForShutdownAsync();
        _ = CloseWhenHostStopsAsync(_hostStopped);

        var services = _host.Services;
        var window = services.GetRequiredService<MainWindow>();
        MainWindow = window;
        // A second launch raises the signal on a pool thread; the window is shown on this one.
        _secondInstance.Listen(() => Dispatcher.InvokeAsync(window.ShowAndActivate));

        // Once per run: another build holds the hotkeys, dictation and auto-record.
        if (new OtherBuildNotice().TryClaim(InteractiveInstancePolicy.OtherBuildHoldsInteraction))
        {
            _ = services.GetRequiredService<IToastNotificationService>()
                .ShowAsync(new ToastMessage("Ralsavex", OtherBuildNotice.MainBody));
        }

        // The start at sign-in stays in the tray; any other start shows the window.
        var autostart = AutostartPolicy.IsAutostart(e.Args);
        if (!autostart)
        {
            window.ShowAndActivate();
        }

        try
        {
            // The pairing state is read once here, so an unpaired first launch opens the wizard.
            var viewModel = services.GetRequiredService<MainWindowViewModel>();
            await viewModel.HydrateAsync();
            if (!autostart && viewModel.ViewState == MainViewState.SetupNeeded)
            {
                await services.GetRequiredService<ISetupWizardCoordinator>()
                    .ShowAsync(SetupWizardReason.FirstLaunch, CancellationToken.None);
            }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "First-launch setup wizard could not be opened");
        }
    }

    /// <summary>
    /// Once the host was asked to stop (tray Quit, data wipe, update) and has stopped, shuts WPF
    /// down with the exit code for the recorded reason.
    /// </summary>
    private async Task CloseWhenHostStopsAsync(Task hostStopped)
    {
        try
        {
            await hostStopped;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Host shutdown failed");
        }

        var exitCode = AppShutdown.ExitCodeForHostStop(AppShutdown.RequestedReason);
        _log.LogInformation("Host stopped (reason {Reason}) — closing the application with {ExitCode}",
            AppShutdown.RequestedReason ?? "none", exitCode);
        Shutdown(exitCode);
    }

    /// <summary>
    /// Windows is signing out or shutting down: the reason is recorded first, so no downloaded
    /// update is installed against the ending session, then the host is asked to stop.
    /// </summary>
    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        AppShutdown.Request(AppShutdown.SessionEndingReason);
        _host.Services.GetServices<IHostedService>()
            .OfType<CrashReportingService>()
            .FirstOrDefault()
            ?.MarkSessionEnding();
        _log.LogInformation("Windows session ending ({Reason}) — stopping", e.ReasonSessionEnding);
        _lifetime.StopApplication();
        base.OnSessionEnding(e);
    }

    /// <summary>
    /// When WPF goes down before the host has stopped (a session end), the host's stop is waited
    /// for here, within its shutdown deadline, while this thread keeps serving the dispatcher.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        if (_hostStopped is { IsCompleted: false } run)
        {
            _lifetime.StopApplication();
            var frame = new DispatcherFrame();
            var deadline = Task.Delay(RalsavexHostOptions.ShutdownTimeout);
            _ = Task.WhenAny(run, deadline).ContinueWith(
                _ => frame.Continue = false, TaskScheduler.Default);
            try
            {
                Dispatcher.PushFrame(frame);
            }
            catch (InvalidOperationException)
            {
                // The dispatcher no longer pumps: wait without it.
                Task.WhenAny(run, deadline).GetAwaiter().GetResult();
            }
        }

        base.OnExit(e);
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        if (_exceptionPolicy.IsRecoverable(e.Exception))
        {
            _log.LogWarning(e.Exception, "Recoverable UI exception suppressed");
            e.Handled = true;
            return;
        }

        // Left unhandled: it leaves Run, and Program shows the "stopped unexpectedly" notice.
        RecordFatal(e.Exception, "dispatcher");
    }

    private void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e) =>
        RecordFatal(e.ExceptionObject as Exception, "appdomain");

    private void RecordFatal(Exception? ex, string source)
    {
        _log.LogCritical(ex, "Fatal unhandled exception ({Source})", source);
        CrashReportingService.RecordFatal(ex);
        MiniDumpWriter.TryWriteDump(source);
    }
}
