/*
 * Toast actions as the full app joins them: AddRalsavexNotifications wires the notification
 * center over the tray balloon platform and the action dispatcher. Only the OS seams are fakes
 * (the tray icon's balloon, the shell, the Windows notification state, the credential lookup)
 * together with the coordinators the actions name (meeting, settings page, wizard), which record
 * what they are asked. The center's state file lives in a temp folder removed on dispose.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Ralsavex.App.Notifications;
using Ralsavex.App.Onboarding;
using Ralsavex.App.Settings;
using Ralsavex.App.Tests.Fakes;
using Ralsavex.App.Tray;
using Ralsavex.Core.Notifications;
using Ralsavex.Core.Pipeline;
using Ralsavex.Core.Polling;
using Ralsavex.Core.Server;
using Ralsavex.Core.Tests.Server;

namespace Ralsavex.App.Tests.Notifications;

/// <summary>
/// xUnit builds a new instance for each test, so each test gets its own temp folder, service
/// provider and fakes, and Dispose tears them down afterwards.
/// </summary>
public sealed class ToastActionTests : IDisposable
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    /// <summary>
    /// The "N" format writes the Guid as 32 hex digits without dashes, so every instance gets its
    /// own folder and the tests never share a state file.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "ralsavex-toasts-" + Guid.NewGuid().ToString("N"));
    private readonly FakeMeetingCoordinator _meeting = new();
    private readonly FakeWindows _windows = new();
    private readonly FakeTrayView _view = new();
    private readonly FakeTokens _tokens = new();
    private readonly ServiceProvider _services;

    public ToastActionTests()
    {
        // The folder exists before the state store is registered over notifications.json inside
        // it; Dispose deletes it recursively.
        Directory.CreateDirectory(_dir);
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<INotificationStateStore>(new JsonNotificationStateStore(Path.Combine(_dir, "notifications.json")));
        services.AddSingleton<IMeetingCoordinator>(_meeting);
        services.AddSingleton<IRecordingActionGate, StopwatchActionGate>();
        services.AddSingleton<IDeviceTokenStore>(_tokens);
        services.AddSingleton<ISettingsWindowCoordinator>(_windows);
        services.AddSingleton<ISetupWizardCoordinator>(_windows);
        // The view is registered wrapped in Lazy, and its factory hands back the shared fake so
        // the tests can read every balloon shown.
        services.AddSingleton(new Lazy<ITrayIconView>(() => _view));
        services.AddRalsavexNotifications();
        // Replace swaps out the first registration of a service type, so these calls sit after
        // AddRalsavexNotifications to override anything it registered for these two seams.
        services.Replace(ServiceDescriptor.Singleton<IUserNotificationStateProbe>(BannersAlwaysShown.Instance));
        services.Replace(ServiceDescriptor.Singleton<IShellLauncher>(new NoShell()));
        _services = services.BuildServiceProvider();
        // Ends the center's startup hold before any test shows or dispatches a toast.
        Center.EndStartupHold();
    }

    /// <summary>
    /// Both properties resolve from the provider on each access rather than being kept in fields.
    /// </summary>
    private NotificationCenter Center => _services.GetRequiredService<NotificationCenter>();
    private IToastActionDispatcher Dispatcher => _services.GetRequiredService<IToastActionDispatcher>();

    public void Dispose()
    {
        // The provider is disposed first, so anything it disposes lets go of the state file before
        // the folder is deleted.
        _services.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task Record_on_a_call_prompt_starts_a_confirmed_recording_once()
    {
        // A call is going on (the activity monitor tells the center so), and its prompt is shown.
        Center.SetActivity(callActive: true, recording: false);
        var prompt = ToastTemplates.SpontaneousCall("Zoom", "zoom", 4242, DateTimeOffset.UtcNow);
        await Center.ShowInteractiveAsync(prompt, Ct);
        // Single throws unless exactly one button carries the "record" action.
        var record = prompt.Buttons.Single(b => b.Action == "record");

        // Dispatches the button's own action and arguments, as a click on the toast would pass
        // them.
        await Dispatcher.DispatchAsync(new ToastActionInvoked(record.Action, record.Arguments), Ct);

        Assert.Equal(["start:" + RecordingStartSource.Confirmed], _meeting.Calls);
        // The prompt is used up: once that recording is over, the same button (past the click
        // gate) starts nothing and says the invitation is stale.
        await _meeting.StopRecordingAsync(Ct);
        // The 250 ms wait gets past the click gate, so the second dispatch is judged as a stale
        // prompt and not dropped as a repeated click.
        await Task.Delay(250);
        await Dispatcher.DispatchAsync(new ToastActionInvoked(record.Action, record.Arguments), Ct);
        // Still two calls: the start checked above and the stop made here. The stale click added
        // nothing.
        Assert.Equal(2, _meeting.Calls.Count);
        Assert.Contains(_view.Balloons, b => b.Body.StartsWith("Приглашение устарело"));
    }

    [Fact]
    public async Task Record_without_a_device_token_asks_for_setup_instead_of_recording()
    {
        // A null token stands for a device that was never paired.
        _tokens.Token = null;
        // The prompt is never shown here: its first button, taken to be the record button, is
        // dispatched directly.
        var record = ToastTemplates.SpontaneousCall("Zoom", "zoom", 4242, DateTimeOffset.UtcNow).Buttons[0];

        await Dispatcher.DispatchAsync(new ToastActionInvoked(record.Action, record.Arguments), Ct);

        Assert.Empty(_meeting.Calls);
        // Assert.Single also proves that exactly one balloon appeared, carrying the body of the
        // SetupRequired template.
        Assert.Equal(ToastTemplates.SetupRequired().Body, Assert.Single(_view.Balloons).Body);
    }

    [Theory]
    [InlineData("reauth", "wizard:Unauthorized")]
    [InlineData("setup", "wizard:MissingToken")]
    [InlineData("model", "settings:Model")]
    public async Task A_clicked_balloon_opens_the_window_its_toast_names(string toast, string expected)
    {
        // The default arm covers "model", the only other value the theory passes.
        await Center.ShowInteractiveAsync(toast switch
        {
            "reauth" => ToastTemplates.ReauthorizationRequired(),
            "setup" => ToastTemplates.SetupRequired(),
            _ => ToastTemplates.BundledModelUnavailablePrompt(),
        }, Ct);

        // Calling the balloon's stored click action stands in for the user clicking it.
        Assert.Single(_view.Balloons).Clicked();

        // Opening the window may finish after the click returns, so the call list is polled
        // instead of checked at once.
        Assert.True(await ServerTestHost.EventuallyAsync(() => _windows.Calls.Count > 0));
        // The expected text is the prefix plus the enum name, built by FakeWindows.Record, for
        // example "wizard:" + Unauthorized.
        Assert.Equal([expected], _windows.Calls);
    }

    /// <summary>
    /// Only the reads are supported, and both return the same Token whatever the server. Saves and
    /// deletes throw, so a test fails loudly if its path tries to change the stored token.
    /// </summary>
    private sealed class FakeTokens : IDeviceTokenStore
    {
        /// <summary>
        /// Non-null by default, so the device counts as paired unless a test clears it.
        /// </summary>
        public string? Token { get; set; } = "device-token";

        public Task<string?> GetDeviceTokenAsync(CancellationToken ct) => Task.FromResult(Token);
        public Task<string?> GetDeviceTokenForServerAsync(Uri server, CancellationToken ct) => Task.FromResult(Token);
        public Task SaveDeviceTokenAsync(string token, CancellationToken ct) => throw new NotSupportedException();
        public Task SaveDeviceTokenForServerAsync(Uri server, string token, CancellationToken ct) => throw new NotSupportedException();
        public Task<bool> DeleteDeviceTokenForServerAsync(Uri server, string expectedToken, CancellationToken ct) => throw new NotSupportedException();
        public Task DeleteDeviceTokenAsync(CancellationToken ct) => throw new NotSupportedException();
    }

    /// <summary>The settings page and the wizard, recording what they were asked to show.</summary>
    private sealed class FakeWindows : ISettingsWindowCoordinator, ISetupWizardCoordinator
    {
        private readonly List<string> _calls = [];

        public IReadOnlyList<string> Calls
        {
            // Returns a copy taken under the lock, because Record may run on another thread while
            // a test polls this list.
            get { lock (_calls) return _calls.ToList(); }
        }

        /// <summary>
        /// The empty accessors keep no handler, so Completed is never raised.
        /// </summary>
        public event EventHandler? Completed { add { } remove { } }

        /// <summary>
        /// A null tab gives just "settings:", since concatenating null adds nothing;
        /// SettingsTab.Model gives "settings:Model".
        /// </summary>
        public Task ShowAsync(SettingsTab? initialTab = null) => Record("settings:" + initialTab);
        public void RequestClose() => Record("settings:close");
        public Task ShowAsync(SetupWizardReason reason, CancellationToken ct = default) => Record("wizard:" + reason);
        public void AttachActiveWizard(SetupWizardViewModel wizard) { }
        public void DetachActiveWizard(SetupWizardViewModel wizard) { }

        private Task Record(string call)
        {
            lock (_calls) _calls.Add(call);
            return Task.CompletedTask;
        }
    }

    private sealed class NoShell : IShellLauncher
    {
        /// <summary>
        /// Ignores the URI, so no test opens anything.
        /// </summary>
        public void Launch(string uri) { }
    }

    /// <summary>
    /// Keeps the click callback so a test can later invoke it as a user click.
    /// </summary>
    private sealed record Balloon(string Title, string Body, Action Clicked);

    /// <summary>The tray icon: keeps every balloon it is asked to show with its click.</summary>
    private sealed class FakeTrayView : ITrayIconView
    {
        private readonly List<Balloon> _balloons = [];

        public IReadOnlyList<Balloon> Balloons
        {
            get { lock (_balloons) return _balloons.ToList(); }
        }

        public void ShowBalloon(string title, string body, bool silent, bool realtime, Action clicked)
        {
            // The silent and realtime flags are dropped; the tests only look at the title, the
            // body and the click.
            lock (_balloons) _balloons.Add(new Balloon(title, body, clicked));
        }

        public void HideBalloon() { }
        public void Apply(TrayIconState state) { }
        public void ApplyDictationHistory(IReadOnlyList<string> history) { }
        public void ApplyMyTranscripts(IReadOnlyList<MyTranscriptFile> files) { }
        public void Dispose() { }

        /// <summary>
        /// None of the menu events store a handler, so none is ever raised.
        /// </summary>
        public event EventHandler? ActionInvoked { add { } remove { } }
        public event EventHandler? PauseInvoked { add { } remove { } }
        public event EventHandler? RollbackInvoked { add { } remove { } }
        public event EventHandler? PairingInvoked { add { } remove { } }
        public event EventHandler? UpdateInvoked { add { } remove { } }
        public event EventHandler? SettingsInvoked { add { } remove { } }
        public event EventHandler? ExitInvoked { add { } remove { } }
        public event EventHandler? OpenMainInvoked { add { } remove { } }
        public event EventHandler? LastFailureInvoked { add { } remove { } }
        public event EventHandler? NotificationSettingsInvoked { add { } remove { } }
        public event EventHandler? CallRecordInvoked { add { } remove { } }
        public event EventHandler? RetrySendInvoked { add { } remove { } }
        public event EventHandler? MicrophoneSettingsInvoked { add { } remove { } }
        public event EventHandler? MyTranscriptsFolderInvoked { add { } remove { } }
        public event EventHandler<string>? DictationHistoryItemInvoked { add { } remove { } }
        public event EventHandler<string>? MyTranscriptInvoked { add { } remove { } }
    }
}
