using System.Windows;
using Ralsavex.App.Lifecycle;
using Ralsavex.App.Onboarding;
using Ralsavex.App.Settings;
using Ralsavex.Core.App;
using Ralsavex.Core.Dictation;
using Ralsavex.Core.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PelbeRel;

/// <summary>
/// Mini's WPF application. It has no main window: once the Application exists the tray icon is
/// built and then the host started, the tray icon carries the menu, and when WPF shuts down the
/// host is stopped within <see cref="ShutdownBound"/>.
/// </summary>
public partial class App : Application
{
    /// <summary>Ceiling for the host's stop, the same ten seconds as the host's own deadline.</summary>
    internal static readonly TimeSpan ShutdownBound = TimeSpan.FromSeconds(10);

    /// <summary>Mini registers no SettingsFlushOnShutdown: the exit flushes, this long at most.</summary>
    private static readonly TimeSpan SettingsFlushBound = TimeSpan.FromSeconds(5);

    internal const string AlreadyRunningBody = "PelbeRel уже запущен: меню — у значка в области уведомлений.";

    private readonly IHost _host;
    private readonly SecondInstanceSignal _secondInstance;
    private readonly ILogger<App> _log;
    private readonly OtherBuildNotice _otherBuildNotice = new();
    private readonly object _shutdownGate = new();
    private Task<bool>? _shutdown;
    private MiniTrayIcon? _tray;
    private MiniModelWindow? _modelWindow;

    public App(IHost host, SecondInstanceSignal secondInstance)
    {
        _host = host;
        _secondInstance = secondInstance;
        _log = host.Services.GetRequiredService<ILogger<App>>();
    }

    /// <summary>
    /// Completes once the host has stopped and been disposed: false when the bound was hit first.
    /// Reading it after Run starts the stop if WPF ended without one.
    /// </summary>
    public Task<bool> ShutdownTask => BeginHostShutdown();

    /// <summary>Starts the bounded stop of the host once; later calls return the same task.</summary>
    public Task<bool> BeginHostShutdown()
    {
        lock (_shutdownGate)
        {
            // On the pool: Program waits on it after the dispatcher has stopped pumping.
            return _shutdown ??= Task.Run(StopHostAsync);
        }
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var exceptions = new MiniExceptionHandling(
            new DispatcherExceptionPolicy(),
            OnFatal,
            error => _log.LogWarning(error, "Recoverable UI exception suppressed"));
        // Left unhandled, a fatal error leaves Run and Program stops the host.
        DispatcherUnhandledException += (_, args) => args.Handled = exceptions.HandleDispatcher(args.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception error)
                exceptions.HandleAppDomain(error);
        };

        MiniModels models;
        try
        {
            // The tray and its notices come before the host: dictation is applied while the host
            // starts, and what it reports then (no microphone, no key hook, the Bluetooth hint)
            // must reach the tray. The menu re-reads the loaded settings each time it opens.
            var services = _host.Services;
            models = services.GetRequiredService<MiniModels>();
            var otherBuild = InteractiveInstancePolicy.OtherBuildHoldsInteraction;
            var tray = _tray = new MiniTrayIcon(
                services.GetRequiredService<ISettingsStore>(),
                services.GetRequiredService<DictationController>(),
                models,
                OpenModels,
                _log,
                otherBuild);

            // Notices and the signal come from any thread; the balloon is shown on this one.
            var notifications = services.GetRequiredService<MiniTrayNotifications>();
            notifications.Attach(
                (title, body, silent) => Dispatcher.BeginInvoke(() => tray.Notify(title, body, silent)),
                () => Dispatcher.BeginInvoke(tray.HideNotification));
            notifications.ModelNeeded += () => Dispatcher.BeginInvoke(OpenModels);
            _secondInstance.Listen(() => Dispatcher.BeginInvoke(() => tray.Notify("PelbeRel", AlreadyRunningBody)));

            await _host.StartAsync();

            if (_otherBuildNotice.TryClaim(otherBuild))
                tray.Notify("PelbeRel", OtherBuildNotice.MiniBody);
        }
        catch (Exception ex)
        {
            _log.LogCritical(ex, "PelbeRel failed to start");
            MiniFailureNotice.Show(ex, true);
            // OnExit stops what did start.
            Shutdown(1);
            return;
        }

        try
        {
            // The chosen model is missing (a first run, a deleted model): the window offers it.
            if (await models.NeedsDownloadAsync(CancellationToken.None))
                OpenModels();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Mini model check failed");
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _tray?.Dispose();
        _ = BeginHostShutdown();
        base.OnExit(e);
    }

    /// <summary>One model window at a time; the tray item is enabled only when models are downloadable.</summary>
    private void OpenModels()
    {
        if (_modelWindow is { } open)
        {
            open.Activate();
            return;
        }

        var window = new MiniModelWindow(
            _host.Services.GetRequiredService<MiniModels>(),
            new WpfUiDispatcher(Dispatcher),
            new WpfConfirmationDialog(),
            _log);
        window.Closed += (_, _) => _modelWindow = null;
        _modelWindow = window;
        window.Show();
    }

    private void OnFatal(Exception error, string? source)
    {
        _log.LogCritical(error, "Fatal unhandled exception ({Source})", source);
        MiniDumpWriter.TryWriteDump(source ?? "unknown", MiniPaths.AppDataDir);
        MiniFailureNotice.Show(error, false);
    }

    private async Task<bool> StopHostAsync()
    {
        try
        {
            await _host.Services.GetRequiredService<ISettingsStore>()
                .FlushAsync(CancellationToken.None)
                .WaitAsync(SettingsFlushBound)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Mini settings could not be flushed on exit");
        }

        return await BoundedHostShutdown.StopAndDisposeAsync(
            _host,
            ShutdownBound,
            error => Serilog.Log.Warning(error, "Mini host shutdown")).ConfigureAwait(false);
    }
}
