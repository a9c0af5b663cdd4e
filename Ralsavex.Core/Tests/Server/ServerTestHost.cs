/*
 * The stand-in server (stubs/RalsavexServer) started in-process on a free loopback port, and the
 * Core services wired as 003's Program.cs wires them (storage, server client, onboarding, settings,
 * notification center, polling), with settings.json pointing serverUrl at the stand-in. Only the
 * OS seams are fakes: the Windows credential API, the toast platform, power events and a clock
 * moved a minute on once the services are built (past the start-up wait of the transcript
 * catch-up). Every file lives under one temp folder, removed on dispose.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Ralsavex.Core.App;
using Ralsavex.Core.Notifications;
using Ralsavex.Core.Onboarding;
using Ralsavex.Core.Polling;
using Ralsavex.Core.Power;
using Ralsavex.Core.Server;
using Ralsavex.Core.Settings;
using Ralsavex.Core.Storage;
using RalsavexServer;

namespace Ralsavex.Core.Tests.Server;

internal sealed class ServerTestHost : IAsyncDisposable
{
    public const string AdminCode = "424242";

    private readonly WebApplication _server;

    private ServerTestHost(string root, WebApplication server, string origin, ServiceProvider services)
    {
        Root = root;
        _server = server;
        Origin = origin;
        Services = services;
    }

    public string Root { get; }
    public string Origin { get; }
    public ServiceProvider Services { get; }
    public FakeCredentials Credentials { get; } = new();
    public ToastRecorder Toasts { get; } = new();
    public MovableClock Clock { get; } = new();

    /// <summary>The stand-in's folder of the paired user's transcripts.</summary>
    public string ServerTranscripts => Path.Combine(Root, "server-transcripts");
    public string Recordings => Path.Combine(Root, "recordings");
    public string Data => Path.Combine(Root, "data");
    public ServerState ServerState => _server.Services.GetRequiredService<ServerState>();

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <param name="serverArgs">The stand-in's own options, e.g. "--max-bot-link", "https://…".</param>
    public static async Task<ServerTestHost> StartAsync(params string[] serverArgs)
    {
        var root = Path.Combine(Path.GetTempPath(), "ralsavex-server-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "server-transcripts"));
        Directory.CreateDirectory(Path.Combine(root, "recordings"));
        Directory.CreateDirectory(Path.Combine(root, "data"));

        var server = StandInServer.Create(AdminCode, Path.Combine(root, "server-transcripts"), ["--urls", "http://127.0.0.1:0", .. serverArgs]);
        await server.StartAsync();
        var origin = ServerOrigin.Normalize(server.Urls.Single())!;

        // settings.json as the user edits it to reach the stand-in.
        var settingsPath = Path.Combine(root, "data", "settings.json");
        await File.WriteAllTextAsync(settingsPath, JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["serverUrl"] = origin,
            ["recordingsFolder"] = Path.Combine(root, "recordings"),
        }));

        ServerTestHost? host = null;
        var services = new ServiceCollection();
        var config = new ConfigurationBuilder().Build();
        services.AddLogging();
        // Program.cs order, for the parts on the server path.
        services.AddSingleton<IPairingStateNotifier, PairingStateNotifier>();
        services.AddRalsavexStorage();
        services.AddRalsavexServerClient();
        services.AddRalsavexOnboardingCore(config);
        services.AddRalsavexSettingsCore();
        services.AddSingleton<IClock>(_ => host!.Clock);
        services.AddSingleton<IToastPlatform>(_ => host!.Toasts);
        services.AddRalsavexNotificationCenter(Path.Combine(root, "data", "notifications.json"));
        services.AddSingleton<IPowerEvents, NoPowerEvents>();
        // The sync's ledger and default folder in the temp data folder instead of %LOCALAPPDATA%.
        services.AddSingleton(sp => new MyTranscriptsSync(
            sp.GetRequiredService<IServerClient>(), sp.GetRequiredService<IServerEndpointProvider>(),
            sp.GetRequiredService<ISettingsStore>(), sp.GetRequiredService<IDeviceInstallIdStore>(),
            sp.GetRequiredService<IClock>(), sp.GetRequiredService<ILogger<MyTranscriptsSync>>(),
            Path.Combine(root, "data"), Path.Combine(root, "recordings"), AppConstants.Profile.CredentialTargetPrefix));
        services.AddSingleton<ILastFailureStore, InMemoryLastFailureStore>();
        services.AddRalsavexPolling();
        services.AddRalsavexCrossLaneDefaults();
        // OS seams and the data folder.
        services.Replace(ServiceDescriptor.Singleton<IWindowsCredentialApi>(_ => host!.Credentials));
        services.Configure<SettingsStoreOptions>(o => o.SettingsPath = settingsPath);
        services.Replace(ServiceDescriptor.Singleton<ISqliteConnectionFactory>(
            new SqliteConnectionFactory(Path.Combine(root, "data", "ralsavex.db"))));

        host = new ServerTestHost(root, server, origin, services.BuildServiceProvider());
        // What StorageInitializer does at start, on the temp data folder.
        await host.Get<ISettingsStore>().LoadAsync(CancellationToken.None);
        await using (var connection = await host.Get<ISqliteConnectionFactory>().OpenConnectionAsync(CancellationToken.None))
            await SqliteSchema.InitializeAsync(connection, CancellationToken.None);
        await host.Get<IServerOriginScope>().InitializeServerScopeAsync(origin, CancellationToken.None);
        host.Get<NotificationCenter>().EndStartupHold();
        host.Get<MyTranscriptsSync>();
        host.Clock.Offset = TimeSpan.FromMinutes(1);
        return host;
    }

    /// <summary>Pairs through the wizard's flow with the code the stand-in printed.</summary>
    public async Task<PairingFlow> PairAsync(string code = AdminCode)
    {
        var flow = Get<PairingFlow>();
        await flow.SubmitNameAsync("Анна Петрова", CancellationToken.None);
        flow.UpdatePairingCode(code);
        await flow.SubmitCodeAsync(CancellationToken.None);
        return flow;
    }

    /// <summary>Stops the stand-in: the next request finds nothing listening on its port.</summary>
    public Task StopServerAsync() => _server.StopAsync();

    public string? StoredToken() => Credentials.ReadSecret(
        CredentialTargetPolicy.Target(AppConstants.Profile, new Uri(Origin), "deviceToken"));

    /// <summary>Waits (a few seconds at most) for a background step to show its result.</summary>
    public static async Task<bool> EventuallyAsync(Func<bool> done)
    {
        for (var i = 0; i < 100 && !done(); i++)
            await Task.Delay(50);
        return done();
    }

    public async ValueTask DisposeAsync()
    {
        // A queued settings write would otherwise land after the folder is gone.
        await Get<ISettingsStore>().FlushAsync(CancellationToken.None);
        await Services.DisposeAsync();
        await _server.StopAsync();
        await _server.DisposeAsync();
        try
        {
            Directory.Delete(Root, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}

internal sealed class FakeCredentials : IWindowsCredentialApi
{
    private readonly Dictionary<string, string> _secrets = new(StringComparer.Ordinal);

    /// <summary>Reads fail as Credential Manager fails without a logon session.</summary>
    public bool Unavailable { get; set; }

    public void Write(string target, string userName, string secret)
    {
        lock (_secrets) _secrets[target] = secret;
    }

    public string? ReadSecret(string target)
    {
        if (Unavailable) throw new System.ComponentModel.Win32Exception(1312);
        lock (_secrets) return _secrets.GetValueOrDefault(target);
    }

    public void Delete(string target)
    {
        lock (_secrets) _secrets.Remove(target);
    }
}

internal sealed class ToastRecorder : IToastPlatform
{
    private readonly List<ToastMessage> _shown = [];

    public IReadOnlyList<ToastMessage> Shown
    {
        get { lock (_shown) return _shown.ToList(); }
    }

    public void Show(ToastMessage message, string tag, bool popup)
    {
        lock (_shown) _shown.Add(message);
    }

    public void ShowInteractive(InteractiveToastMessage message, string tag, bool popup)
    {
    }

    public void Remove(string tag, string? group)
    {
    }

    public IReadOnlyList<DeliveredToast> GetDelivered() => [];
}

internal sealed class MovableClock : IClock
{
    public TimeSpan Offset { get; set; }

    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow + Offset;
}

internal sealed class NoPowerEvents : IPowerEvents
{
    public event EventHandler? Suspending { add { } remove { } }
    public event EventHandler? Resuming { add { } remove { } }
    public event EventHandler? SessionEnding { add { } remove { } }
    public event EventHandler? BatteryCritical { add { } remove { } }
}
