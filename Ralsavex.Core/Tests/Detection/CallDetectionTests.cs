/*
 * Call detection and auto-record wired as 003's Program.cs wires them: AddRalsavexCallDetectionCore
 * for the detector, the real MeetingCoordinator behind IMeetingCoordinator, and the
 * CallDetectionAutoRecorder hosted service. The fakes stand at the Windows seams only: the process
 * list, the window list, the microphone sessions, the audio capture, the free-space probe, the
 * credential store and the toast platform. The detector's timer loop is not started; each test
 * calls Tick, and the grace countdown ends when the test says so.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Ralsavex.Core.Audio;
using Ralsavex.Core.AutoRecord;
using Ralsavex.Core.Detection;
using Ralsavex.Core.Notifications;
using Ralsavex.Core.Pipeline;
using Ralsavex.Core.Server;
using Ralsavex.Core.Storage;
using Ralsavex.Core.Tests.Dictation;
using Ralsavex.Core.Tests.Pipeline;
using Ralsavex.Core.Tests.Server;

namespace Ralsavex.Core.Tests.Detection;

/// <summary>
/// Each xUnit test gets a fresh instance of this class, so every test has its own temp folder, fake
/// system, grace gate and service provider. IAsyncLifetime lets the asynchronous DisposeAsync below
/// tear the provider down.
/// </summary>
public sealed class CallDetectionTests : IAsyncLifetime
{
    /// <summary>
    /// The middle segment of this title is the meeting code, and the first test expects it back as
    /// the meeting key "meet:abc-defg-hij".
    /// </summary>
    private const string MeetTitle = "Meet - abc-defg-hij - Google Chrome";

    private readonly string _dir = Path.Combine(Path.GetTempPath(), "ralsavex-calls-" + Guid.NewGuid().ToString("N"));
    private readonly FakeSystem _system = new();
    private readonly FakeToasts _toasts = new();
    /// <summary>
    /// The grace countdown ends only when a test calls SetResult on this source. Asynchronous
    /// continuations keep the detector's code after the countdown from running inline on the test
    /// thread inside SetResult. The source is set once per instance, so any later countdown in the
    /// same test ends at once.
    /// </summary>
    private readonly TaskCompletionSource _graceOver = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly ServiceProvider _services;

    public CallDetectionTests()
    {
        Directory.CreateDirectory(_dir);
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<ISettingsStore>(new MemorySettings(new RalsavexSettings()));
        services.AddSingleton<IWindowEnumerator>(_system);
        services.AddSingleton<IProcessSnapshotProvider>(_system);
        services.AddSingleton<IMicSessionProbe>(_system);
        // The factory replaces the real delay. WaitAsync(ct) still lets the detector cancel a
        // countdown before the test ends it.
        services.AddSingleton(new CallDetectorOptions { GraceDelayFactory = (_, ct) => _graceOver.Task.WaitAsync(ct) });
        services.AddRalsavexCallDetectionCore();

        services.AddSingleton<IAudioCapture>(new FakeCapture(_dir));
        // Jobs handed to this queue are dropped, and it always reports itself empty.
        services.AddSingleton<IProcessingQueue, FakeQueue>();
        // Free space unknown: no low-disk warning or stop comes into these tests.
        services.AddSingleton<IFreeSpaceProbe>(new FixedFreeSpace { Bytes = null });
        services.AddSingleton<IToastNotificationService>(_toasts);
        // Resolving IMeetingCoordinator through the concrete singleton gives one shared instance.
        // The state the tests read is then the state the auto-recorder drives.
        services.AddSingleton<MeetingCoordinator>();
        services.AddSingleton<IMeetingCoordinator>(sp => sp.GetRequiredService<MeetingCoordinator>());
        services.AddSingleton<IRecordingActionGate, StopwatchActionGate>();
        services.AddSingleton<IDeviceTokenStore, PairedTokens>();
        services.AddSingleton<ISetupWizardTrigger, NoWizard>();
        services.AddHostedService<CallDetectionAutoRecorder>();
        _services = services.BuildServiceProvider();
    }

    public Task InitializeAsync() => Task.CompletedTask;

    /// <summary>
    /// The provider is disposed first, so the services stop using the folder before it is deleted.
    /// </summary>
    public async Task DisposeAsync()
    {
        await _services.DisposeAsync();
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task A_Meet_window_starts_the_call_and_its_recording_which_stops_when_the_call_ends()
    {
        // ICallDetector must resolve to this same instance. Otherwise Tick would drive a detector
        // the recorder does not listen to.
        var detector = _services.GetRequiredService<ProcessCallDetector>();
        var meeting = _services.GetRequiredService<IMeetingCoordinator>();
        Assert.Same(detector, _services.GetRequiredService<ICallDetector>());
        // No host runs here, so the hosted recorder is taken from the container and started by
        // hand.
        var recorder = _services.GetServices<IHostedService>().OfType<CallDetectionAutoRecorder>().Single();
        await recorder.StartAsync(CancellationToken.None);

        // Two processes are running, but only Chrome's window carries a meeting title.
        _system.Processes = [new(100, "chrome"), new(200, "explorer")];
        _system.Windows = [new(1, 100, MeetTitle), new(2, 200, "Documents")];
        detector.Tick();

        var call = Assert.IsType<DetectedCall>(detector.CurrentCall);
        // Kind, browser flag and meeting key are compared as one tuple, so a mismatch shows all
        // three.
        Assert.Equal((CallAppKind.GoogleMeet, true, "meet:abc-defg-hij"), (call.Kind, call.ViaBrowser, call.MeetingKey));
        // Only the browser's windows were listed: the other program's titles stay unread.
        Assert.Equal(new[] { 100 }, _system.ListedPids.Single().Order());
        // Recording starts asynchronously after the call is detected, so the test polls until the
        // coordinator reports Recording.
        Assert.True(await ServerTestHost.EventuallyAsync(() => meeting.State.Mode == CoordinatorMode.Recording));
        Assert.Equal(RecordingStartSource.Automatic, meeting.State.StartSource);
        Assert.True(await ServerTestHost.EventuallyAsync(() => _toasts.Causes.Contains("recording:started")));

        // The tab reloads: no window, but the browser still holds the microphone — the call goes on.
        _system.Windows = [];
        _system.Capturing = [100];
        detector.Tick();
        Assert.Same(call, detector.CurrentCall);

        // The microphone is let go as well: the countdown runs, and its end ends the call.
        _system.Capturing = [];
        detector.Tick();
        // The microphone is gone, but the grace countdown has not ended yet, so recording is still
        // on.
        Assert.Equal(CoordinatorMode.Recording, meeting.State.Mode);
        _graceOver.SetResult();
        // Ending the countdown must both clear the detected call and bring the coordinator back to
        // Idle.
        Assert.True(await ServerTestHost.EventuallyAsync(() => detector.CurrentCall is null && meeting.State.Mode == CoordinatorMode.Idle));
        Assert.Equal(RecordingStopReason.CallEnded, meeting.State.StopReason);
        Assert.True(await ServerTestHost.EventuallyAsync(() => _toasts.Causes.Contains("recording:stopped:call-ended")));

        await recorder.StopAsync(CancellationToken.None);
    }

    [Fact]
    public void A_call_window_of_another_app_ends_the_first_call_before_the_second_starts()
    {
        // This test never calls Tick; it feeds calls straight into the state machine and records
        // the order of its events.
        var detector = _services.GetRequiredService<ProcessCallDetector>();
        var events = new List<string>();
        detector.CallStarted += (_, c) => events.Add("started " + c.AppName);
        detector.CallEnded += (_, c) => events.Add("ended " + c.AppName);

        detector.UpdateStateMachine(new DetectedCall(CallAppKind.Zoom, "Zoom", "Zoom Meeting", 100, DateTimeOffset.UtcNow));
        detector.UpdateStateMachine(new DetectedCall(CallAppKind.Discord, "Discord", "Discord", 400, DateTimeOffset.UtcNow));

        // Switching from Zoom to Discord yields three events in this order: start, then end of the
        // first call, then start of the second.
        Assert.Equal(["started Zoom", "ended Zoom", "started Discord"], events);
    }

    [Theory]
    [InlineData(MeetTitle, CallAppKind.GoogleMeet)]
    [InlineData("Standup - Google Meet - Google Chrome", CallAppKind.GoogleMeet)]
    [InlineData("Встреча №123 456 789 — Яндекс Телемост - Яндекс Браузер", CallAppKind.Telemost)]
    // Start pages, lobbies and pages that only mention a service are no call.
    [InlineData("Google Meet - Google Chrome", null)]
    [InlineData("Meet - abc-defg-hij - Ready to join - Google Chrome", null)]
    [InlineData("Яндекс Телемост - Яндекс Браузер", null)]
    [InlineData("Телемост: как подключиться - Яндекс Браузер", null)]
    public void A_browser_title_is_a_call_only_when_it_names_a_meeting(string title, CallAppKind? kind)
    {
        var detector = _services.GetRequiredService<ProcessCallDetector>();

        // The browser probe is called directly with default settings, one Chrome process and one
        // window with the given title.
        var call = detector.ProbeBrowsers(new RalsavexSettings(), [new(100, "chrome")], [new(1, 100, title)]);

        // The probe returns null when the title is no call, so call?.Kind matches the null cases
        // of the theory.
        Assert.Equal(kind, call?.Kind);
    }

    [Fact]
    public void A_Teams_window_is_a_call_only_while_some_program_holds_the_microphone()
    {
        var detector = _services.GetRequiredService<ProcessCallDetector>();
        ProcessSnapshot[] teams = [new(300, "ms-teams")];
        WindowInfo[] window = [new(3, 300, "Meeting with Anna | Microsoft Teams")];

        // With no process capturing the microphone, the Teams window alone yields no call. After
        // pid 300 is marked as capturing, the same window yields a Teams call.
        Assert.Null(detector.ProbeNative(new RalsavexSettings(), teams, window));
        _system.Capturing = [300];
        Assert.Equal(CallAppKind.MicrosoftTeams, detector.ProbeNative(new RalsavexSettings(), teams, window)?.Kind);
    }

    [Fact]
    public void With_every_app_unwatched_no_window_title_is_read()
    {
        var detector = _services.GetRequiredService<ProcessCallDetector>();
        _system.Processes = [new(100, "chrome"), new(400, "Discord")];
        _system.Windows = [new(1, 100, MeetTitle)];
        var settings = _services.GetRequiredService<ISettingsStore>();
        // MemorySettings replaces Current at once, so the next Tick already reads the unwatched
        // switches.
        settings.QueueSave(new RalsavexSettings
        {
            WatchZoom = false, WatchTeams = false, WatchTelemost = false, WatchMeet = false, WatchDiscord = false,
        });

        detector.Tick();
        Assert.Null(detector.CurrentCall);
        // An empty list means EnumerateVisibleWindows was never called, so no window title was
        // read at all.
        Assert.Empty(_system.ListedPids);

        // Discord alone watched: only Discord's windows are listed, the browser's stay unread.
        settings.QueueSave(settings.Current with { WatchDiscord = true });
        detector.Tick();
        // Exactly one enumeration happened on this tick, and it asked only for Discord's pid.
        Assert.Equal(new[] { 400 }, _system.ListedPids.Single());
    }

    /// <summary>
    /// One fake stands behind all three Windows seams. The tests set the processes, windows and
    /// capturing pids through its properties.
    /// </summary>
    private sealed class FakeSystem : IProcessSnapshotProvider, IWindowEnumerator, IMicSessionProbe
    {
        public ProcessSnapshot[] Processes { get; set; } = [];
        public WindowInfo[] Windows { get; set; } = [];
        public int[] Capturing { get; set; } = [];
        /// <summary>
        /// Each call to EnumerateVisibleWindows adds the pid set it was asked for. Tests use this
        /// list to check which processes' titles were read.
        /// </summary>
        public List<int[]> ListedPids { get; } = [];

        public IReadOnlyList<ProcessSnapshot> Snapshot() => Processes;

        public IReadOnlyList<WindowInfo> EnumerateVisibleWindows(IReadOnlySet<int> pids)
        {
            ListedPids.Add([.. pids]);
            // Only windows whose pid was asked for are returned, as the real enumerator is
            // expected to do.
            return [.. Windows.Where(w => pids.Contains(w.Pid))];
        }

        public IReadOnlySet<int> ProcessesCapturingMicrophone() => Capturing.ToHashSet();
    }

    /// <summary>
    /// Start and stop only flip IsRecording. The returned wav paths point into the temp folder but
    /// no file is written there.
    /// </summary>
    private sealed class FakeCapture(string dir) : IAudioCapture
    {
        public bool IsRecording { get; private set; }
        /// <summary>
        /// The empty accessors drop every handler, so a capture failure is never raised.
        /// </summary>
        public event EventHandler<AudioCaptureFailedEventArgs>? Failed { add { } remove { } }

        public Task StartAsync(CancellationToken ct)
        {
            IsRecording = true;
            return Task.CompletedTask;
        }

        public Task<(string MicPath, string SysPath)> StopAsync(CancellationToken ct)
        {
            IsRecording = false;
            return Task.FromResult((Path.Combine(dir, "mic.wav"), Path.Combine(dir, "sys.wav")));
        }

        public void SetPaused(bool paused) { }
    }

    private sealed class FakeQueue : IProcessingQueue
    {
        public void Enqueue(ProcessingJob job) { }
        public IReadOnlyList<ProcessingJob> Snapshot() => [];
        public ProcessingJob? CurrentJob => null;
        public int PendingCount => 0;
        public event EventHandler? QueueChanged { add { } remove { } }
        public event EventHandler<int>? PendingCountChanged { add { } remove { } }
        public event EventHandler<ProcessingJob?>? CurrentJobChanged { add { } remove { } }
    }

    /// <summary>
    /// Any caller asking for a device token gets the same fixed string. Saves do nothing, and the
    /// per-server delete reports false.
    /// </summary>
    private sealed class PairedTokens : IDeviceTokenStore
    {
        public Task<string?> GetDeviceTokenAsync(CancellationToken ct) => Task.FromResult<string?>("device-token");
        public Task<string?> GetDeviceTokenForServerAsync(Uri server, CancellationToken ct) => GetDeviceTokenAsync(ct);
        public Task SaveDeviceTokenAsync(string token, CancellationToken ct) => Task.CompletedTask;
        public Task SaveDeviceTokenForServerAsync(Uri server, string token, CancellationToken ct) => Task.CompletedTask;
        public Task<bool> DeleteDeviceTokenForServerAsync(Uri server, string expectedToken, CancellationToken ct) => Task.FromResult(false);
        public Task DeleteDeviceTokenAsync(CancellationToken ct) => Task.CompletedTask;
    }

    /// <summary>
    /// The interface asks nothing of this class.
    /// </summary>
    private sealed class NoWizard : ISetupWizardTrigger { }

    /// <summary>
    /// Every shown toast, plain or interactive, is reduced to its cause string. The queue is
    /// concurrent because toasts may be shown from background continuations while the test polls
    /// Causes.
    /// </summary>
    private sealed class FakeToasts : IToastNotificationService, IDisposable
    {
        public ConcurrentQueue<string?> Causes { get; } = new();

        public Task ShowAsync(ToastMessage message, CancellationToken cancellationToken = default)
        {
            Causes.Enqueue(message.Cause);
            return Task.CompletedTask;
        }

        public Task ShowInteractiveAsync(InteractiveToastMessage message, CancellationToken cancellationToken = default)
        {
            Causes.Enqueue(message.Cause);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Withdrawing does nothing, so a cause already recorded stays in Causes.
        /// </summary>
        public Task WithdrawAsync(string tag, string reason, string? pendingCausePrefix = null) => Task.CompletedTask;

        /// <summary>
        /// A batch is this object itself, and ending it through Dispose has no effect.
        /// </summary>
        public IDisposable BeginBatch() => this;

        public void Dispose() { }
    }
}
