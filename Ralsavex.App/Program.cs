/*
 * Starts the app in stages. Early command-line entries and the Velopack hooks are handled before
 * anything else opens. Data is then moved out of the install root, and the logger is configured.
 * Next a per-user named mutex is won, or the launch hands off to the running copy. Only after that
 * is the generic host built, with every service registered, and the WPF App is run on this STA
 * thread. A try/finally around the run releases the two mutexes, the signal and Media Foundation
 * on every return path, including early returns from the update and crash-loop guards.
 */
using System.IO;
using System.IO.Packaging;
using System.Net.Http;
using System.Threading;
using System.Windows;
using Ralsavex.App.Detection;
using Ralsavex.App.Diagnostics;
using Ralsavex.App.Dictation;
using Ralsavex.App.HotKey;
using Ralsavex.App.Lifecycle;
using Ralsavex.App.Main;
using Ralsavex.App.Notifications;
using Ralsavex.App.Onboarding;
using Ralsavex.App.Power;
using Ralsavex.App.Settings;
using Ralsavex.App.Tray;
using Ralsavex.Core.App;
using NAudio.MediaFoundation;
using Ralsavex.Core;
using Ralsavex.Core.AutoRecord;
using Ralsavex.Core.Audio;
using Ralsavex.Core.Dictation;
using Ralsavex.Core.Logging;
using Ralsavex.Core.Detection;
using Ralsavex.Core.Diagnostics;
using Ralsavex.Core.Notifications;
using Ralsavex.Core.Onboarding;
using Ralsavex.Core.Pipeline;
using Ralsavex.Core.Polling;
using Ralsavex.Core.Recovery;
using Ralsavex.Core.Recognition;
using Ralsavex.Core.Server;
using Ralsavex.Core.Power;
using Ralsavex.Core.Settings;
using Ralsavex.Core.Storage;
using Ralsavex.Core.Transcription;
using Ralsavex.Core.Updates;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Events;
using Velopack;

namespace Ralsavex.App;

/// <summary>
/// Entry point. Configures Serilog (a daily-rolling debug.log with a Microsoft log-level
/// override and the scrubbing formatter), then builds the generic host with
/// Host.CreateDefaultBuilder(args).UseSerilog() and runs the WPF application.
///
/// Two important seams belong here rather than in App.cs:
/// 1. Single-instance mutex — a second Ralsavex launch signals the existing instance to
///    show its window instead of starting a duplicate tray icon.
/// 2. Serilog itself — App.cs is the WPF Application class and shouldn't own logger config.
/// </summary>
public static class Program
{
    /// <summary>
    /// STA is required: WPF's Application object must run on a [STAThread] Main.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // Entries that must not wait behind the single-instance mutex are handled here.
        if (StartupBootstrap.TryHandle(args, out var earlyExit))
        {
            // The code returns before the mutex, logger and host exist, so nothing needs releasing
            // here.
            return earlyExit;
        }

