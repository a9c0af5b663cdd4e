/*
 * Global hotkeys: HotKeyService with the real parser, settings, token store and
 * notification center of the services Program.cs registers (ServerTestHost, paired with the
 * stand-in), over fake RegisterHotKey hosts that record the chord they hold and raise presses,
 * and a fake meeting coordinator that records what a press asks of it.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Ralsavex.App.HotKey;
using Ralsavex.Core.App;
using Ralsavex.Core.Notifications;
using Ralsavex.Core.Pipeline;
using Ralsavex.Core.Server;
using Ralsavex.Core.Shortcuts;
using Ralsavex.Core.Storage;
using Ralsavex.App.Tests.Fakes;
using Ralsavex.Core.Tests.Server;

namespace Ralsavex.App.Tests.HotKey;

public class HotKeyTests
{
    private const uint CtrlAlt = HotKeyDefinition.MOD_CONTROL | HotKeyDefinition.MOD_ALT;
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task The_recording_chord_starts_a_recording_and_stops_it_and_the_pause_chord_pauses()
    {
        await using var host = await ServerTestHost.StartAsync();
        await host.PairAsync();
        var (service, meeting, keys, pauseKeys) = Start(host);
        using var _ = service;
        await service.StartAsync(Ct);
        Assert.Equal(new HotKeyDefinition(CtrlAlt, 'R'), keys.Registered);
        Assert.Equal(new HotKeyDefinition(CtrlAlt, 'P'), pauseKeys.Registered);

        keys.Press();
        Assert.True(await ServerTestHost.EventuallyAsync(() => meeting.Calls.Count == 1));
        // Each next press comes after the shared 200 ms click gate.
        await Task.Delay(250);
        pauseKeys.Press();
        Assert.True(await ServerTestHost.EventuallyAsync(() => meeting.Calls.Count == 2));
        await Task.Delay(250);
        keys.Press();
        Assert.True(await ServerTestHost.EventuallyAsync(() => meeting.Calls.Count == 3));

        Assert.Equal(["start:" + RecordingStartSource.Manual, "pause", "stop:" + RecordingStopReason.Hotkey], meeting.Calls);
        Assert.Empty(host.Toasts.Shown);
    }

    [Fact]
    public async Task A_pause_chord_on_the_fallback_recording_chord_falls_back_itself()
    {
        await using var host = await ServerTestHost.StartAsync();
        host.Get<ISettingsStore>().QueueUpdate(s => s with { Hotkey = "A", PauseHotkey = "Ctrl+Alt+R" });
        var (service, _, keys, pauseKeys) = Start(host);
        using var _ = service;
        await service.StartAsync(Ct);
        Assert.Equal(new HotKeyDefinition(CtrlAlt, 'R'), keys.Registered);
        Assert.Equal(new HotKeyDefinition(CtrlAlt, 'P'), pauseKeys.Registered);
    }

    [Theory]
    [InlineData("Ctrl+Alt+P", 0, HotkeyRebindFailure.UsedByOtherAction)]
    [InlineData("Win+D", 0, HotkeyRebindFailure.Reserved)]
    [InlineData("Ctrl+Alt+K+L", 0, HotkeyRebindFailure.Invalid)]
    [InlineData("Ctrl+Alt+K", 1409, HotkeyRebindFailure.Displaced)]
    [InlineData("Ctrl+Alt+K", 0, null)]
    public async Task A_rebind_moves_and_saves_the_chord_only_when_every_check_and_the_host_accept_it(
        string chord, int hostError, HotkeyRebindFailure? expected)
    {
        await using var host = await ServerTestHost.StartAsync();
        var (service, _, keys, _) = Start(host);
        using var _ = service;
        await service.StartAsync(Ct);
        keys.Error = hostError;

        var result = await service.RebindAsync(chord);

        Assert.Equal(expected, result.Reason);
        Assert.Equal(expected is null, result.Success);
        var saved = host.Get<ISettingsStore>().Current.Hotkey;
        Assert.Equal(expected is null ? chord : "Ctrl+Alt+R", saved);
        Assert.Equal(new HotKeyDefinition(CtrlAlt, expected is null ? 'K' : 'R'), keys.Registered);
    }

    [Theory]
    [InlineData(" ctrl + alt + r ", CtrlAlt, 0x52u)]
    // A function key may stand alone; Shift with Win is enough for a letter.
    [InlineData("F5", 0u, 0x74u)]
    [InlineData("Shift+Win+A", HotKeyDefinition.MOD_SHIFT | HotKeyDefinition.MOD_WIN, 0x41u)]
    [InlineData("Ctrl+Alt+Num7", CtrlAlt, 0x67u)]
    public void The_parser_reads_a_chord_into_modifiers_and_key(string text, uint modifiers, uint key)
    {
        Assert.True(new DefaultHotKeyParser().TryParse(text, out var definition));
        Assert.Equal(new HotKeyDefinition(modifiers, key), definition);
    }

    [Theory]
    [InlineData("")]
    [InlineData("A")] // a letter needs a modifier
    [InlineData("Ctrl+Alt")] // no key
    [InlineData("Ctrl+A+B")] // two keys
    [InlineData("Ctrl+Alt+F25")]
    [InlineData("Ctrl+Alt+Num10")]
    [InlineData("Ctrl+Alt+F12")] // Windows keeps F12
    [InlineData("Win+D")] // the shell's Win+key shortcuts
    [InlineData("Ctrl+Win+1")]
    public void The_parser_refuses_chords_that_could_not_work(string text)
    {
        Assert.False(new DefaultHotKeyParser().TryParse(text, out var definition));
        Assert.Null(definition);
    }

    internal static (HotKeyService, FakeMeetingCoordinator, FakeHotKeyHost, FakeHotKeyHost) Start(ServerTestHost host)
    {
        // Program.cs sets this from the helper mutex: only then are hotkeys registered at all.
        InteractiveInstancePolicy.AllowBackgroundCapture = true;
        var meeting = new FakeMeetingCoordinator();
        FakeHotKeyHost keys = new(), pauseKeys = new();
        var service = new HotKeyService(
            keys, new DefaultHotKeyParser(), host.Get<ISettingsStore>(), meeting, wizard: null!,
            host.Get<IDeviceTokenStore>(), host.Get<IToastNotificationService>(), new StopwatchActionGate(),
            NullLogger<HotKeyService>.Instance, pauseKeys, new ShortcutCheck(), host.Get<ILastFailureStore>());
        return (service, meeting, keys, pauseKeys);
    }

    /// <summary>One RegisterHotKey registration: the chord it holds, a refusal to give, presses.</summary>
    internal sealed class FakeHotKeyHost : IPauseHotKeyHost
    {
        public HotKeyDefinition? Registered { get; private set; }

        /// <summary>The Win32 error of the next registrations; 0 accepts them.</summary>
        public int Error { get; set; }

        public int LastWin32Error { get; private set; }

        public event EventHandler? HotKeyPressed;
        public event EventHandler? HotKeyLost { add { } remove { } }

        public bool TryRegister(HotKeyDefinition definition)
        {
            LastWin32Error = Error;
            if (Error != 0) return false;
            Registered = definition;
            return true;
        }

        public void Press() => HotKeyPressed?.Invoke(this, EventArgs.Empty);

        public void Dispose() { }
    }
}
