/*
 * Starts the process in a fixed order: Velopack hooks, a per-user single-instance mutex, a second
 * mutex that decides whether this instance may own the dictation hotkeys, data migration, logging,
 * and then the generic host. Several host singletons reach their dependencies through lambdas, so
 * they are resolved only on use. Hosted services start one after another. The WPF App then runs,
 * and after it returns the code waits on App.ShutdownTask. A startup exception is logged, shown to
 * the user and turned into exit code 1, and the mutexes are released on the way out.
 */
using System.Runtime.Intrinsics.X86;
using Ralsavex.App.Lifecycle;
using System.Windows;
using Ralsavex.App.Onboarding;
using Ralsavex.App.Power;
using Ralsavex.Core.App;
using Ralsavex.Core.Audio;
using Ralsavex.Core.Dictation;
using Ralsavex.Core.Logging;
using Ralsavex.Core.Notifications;
using Ralsavex.Core.Settings;
using Ralsavex.Core.Storage;
using Ralsavex.Core.Power;
using Ralsavex.Core.Transcription;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Formatting;

namespace PelbeRel;

/// <summary>
/// Mini's entry point: runs the Velopack hooks, takes single-instance ownership,
/// configures logging and the hosted dictation services, then runs the WPF application.
/// </summary>
public static class Program
{
    /// <summary>
    /// WPF requires the entry thread to be STA.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        try
        {
            // This catch covers failures outside RunApplication's own handler, such as in the
            // Velopack hooks or the mutex setup. LogLifetime.Close runs on every exit path.
            return RunApplication(args);
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "PelbeRel startup failed");
            MiniFailureNotice.Show(ex, true);
            return 1;
        }
        finally
        {
            LogLifetime.Close();
        }
    }

    private static int RunApplication(string[] args)
    {
        // This must come first: when the process is launched as an install or uninstall hook,
        // Velopack runs the matching callback and exits there.
        Velopack.VelopackApp.Build()
            .OnAfterInstallFastCallback(_ =>
            {
                try
                {
                    MiniDataFolderMigration.RunFromSetupRollback(AppConstants.Profile, null);
                }
                catch
                {
                    // A failed migration must not fail the Velopack install hook.
                }
            })
            .OnBeforeUninstallFastCallback(_ =>
            {
                try
                {
                    MiniDataFolderMigration.RunForProfile(AppConstants.Profile, null);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Mini legacy data preservation failed during uninstall");
                }

                // The HKCU Run value is the one per-user resource Velopack
                // does not own — without this an uninstalled Mini keeps
                // trying to launch a deleted package at every logon.
                MiniAutostart.RemoveForUninstall();
            })
            .Run();

        NativeProcessSafety.Configure();
        // The instance names are per user, so each Windows user can run their own Mini.
        var names = ProcessInstanceNames.ForCurrentUser(MiniPaths.ProfileId);
        using var signal = new SecondInstanceSignal(names.Signal);
        var mutex = new System.Threading.Mutex(false, names.Mutex);
        // A second launch wakes the running instance through the signal and exits with 0. The
        // mutex is disposed here because the finally below is not reached from this branch.
        if (!MutexOwnership.TryAcquire(mutex))
        {
            Log.Information("PelbeRel already running — signalling its owner");
            signal.RaiseToExistingInstance();
            mutex.Dispose();
            return 0;
        }

        // Only one interactive build may own the dictation hotkeys; holding this
        // mutex marks this instance as that owner.
        using var interactive = new System.Threading.Mutex(false, names.InteractiveOwner);
        // Failing to take this mutex does not stop startup. It only turns off background capture
        // in this process.
        var otherBuildOwnsInput = !MutexOwnership.TryAcquire(interactive);
        InteractiveInstancePolicy.AllowBackgroundCapture = !otherBuildOwnsInput;

        IHost? host = null;
        App? app = null;
        try
        {
            MiniDataFolderMigration.RunForProfile(AppConstants.Profile, null);

            ConfigureSerilog();
            Log.Information("PelbeRel starting");
            if (otherBuildOwnsInput)
            {
                Log.Warning("Another Ralsavex build holds the hotkeys — Mini starts with dictation off");
            }

            host = Host.CreateDefaultBuilder(args)
                .UseContentRoot(AppContext.BaseDirectory)
                .UseSerilog()
                .ConfigureServices((_, services) =>
                {
                    services.Configure<SettingsStoreOptions>(o => o.SettingsPath = MiniPaths.SettingsPath);
                    services.AddSingleton<ISettingsStore, JsonSettingsStore>();
                    services.AddSingleton<SettingsEditSession>();
                    services.AddSingleton<IPowerEvents, SystemPowerEvents>();

                    // Resolving MiniModels inside the lambda defers it until first use. MiniModels
                    // reaches GigaAmTranscriber the same way, so neither constructor needs the
                    // other.
                    services.AddRalsavexLocalGigaAm(sp => new MiniNoModelTranscriber(() =>
                        sp.GetRequiredService<MiniModels>().Choice));

                    services.AddSingleton(sp => new MiniModels(
                        sp.GetRequiredService<ISettingsStore>(),
                        sp.GetRequiredService<LocalModelInstaller>(),
                        () => sp.GetRequiredService<GigaAmTranscriber>().LoadFailed));

                    services.AddSingleton(sp => new MiniTrayNotifications(
                        () => sp.GetRequiredService<MiniModels>().IsChoiceMissing));
                    // The interface maps to the same singleton, so Attach on MiniTrayNotifications
                    // affects every toast sent through IToastNotificationService.
                    services.AddSingleton<IToastNotificationService>(sp =>
                        sp.GetRequiredService<MiniTrayNotifications>());
                    services.AddSingleton<IDictationCues, SystemDictationCues>();
                    services.AddSingleton<IMicrophoneConsent, WindowsMicrophoneConsent>();
                    services.AddSingleton<IDictationTargetProbe, Ralsavex.App.Dictation.UiAutomationTargetProbe>();
                    services.AddSingleton<DictationController>();

                    services.AddHostedService<MiniInitializer>();
                    services.AddHostedService<LogLevelController>();
                    services.AddHostedService<DictationBootstrapper>();
                    // MiniUpdateService repeats this feed check. Here it keeps the service out of
                    // builds without a feed.
                    if (UpdateFeedPolicy.CurrentMiniWindowsFeed is not null)
                    {
                        services.AddHostedService<MiniUpdateService>();
                    }
                    else
                    {
                        Log.Information("Contour build — auto-update not wired");
                    }

                    services.Configure<HostOptions>(opts =>
                    {
                        opts.ShutdownTimeout = TimeSpan.FromSeconds(10);
                        // With sequential start and stop, hosted services start in registration
                        // order and stop in reverse. ShutdownTimeout caps the host's stop at 10
                        // seconds.
                        opts.ServicesStartConcurrently = false;
                        opts.ServicesStopConcurrently = false;
                    });
                })
                .Build();

            GigaAmModel.StartBackgroundVerification();

            // Touching PackUriHelper registers the pack:// scheme before resources load.
            if (!UriParser.IsKnownScheme("pack"))
            {
                // Reading the static field runs PackUriHelper's type initializer, so pack URIs
                // resolve in LoadIcon and in the App resources.
                _ = System.IO.Packaging.PackUriHelper.UriSchemePack;
            }

            app = new App(host, signal);
            app.InitializeComponent();
            var exitCode = app.Run();

            // ShutdownTask yields false when the deadline passed before the host cleanup finished.
            // The exit code is returned either way.
            if (!app.ShutdownTask.GetAwaiter().GetResult())
            {
                Log.Warning("Mini shutdown deadline reached; remaining cleanup stays on the pool");
            }

            return exitCode;
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "PelbeRel startup failed");
            MiniFailureNotice.Show(ex, true);
            // If App exists, it owns the host shutdown. Otherwise a built host is stopped and
            // disposed directly within App.ShutdownBound, and cleanup errors are logged.
            if (app is not null)
            {
                app.BeginHostShutdown().GetAwaiter().GetResult();
            }
            else if (host is not null)
            {
                BoundedHostShutdown.StopAndDisposeAsync(
                    host,
                    App.ShutdownBound,
                    error => Log.Warning(error, "Mini failed-start cleanup")).GetAwaiter().GetResult();
            }

            return 1;
        }
        finally
        {
            // ReleaseMutex throws when this thread does not own the mutex, so the call is wrapped.
            // The interactive mutex is released only if it was acquired, and its using disposes
            // it.
            try { mutex.ReleaseMutex(); } catch { }
            mutex.Dispose();
            if (!otherBuildOwnsInput)
            {
                try { interactive.ReleaseMutex(); } catch { }
            }
        }
    }

    internal static bool HasAvx2Support()
    {
        try
        {
            // Any exception from the intrinsics query counts as no AVX2 support.
            return Avx2.IsSupported;
        }
        catch
        {
            return false;
        }
    }

    private static void ConfigureSerilog()
    {
        Directory.CreateDirectory(MiniPaths.LogDirectory);

        // Microsoft categories log only Warning and above, and other levels follow the shared
        // switch. The file rolls daily or at 20 × 1024 × 1024 = 20,971,520 bytes and keeps 10
        // files. Every event passes through ScrubbingLogFormatter.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.ControlledBy(LoggingLevelSwitchHolder.Switch)
            .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .WriteTo.File(
                formatter: new ScrubbingLogFormatter(),
                path: Path.Combine(MiniPaths.LogDirectory, "debug.log"),
                restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Verbose,
                fileSizeLimitBytes: 20 * 1024 * 1024,
                rollingInterval: RollingInterval.Day,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 10)
            .CreateLogger();
    }
}