        // MainCore runs as a delegate inside StartupBootstrap.Run, which decides how it is invoked
        // and what becomes the process exit code.
        return StartupBootstrap.Run(() => MainCore(args));
    }

    /// <summary>
    /// NoInlining keeps MainCore as its own stack frame, so the JIT compiles its body only when the
    /// delegate first calls it inside StartupBootstrap.Run.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static int MainCore(string[] args)
    {
        try
        {
            // LogLifetime.Close in the finally runs after RunApplication returns or throws, so
            // logging stays available for the whole run, including the failure dialogs.
            return RunApplication(args);
        }
        finally
        {
            // Runs on every exit path, early or clean.
            LogLifetime.Close();
        }
    }

    private static int RunApplication(string[] args)
    {
        // The args returned here replace the originals, and every later step, including
        // Host.CreateDefaultBuilder, sees this version.
        args = StartupBootstrap.WaitForLegacyInstaller(args);
        // Velopack's Run must come before any app state is touched, because it may handle an
        // install or uninstall hook and end the process. The uninstall callback runs
        // UninstallHook.Run during that fast path. A downloaded update is applied by
        // GuardedUpdateManager.RunAtStartup once the instance lock is won, not here.
        VelopackApp.Build()
            .SetAutoApplyOnStartup(false)
            .OnBeforeUninstallFastCallback(v => UninstallHook.Run())
            .Run();

        // The wipe worker is forked before any shared state opens and before migration.
        if (DataWipeService.TryRunHelper(args, out var wipeExit))
        {
            // This launch acted only as the wipe helper, so it exits without taking the instance
            // mutex or starting the host.
            return wipeExit;
        }

        // The migration runs before ConfigureSerilog, so its result is kept in this variable and
        // logged once the logger exists.
        var migration = MoveDataOutOfInstallRoot();

        // The UI language is applied before any message box or window can be shown, including the
        // instance-conflict box below.
        UiLanguage.Apply();
        ConfigureSerilog();
        NativeProcessSafety.Configure();
        LogDataMigration(migration);

        // The restart flag is read once here. The returned args replace the originals so the host
        // builder receives the processed list.
        var (relaunchedAfterCrash, restartArgs) = CrashRestartPolicy.TakeRestartedFlag(args);
        args = restartArgs;

        // Resolved once: the mutex, the signal and the exit gate must all use the same names.
        var instanceNames = ProcessInstanceNames.ForCurrentUser(AppConstants.Profile.InstanceId);

        // The signal is created before the mutex check because both outcomes use it. A second
        // instance raises it, and the first instance passes it to App.
        var secondInstanceSignal = new SecondInstanceSignal(instanceNames.Signal);
        // The mutex is created unowned; ownership comes only from MutexOwnership.TryAcquire, so a
        // false result means another process already holds it.
        var singleInstanceMutex = new Mutex(initiallyOwned: false, name: instanceNames.Mutex);
        var isFirstInstance = MutexOwnership.TryAcquire(singleInstanceMutex);
        // This flag records that ownership was won by waiting out an exiting owner. In that case
        // the helper mutex below is also waited for, instead of being tried once.
        var exitSettled = false;

        // The exiting gate is marked by a running owner when its host begins stopping (see the
        // ApplicationStopping registration below). Only then is it worth waiting for the mutex
        // instead of handing off.
        if (!isFirstInstance && InstanceExitGate.OwnerIsExiting(instanceNames.Exiting))
        {
            Log.Information(
                "The previous Ralsavex is still shutting down — waiting up to {Seconds} s for it",
                InstanceExitGate.ExitingOwnerWait.TotalSeconds);
            // Both flags get the wait's result. When the wait succeeds, ownership is held and
            // exitSettled becomes true.
            isFirstInstance = exitSettled = InstanceExitGate.WaitForOwner(
                singleInstanceMutex, InstanceExitGate.ExitingOwnerWait);

            if (!isFirstInstance)
            {
                Log.Warning(
                    "The previous Ralsavex did not end within {Seconds} s — this launch gives up",
                    InstanceExitGate.ExitingOwnerWait.TotalSeconds);
                // The owner never released in time, so the user is told to reopen later instead of
                // getting a silent exit or a duplicate tray icon.
                MessageBox.Show(
                    "Предыдущий запуск Ralsavex ещё завершается. Подождите минуту и откройте Ralsavex снова.",
                    "Ralsavex",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                // Nothing owned yet, and the finally that normally releases resources is not in
                // scope here, so both handles are disposed by hand before returning.
                secondInstanceSignal.Dispose();
                singleInstanceMutex.Dispose();
                return 0;
            }
        }

        // The wait above covers the common case; this covers the owner's close landing
        // in the gap between it and the instance mutex.
        if (!isFirstInstance)
        {
            // A single non-blocking retry: if the owner released between the exiting-gate check
            // and now, this launch becomes the first instance.
            isFirstInstance = MutexOwnership.TryAcquire(singleInstanceMutex);
        }

        if (!isFirstInstance)
        {
            Log.Information("Ralsavex already running — signalling existing instance to show window");
            // The existing instance is asked to show its window; this process then exits with 0
            // without ever touching the host.
            secondInstanceSignal.RaiseToExistingInstance();
            secondInstanceSignal.Dispose();
            singleInstanceMutex.Dispose();
            return 0;
        }

        // The gate marks the owner's own shutdown only.
        using var instanceExitGate = InstanceExitGate.ForOwner(instanceNames.Exiting);

        // Probed only after the instance mutex is won: an early return here needs no release.
        using var helperMutex = new Mutex(
            initiallyOwned: false, name: instanceNames.InteractiveOwner);
        // After waiting out an exiting owner, its helper mutex may still be held briefly, so the
        // code waits up to 2 s. Otherwise a single try decides.
        var helperExited = exitSettled
            ? InstanceExitGate.WaitForOwner(helperMutex, TimeSpan.FromSeconds(2))
            : MutexOwnership.TryAcquire(helperMutex);
        // Without the helper mutex this run still starts, but background capture is switched off.
        // The warning below names hotkeys, dictation and auto-record as the features lost.
        InteractiveInstancePolicy.AllowBackgroundCapture = helperExited;
        if (!helperExited)
        {
            Log.Warning(
                "Another Ralsavex build holds the hotkeys — this one starts without hotkeys, dictation and auto-record");
        }

        // The crash-restart registration is made only after this process is known to be the single
        // instance.
        ApplicationRestart.RegisterForThisRun(relaunchedAfterCrash);

        // These three locals are read after the try. updateGuard and ownRunningVersion are also
        // captured by the DI registrations inside ConfigureServices.
        UpdateGuardStore? updateGuard = null;
        var ownRunningVersion = "";

        // This stays false until App is built, and it picks which failure dialog the catch shows.
        var hostStarted = false;

        try
        {
            // The update manager took over this start, so the run returns 0. The finally still
            // releases both mutexes and calls MediaFoundationApi.Shutdown, which is why that call
            // is wrapped.
            if (GuardedUpdateManager.RunAtStartup())
            {
                return 0;
            }

            if (AppConstants.Profile.IsCustomServerBuild)
            {
                // The running version is read once and used for the crash-loop guard. The closure
                // for protectedVersions in the updater registration also reads it.
                ownRunningVersion = new VelopackUpdateChecker().CurrentVersion;
                updateGuard = new UpdateGuardStore(
                    Path.Combine(Ralsavex.Core.Storage.RalsavexPaths.AppDataDir, "update-guard.json"));

                // The guard gets the version and two actions: open a kept installer, or start an
                // installer. A true result means it has started recovery, so this run stops.
                if (OwnServerCrashLoopGuard.RunAtStartup(
                        updateGuard,
                        ownRunningVersion,
                        OwnServerUpdater.OpenKeptInstallerIfIntact,
                        OwnServerCrashLoopGuard.StartInstaller))
                {
                    return 0;
                }

                // The guard is armed only when startup went on past the crash-loop check.
                // MarkUnclean below flags a nonzero exit or a thrown exception.
                OwnServerCrashLoopGuard.WatchForCleanExit(updateGuard, ownRunningVersion);
            }

            // Media Foundation is started before the host, so audio services built from DI can use
            // it. The finally shuts it down whether or not this line was reached.
            MediaFoundationApi.Startup();

            Log.Information(
                "Ralsavex starting (version {Version}, profile {Profile}, server {Server})",
                RalsavexVersion.AppVersion,
                AppConstants.Profile.Name,
                AppConstants.DefaultServerUrl);

            // A bad baked server address does not stop startup. It is logged as an error, and the
            // app runs with server requests not sent.
            var serverAddressError = AppConstants.Profile.ServerUrlProblem;
            if (serverAddressError is not null)
            {
                Log.Error(
                    "Baked server address is unusable, no request will be sent: {Problem}",
                    serverAddressError);
            }

            // Registration order inside this lambda does not matter for resolution. For example,
            // DictationController's optional toast service is registered later by
            // AddRalsavexNotifications and is still found, because nothing resolves before Build.
            var host = Host.CreateDefaultBuilder(args)
                .UseContentRoot(AppContext.BaseDirectory)
                .UseSerilog() // takes over ILogger<T> from the bootstrap Log.Logger above
                .ConfigureServices((ctx, services) =>
                {
                    services.AddTransient<IPcmAudioPreparer, PcmAudioPreparer>();
                    services.AddTransient<ISpeakerDiarizer, StubSpeakerDiarizer>();

                    // The resolver wraps the settings store, and the capture, the free-space probe
                    // and DictationController share this single instance.
                    services.AddSingleton<IMicDeviceResolver>(sp => new SettingsMicDeviceResolver(
                        sp.GetRequiredService<ISettingsStore>()));
                    // The fixed recordings directory is passed alongside a resolver lambda. The
                    // lambda reads ISettingsStore.Current on every call, so a changed folder
                    // setting takes effect without re-creating the capture.
                    services.AddSingleton<IAudioCapture>(sp =>
                    {
                        return new WasapiAudioCapture(
                            AudioConstants.RecordingsDirectory,
                            streamRecovery: new StreamRecovery(),
                            micDeviceResolver: sp.GetRequiredService<IMicDeviceResolver>(),
                            recordingsDirectoryProvider: () =>
                                RecordingsFolderPolicy.Resolve(sp.GetRequiredService<ISettingsStore>().Current),
                            ownership: sp.GetRequiredService<IRecordingsOwnershipStore>(),
                            ownerProvider: sp.GetRequiredService<Func<
                                string, CancellationToken, Task<RecordingFileOwner?>>>());
                    });
                    services.AddSingleton<ProcessingQueue>();
                    // The interface is forwarded to the concrete singleton, so both resolve to one
                    // queue. A plain AddSingleton<IProcessingQueue, ProcessingQueue> would create
                    // a second, separate queue.
                    services.AddSingleton<IProcessingQueue>(sp => sp.GetRequiredService<ProcessingQueue>());
                    services.AddSingleton<IAudioMerger, AacAudioMerger>();
                    services.AddSingleton<ITranscriptPersistence, JsonTranscriptPersistence>();
                    // The free-space probe resolves the recordings folder from current settings on
                    // each check, the same way the capture does, so both look at the same drive.
                    services.AddSingleton<IFreeSpaceProbe>(sp =>
                        new DriveFreeSpaceProbe(
                            AudioConstants.RecordingsDirectory,
                            () => RecordingsFolderPolicy.Resolve(
                                sp.GetRequiredService<ISettingsStore>().Current)));
                    services.AddSingleton<MeetingCoordinator>();
                    // As with the queue, this forwarding keeps one MeetingCoordinator behind both
                    // service types.
                    services.AddSingleton<IMeetingCoordinator>(sp => sp.GetRequiredService<MeetingCoordinator>());
                    services.AddSingleton<IRecordingActionGate, StopwatchActionGate>();
                    services.AddRalsavexSleepPrevention();
                    services.AddSingleton<IPairingStateNotifier, PairingStateNotifier>();
                    services.AddRalsavexStorage();
                    services.AddAuditedLifecycle();
                    services.AddAuditedLifecycleObservers();
                    // The worker is a hosted service, so it starts and stops with the host rather
                    // than with any window.
                    services.AddHostedService<ProcessingQueueWorker>();
                    // The wipe records its reason through AppShutdown: a clean exit, no update install.
                    services.AddSingleton<IDataWipeService>(sp => ActivatorUtilities.CreateInstance<DataWipeService>(
                        sp, (Action<string>)AppShutdown.Request));
                    services.AddSingleton<IMicrophoneConsent, WindowsMicrophoneConsent>();
                    services.AddSingleton<IDictationTargetProbe, UiAutomationTargetProbe>();
                    // A factory is used here because the credential target prefix comes from the
                    // build profile, not from DI.
                    services.AddHostedService(sp => new RetentionCleaningService(
                        sp.GetRequiredService<ISettingsStore>(),
                        sp.GetRequiredService<ILogger<RetentionCleaningService>>(),
                        sp.GetRequiredService<IRecordingsOwnershipStore>(),
                        AppConstants.Profile.CredentialTargetPrefix));
                    services.AddRalsavexServerRecognition();
                    services.AddRalsavexLocalGigaAm();
                    // GetService, unlike GetRequiredService, returns null when toasts are not
                    // registered, so the controller must accept a null toast service. The
                    // dictation cues object is created directly, not taken from DI.
                    services.AddSingleton<DictationController>(sp => new DictationController(
                        sp.GetRequiredService<IWhisperTranscriber>(),
                        sp.GetRequiredService<ISettingsStore>(),
                        sp.GetRequiredService<IMicDeviceResolver>(),
                        sp.GetService<IToastNotificationService>(),
                        new SystemDictationCues(),
                        sp.GetRequiredService<IMicrophoneConsent>(),
                        sp.GetRequiredService<IDictationTargetProbe>()));
                    services.AddHostedService<DictationBootstrapper>();
                    services.AddHostedService<MemoryDiagnosticsLogger>();

                    services.AddRalsavexServerClient();
                    Log.Information("Server client wired (Credential Manager token store, settings endpoint provider)");

                    services.AddHostedService<CrashReportingService>();

                    services.AddRalsavexOnboardingCore(ctx.Configuration);
                    services.AddRalsavexSetupWizard();

                    // Settings UI layer.
                    services.AddRalsavexSettingsCore();
                    services.AddRalsavexSettingsUi();
                    Log.Information("Settings UI wired (SettingsWindowCoordinator, 4-tab settings window)");

                    services.AddHostedService<LogLevelController>();
                    services.AddRalsavexTray();
                    services.AddHostedService<DictationHistoryMenuBinder>();
                    services.AddRalsavexHotKey();
                    services.AddSingleton<IDispatcherExceptionPolicy, DispatcherExceptionPolicy>();
                    Log.Information("Tray + HotKey wired (TrayIconCoordinator, HotKeyService)");

                    services.AddSingleton<MainWindowViewModel>();
                    services.AddSingleton<MainWindow>();
                    // The window controller is the MainWindow singleton itself, exposed through
                    // its interface.
                    services.AddSingleton<IMainWindowController>(sp => sp.GetRequiredService<MainWindow>());
                    // Lazy wrappers let consumers hold a reference without building MainWindow or
                    // its view model at construction time. The first .Value resolves the shared
                    // singleton.
                    services.AddSingleton<Lazy<IMainWindowController>>(sp =>
                        new Lazy<IMainWindowController>(sp.GetRequiredService<IMainWindowController>));
                    services.AddSingleton<Lazy<MainWindowViewModel>>(sp =>
                        new Lazy<MainWindowViewModel>(sp.GetRequiredService<MainWindowViewModel>));

                    // Notifications: toasts + reauth wire-up.
                    services.AddRalsavexNotifications();
                    Log.Information("Toast notifications wired (NotificationCenter over MicrosoftToolkitToastPlatform, ToastActionDispatcher, ReauthToastListener)");

                    // Call detection — process/window scanner, Win32 enumerator, system
                    // process snapshot.
                    services.AddRalsavexCallDetectionCore();
                    services.AddRalsavexCallDetectionWindows();
                    Log.Information("Call detection wired (ProcessCallDetector, Win32WindowEnumerator, SystemProcessSnapshotProvider)");

                    services.AddSingleton<IPowerEvents, SystemPowerEvents>();
                    services.AddHostedService<SleepRecordingHandler>();
                    // The trigger is the same setup-wizard coordinator instance, cast at
                    // resolution time. If that type does not implement ISetupWizardTrigger,
                    // resolving the trigger throws InvalidCastException.
                    services.AddSingleton<ISetupWizardTrigger>(sp =>
                        (ISetupWizardTrigger)sp.GetRequiredService<ISetupWizardCoordinator>());

                    services.AddRalsavexRecovery();
                    Log.Information("Crash recovery wired (RecordingsScanner)");
                    services.AddRalsavexPolling();
                    Log.Information("Polling + auto-record wired (PollWorker, CallDetectionAutoRecorder, SleepRecordingHandler)");

                    // Exactly one update path is wired: the Velopack feed when a URL is baked in,
                    // the build's own server for custom-server builds, or none.
                    var velopackFeed = UpdateFeedPolicy.CurrentWindowsFeed;
                    if (velopackFeed is not null)
                    {
                        services.AddHostedService<VelopackUpdateService>();
                        Log.Information("Auto-update wired (VelopackUpdateService -> {Feed})", velopackFeed);
                    }
                    else if (AppConstants.Profile.IsCustomServerBuild)
                    {
                        // No feed URL is baked: the build's own server is the update source.
                        var guardStore = updateGuard ?? new UpdateGuardStore(Path.Combine(
                            Ralsavex.Core.Storage.RalsavexPaths.AppDataDir, "update-guard.json"));
                        services.AddSingleton(guardStore);
                        services.AddSingleton<UpdateDownloadProgress>();
                        // The installer download gets its own HttpClient with the download handler
                        // and no request timeout. The updater's files go in the "updates" folder
                        // under AppDataDir.
                        services.AddSingleton<OwnServerUpdater>(sp => new OwnServerUpdater(
                            sp.GetRequiredService<IServerClient>(),
                            new HttpClient(OwnServerUpdater.CreateDownloadHandler())
                            {
                                // No request-level timeout for the installer download.
                                Timeout = Timeout.InfiniteTimeSpan
                            },
                            System.IO.Path.Combine(
                                Ralsavex.Core.Storage.RalsavexPaths.AppDataDir, "updates"),
                            sp.GetRequiredService<ILogger<OwnServerUpdater>>(),
                            protectedVersions: () => new[]
                            {
                                ownRunningVersion,
                                guardStore.Load().RollbackVersion
                            },
                            progress: sp.GetRequiredService<UpdateDownloadProgress>(),
                            endpoints: sp.GetRequiredService<IServerEndpointProvider>()));
                        services.AddSingleton<IInstallerExitMarker, InstallerExitMarker>();
                        services.AddSingleton<IUpdateInstallerLauncher, ProcessUpdateInstallerLauncher>();
                        services.AddSingleton<UpdateOfferState>();
                        services.AddHostedService<OwnServerUpdateService>();
                        services.AddSingleton<RollbackState>();
                        // Forwarding keeps one RollbackState for both the concrete type and
                        // IRollbackState.
                        services.AddSingleton<IRollbackState>(sp => sp.GetRequiredService<RollbackState>());
                        services.AddHostedService<OwnServerRollbackService>();
                        services.AddSingleton<IUpdateNotice, WpfUpdateNotice>();
                        services.AddSingleton<OwnUpdateActions>();
                        // OwnUpdateActions is a singleton exposed as IUpdateActions through the
                        // same instance.
                        services.AddSingleton<IUpdateActions>(
                            sp => sp.GetRequiredService<OwnUpdateActions>());
                        Log.Information(
                            "Auto-update wired: contour build follows its own server's releases");
                    }
                    else
                    {
                        // This build has no feed URL baked and updates only by reinstalling.
                        Log.Information(
                            "Auto-update NOT wired: {Profile} build updates only by reinstalling",
                            AppConstants.Profile.Name);
                    }
                    services.AddRalsavexCrossLaneDefaults();

                    // Host options such as shutdown behaviour come from RalsavexHostOptions.Apply
                    // rather than from configuration.
                    services.Configure<HostOptions>(RalsavexHostOptions.Apply);
                })
                .Build();
            // Marking the exit gate when the host starts stopping is what a new launch detects
            // through OwnerIsExiting. It then waits for this process instead of handing off to a
            // window that is going away.
            var hostLifetime = host.Services.GetRequiredService<IHostApplicationLifetime>();
            hostLifetime.ApplicationStopping.Register(instanceExitGate.MarkExiting);
            // Model verification starts in the background here, before the UI runs, and does not
            // block startup.
            GigaAmModel.StartBackgroundVerification();

            if (!UriParser.IsKnownScheme("pack"))
            {
                _ = PackUriHelper.UriSchemePack;
            }

            // host and the signal are passed explicitly; the remaining App constructor parameters
            // are resolved from the host's services.
            var app = ActivatorUtilities.CreateInstance<App>(host.Services, host, secondInstanceSignal);
            app.InitializeComponent();
            // The flag is set before Run, so an exception thrown while the app is running gets the
            // "stopped unexpectedly" dialog rather than the start-failure one.
            hostStarted = true;

            // Run blocks this STA thread until WPF shuts down and returns the application's exit
            // code.
            var exitCode = app.Run();

            if (exitCode != 0)
            {
                // Any nonzero exit counts as unclean for the crash-loop guard, which can then act
                // on the next start.
                OwnServerCrashLoopGuard.MarkUnclean();
            }

            // A downloaded update is installed only for the shutdown reason and exit code that
            // AppShutdown accepts.
            if (AppShutdown.InstallsDownloadedUpdate(AppShutdown.RequestedReason, exitCode))
            {
                VelopackUpdateService.TryInstallDownloadedUpdateOnExit();
            }

            return exitCode;
        }
        catch (Exception ex)
        {
            // Failures are marked unclean before logging, so the crash-loop guard still records
            // them if showing the dialog fails.
            OwnServerCrashLoopGuard.MarkUnclean();
            Log.Fatal(ex, "Ralsavex startup failed");
            if (hostStarted)
            {
                StartupFailureDialog.ShowStoppedUnexpectedly();
            }
            else
            {
                StartupFailureDialog.ShowStartFailed(ex);
            }
            // Both dialogs lead to exit code 1, and the finally below still releases everything.
            return 1;
        }
        finally
        {
            try
            {
                // Shutdown runs even when an early return skipped Startup; a throw here is only
                // logged.
                MediaFoundationApi.Shutdown();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "MediaFoundationApi.Shutdown threw (Startup may not have run)");
            }

            // The interactive-owner mutex is held for the whole run — released on every
            // exit path.
            if (helperExited)
            {
                try
                {
                    // Release is attempted only when this run acquired the helper mutex.
                    helperMutex.ReleaseMutex();
                }
                catch
                {
                }
            }

            try
            {
                // A ReleaseMutex failure is swallowed so that Dispose and the signal's Dispose
                // below still run.
                singleInstanceMutex.ReleaseMutex();
            }
            catch
            {
                // Mutex wasn't owned by this thread; ignore.
            }
            singleInstanceMutex.Dispose();
            secondInstanceSignal.Dispose();
        }
    }

    /// <summary>
    /// Reports whether the CPU supports AVX2; false if the probe itself fails.
    /// </summary>
    internal static bool HasAvx2Support()
    {
        try
        {
            // Reading Avx2.IsSupported is wrapped so that any exception from the probe yields
            // false.
            return System.Runtime.Intrinsics.X86.Avx2.IsSupported;
        }
        catch { return false; }
    }

    /// <summary>
    /// Runs the one-shot move of app data out of the install root. Never throws into the
    /// startup path — a failed migration must not stop the app.
    /// </summary>
    private static Core.App.DataMigrationResult MoveDataOutOfInstallRoot()
    {
        try
        {
            // Any exception becomes DataMigrationResult.Nothing. Startup then goes on with the
            // data wherever it is, and nothing is logged about it.
            return DataFolderMigration.RunForProfile(AppConstants.Profile);
        }
        catch (Exception)
        {
            // The logger is not up yet (this runs before ConfigureSerilog).
            return Core.App.DataMigrationResult.Nothing;
        }
    }

    private static void LogDataMigration(Core.App.DataMigrationResult result)
    {
        // NothingToMove stays silent. A completed move is logged at Warning level so it stands
        // out, and Failed is an Error that still lets the run continue.
        switch (result.Status)
        {
            case Core.App.DataMigrationStatus.NothingToMove:
                break;
            case Core.App.DataMigrationStatus.Completed:
                // Counts only, never a path.
                Log.Warning(
                    "Data moved out of the install folder into its own folder ({Count} items)",
                    result.Moved.Count);
                break;
            case Core.App.DataMigrationStatus.Partial:
                // LeftBehind entries are joined into one comma-separated string in the message.
                Log.Warning(
                    "Data moved out of the install folder ({Count} items); left there: {Left}",
                    result.Moved.Count,
                    string.Join(", ", result.LeftBehind));
                break;
            case Core.App.DataMigrationStatus.Failed:
                Log.Error(
                    "Settings and queue could not be moved out of the install folder (locked?) — this run uses the old folder, the next start tries again: {Left}",
                    string.Join(", ", result.LeftBehind));
                break;
        }
    }

    /// <summary>
    /// Called only after the data migration, so the log directory resolves to the post-migration
    /// location.
    /// </summary>
    private static void ConfigureSerilog()
    {
        var logDir = RalsavexPaths.LogDirectory;
        // The directory is created first so the file sink has somewhere to write on a first run.
        Directory.CreateDirectory(logDir);

        // The global minimum follows the shared level switch, while "Microsoft" sources are held
        // at Warning or above. Each file rolls daily or at 50L * 1024 * 1024 = 52,428,800 bytes,
        // whichever comes first, and at most four files are kept counting the current one, about
        // 200 MiB at worst.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.ControlledBy(LoggingLevelSwitchHolder.Switch)
            .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
            .Enrich.FromLogContext()
            // Each line passes through the ScrubbingLogFormatter.
            .WriteTo.File(
                formatter: new ScrubbingLogFormatter(),
                path: Path.Combine(logDir, "debug.log"),
                fileSizeLimitBytes: 50L * 1024 * 1024,
                rollingInterval: RollingInterval.Day,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 4)
            .CreateLogger();
    }
}
