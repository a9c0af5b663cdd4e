/*
 * The low-level keyboard and mouse hook around DictationKeyFilter. The hooks live on their own
 * thread with its own message loop, so a busy UI never delays a key; the filter decides there, at
 * once, whether a key is swallowed. What the key means (hold began, ended, cancelled, Space combo,
 * Esc, key check hit) is handed to a second thread that runs the subscribers one after another, so
 * a slow subscriber never holds up the keyboard. Every stop starts a new generation: an event
 * queued before the stop is recognised as stale by IsEventCurrent. A watch timer releases a hold
 * whose key-up was lost, a key the system keeps reporting down, and catches Esc when the hook does
 * not see it. The constructor makes no Win32 call; off Windows Start fails.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Ralsavex.Core.Dictation;

/// <summary>The low-level keyboard and mouse hook around <see cref="DictationKeyFilter"/>.</summary>
public sealed class DictationKeyboardHook : IDisposable
{
    private const int WhKeyboardLl = 13;
    private const int WhMouseLl = 14;
    private const int WmQuit = 0x0012;
    private const int WmKeyDown = 0x0100;
    private const int WmSysKeyDown = 0x0104;
    private const int WmMouseMove = 0x0200;
    private const int WmReinstall = 0x8000 + 0x51; // WM_APP-based private message
    private const uint LlkhfExtended = 0x01;
    private const uint LlkhfInjected = 0x10;
    private const uint PmNoRemove = 0x0000;

    /// <summary>How long Start waits for the hook thread to install its hooks.</summary>
    private static readonly TimeSpan InstallTimeout = TimeSpan.FromSeconds(5);

    /// <summary>Interval of the watch over lost releases, stuck keys and missed Esc presses.</summary>
    private static readonly TimeSpan WatchInterval = TimeSpan.FromMilliseconds(250);

    private delegate nint LowLevelProc(int code, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct KbdLlHookStruct
    {
        public uint VkCode;
        public uint ScanCode;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Msg
    {
        public nint Window;
        public uint Message;
        public nint WParam;
        public nint LParam;
        public uint Time;
        public int X;
        public int Y;
        public uint Private;
    }

    [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int hookId, LowLevelProc proc, nint module, uint threadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? name);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("user32.dll", EntryPoint = "GetMessageW")]
    private static extern int GetMessage(out Msg message, nint window, uint min, uint max);

    [DllImport("user32.dll", EntryPoint = "PeekMessageW")]
    private static extern bool PeekMessage(out Msg message, nint window, uint min, uint max, uint remove);

    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(ref Msg message);

    [DllImport("user32.dll", EntryPoint = "DispatchMessageW")]
    private static extern nint DispatchMessage(ref Msg message);

    [DllImport("user32.dll", EntryPoint = "PostThreadMessageW", SetLastError = true)]
    private static extern bool PostThreadMessage(uint threadId, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vk);

    private readonly DictationKeyFilter _filter;
    // Kept in fields: the native hooks call through these delegates for as long as they exist.
    private readonly LowLevelProc _keyboardProc;
    private readonly LowLevelProc _mouseProc;
    private readonly object _gate = new();
    private readonly BlockingCollection<(int Generation, Action Action)> _events = new();

    private Thread? _hookThread;
    private volatile uint _hookThreadId;
    private nint _keyboardHook;
    private nint _mouseHook;
    private volatile bool _running;
    private int _generation;
    private int _currentEventGeneration;
    private long _eventStartedAt;
    private Thread? _eventThread;
    private Timer? _watch;
    private long _callbacks;
    private long _lastEscapeSeenMs = -1;
    private bool _escapeWasDown;
    private int _disposed;

    public DictationKeyboardHook()
    {
        _filter = new DictationKeyFilter(OsKeyDown);
        _keyboardProc = KeyboardProc;
        _mouseProc = MouseProc;
    }

    public DictationKey Key => _filter.Key;

    /// <summary>True while the hooks are installed.</summary>
    public bool IsRunning => _running;

    /// <summary>Whether the key is still held, as far as the hook and the system can tell.</summary>
    public bool IsKeyHeld =>
        _filter.IsHolding && (_filter.HeldRecently(Environment.TickCount64) || OsKeyDown(Key.Vk));

    /// <summary>False inside a subscriber running an event queued before the last stop.</summary>
    public bool IsEventCurrent =>
        !IsOnEventThread || Volatile.Read(ref _currentEventGeneration) == Volatile.Read(ref _generation);

    /// <summary>The hook's own view of the hold.</summary>
    public bool IsCurrentlyHolding => _filter.IsHolding;

    /// <summary>How long the subscriber of the current key event has been running; null when idle.</summary>
    public TimeSpan? EventRunningFor
    {
        get
        {
            var started = Interlocked.Read(ref _eventStartedAt);
            return started == 0 ? null : Stopwatch.GetElapsedTime(started);
        }
    }

    /// <summary>Whether the caller runs inside a key event subscriber.</summary>
    public bool IsOnEventThread => _eventThread is { } thread && Thread.CurrentThread == thread;

    /// <summary>True while keys are recorded: every key passes and is reported by <see cref="KeyWhilePaused"/>.</summary>
    public bool IsPaused => _filter.Paused;

    /// <summary>Whether Esc is swallowed (during a long session).</summary>
    public bool ConsumeEscape
    {
        get => _filter.ConsumeEscape;
        set => _filter.ConsumeEscape = value;
    }

    public event Action? HoldBegan;
    public event Action? HoldEnded;
    public event Action? HoldCancelled;
    public event Action? ComboPressed;
    public event Action? EscapePressed;
    /// <summary>Esc was seen by polling while the hook did not report it (a window the hook cannot see).</summary>
    public event Action? EscapeFallback;
    public event Action? ProbeHit;
    /// <summary>A key while paused: the side-specific virtual-key code and whether it went down.</summary>
    public event Action<int, bool>? KeyWhilePaused;

    public void SetKey(DictationKey key) => _filter.Key = key;

    /// <summary>Installs the hooks on their own thread; false when Windows refused them.</summary>
    public bool Start()
    {
        lock (_gate)
        {
            if (_running) return true;
            if (Volatile.Read(ref _disposed) != 0 || !OperatingSystem.IsWindows()) return false;
            EnsureEventThread();
            _filter.Reset(OsKeyDown(Key.Vk), Environment.TickCount64);
            var installed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var thread = new Thread(() => HookThreadMain(installed))
            {
                IsBackground = true,
                Name = "Dictation keyboard hook",
            };
            thread.Start();
            bool ok;
            try { ok = installed.Task.Wait(InstallTimeout) && installed.Task.Result; }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Dictation hook: the hook thread failed");
                ok = false;
            }
            if (!ok)
            {
                if (_hookThreadId != 0) PostThreadMessage(_hookThreadId, WmQuit, 0, 0);
                Serilog.Log.Warning("Dictation hook: the keyboard hook could not be installed");
                return false;
            }
            _hookThread = thread;
            _running = true;
            _watch = new Timer(_ => Watch(), null, WatchInterval, WatchInterval);
            Serilog.Log.Information("Dictation hook: installed for {Key}", Key.RawValue);
            return true;
        }
    }

    /// <summary>Removes the hooks; events already queued become stale.</summary>
    public void Stop()
    {
        lock (_gate)
        {
            Interlocked.Increment(ref _generation);
            if (!_running) return;
            _running = false;
            _watch?.Dispose();
            _watch = null;
            if (_hookThreadId != 0) PostThreadMessage(_hookThreadId, WmQuit, 0, 0);
            if (_hookThread is { } thread && thread != Thread.CurrentThread) thread.Join(TimeSpan.FromSeconds(2));
            _hookThread = null;
            _hookThreadId = 0;
            _filter.Reset();
        }
    }

    /// <summary>Installs the hooks afresh (Windows drops a hook that answered too slowly, and
    /// after a wake or an unlock one may no longer receive keys); the hold state is kept.</summary>
    public void Reinstall(string reason)
    {
        lock (_gate)
        {
            if (!_running || _hookThreadId == 0) return;
            Serilog.Log.Information("Dictation hook: reinstalled ({Reason})", reason);
            PostThreadMessage(_hookThreadId, WmReinstall, 0, 0);
        }
    }

    public void SetPaused(bool paused)
    {
        _filter.Paused = paused;
        if (!paused) _filter.OnUnpaused(OsKeyDown(Key.Vk));
    }

    public void ArmProbe() => _filter.ProbeArmed = true;

    public void DisarmProbe() => _filter.ProbeArmed = false;

    /// <summary>Forgets the hold without an event; the next real press begins a new one.</summary>
    public bool DropHold() => _filter.ReleaseStaleHold();

    /// <summary>Ends the hold at the recorder's length cap when the key is no longer down.</summary>
    public void ReleaseHoldAtCap()
    {
        if (_filter.ReleaseAtCap(OsKeyDown(Key.Vk), Environment.TickCount64))
            Serilog.Log.Information("Dictation hook: hold released at the clip cap");
    }

    public HookDiagnosticsSnapshot GetDiagnostics() => new(Interlocked.Read(ref _callbacks));

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        Stop();
        _events.CompleteAdding();
        if (_eventThread is { } thread && thread != Thread.CurrentThread) thread.Join(TimeSpan.FromSeconds(2));
    }

    private static bool OsKeyDown(int vk) =>
        OperatingSystem.IsWindows() && (GetAsyncKeyState(vk) & 0x8000) != 0;

    private void EnsureEventThread()
    {
        if (_eventThread is not null) return;
        _eventThread = new Thread(EventThreadMain) { IsBackground = true, Name = "Dictation key events" };
        _eventThread.Start();
    }

    private void EventThreadMain()
    {
        foreach (var (generation, action) in _events.GetConsumingEnumerable())
        {
            Volatile.Write(ref _currentEventGeneration, generation);
            Interlocked.Exchange(ref _eventStartedAt, Stopwatch.GetTimestamp());
            try { action(); }
            catch (Exception ex) { Serilog.Log.Warning(ex, "Dictation hook: a key event subscriber threw"); }
            finally { Interlocked.Exchange(ref _eventStartedAt, 0); }
        }
    }

    private void Raise(Func<Action?> handler)
    {
        var generation = Volatile.Read(ref _generation);
        try { _events.Add((generation, () => handler()?.Invoke())); }
        catch (InvalidOperationException) { /* disposed */ }
    }

    private void Raise(DictationKeyEvent keyEvent)
    {
        switch (keyEvent)
        {
            case DictationKeyEvent.HoldBegan: Raise(() => HoldBegan); break;
            case DictationKeyEvent.HoldEnded: Raise(() => HoldEnded); break;
            case DictationKeyEvent.HoldCancelled: Raise(() => HoldCancelled); break;
            case DictationKeyEvent.Combo: Raise(() => ComboPressed); break;
            case DictationKeyEvent.Escape:
                Interlocked.Exchange(ref _lastEscapeSeenMs, Environment.TickCount64);
                Raise(() => EscapePressed);
                break;
            case DictationKeyEvent.ProbeHit: Raise(() => ProbeHit); break;
        }
    }

    private void HookThreadMain(TaskCompletionSource<bool> installed)
    {
        try
        {
            _hookThreadId = GetCurrentThreadId();
            // Creates the thread's message queue before anyone posts to it.
            PeekMessage(out _, 0, 0, 0, PmNoRemove);
            if (!Install())
            {
                installed.TrySetResult(false);
                return;
            }
            installed.TrySetResult(true);
            while (GetMessage(out var message, 0, 0, 0) > 0)
            {
                if (message.Message == WmReinstall)
                {
                    Uninstall();
                    if (!Install()) Serilog.Log.Warning("Dictation hook: reinstalling the keyboard hook failed");
                    continue;
                }
                TranslateMessage(ref message);
                DispatchMessage(ref message);
            }
        }
        catch (Exception ex)
        {
            installed.TrySetException(ex);
        }
        finally
        {
            Uninstall();
        }
    }

    private bool Install()
    {
        var module = GetModuleHandle(null);
        _keyboardHook = SetWindowsHookEx(WhKeyboardLl, _keyboardProc, module, 0);
        if (_keyboardHook == 0)
        {
            Serilog.Log.Warning("Dictation hook: SetWindowsHookEx(keyboard) failed with {Error}", Marshal.GetLastWin32Error());
            return false;
        }
        // The mouse hook only cancels a hold by a click; dictation works without it.
        _mouseHook = SetWindowsHookEx(WhMouseLl, _mouseProc, module, 0);
        if (_mouseHook == 0)
            Serilog.Log.Debug("Dictation hook: SetWindowsHookEx(mouse) failed with {Error}", Marshal.GetLastWin32Error());
        return true;
    }

    private void Uninstall()
    {
        if (_keyboardHook != 0) UnhookWindowsHookEx(_keyboardHook);
        if (_mouseHook != 0) UnhookWindowsHookEx(_mouseHook);
        _keyboardHook = 0;
        _mouseHook = 0;
    }

    private nint KeyboardProc(int code, nint wParam, nint lParam)
    {
        if (code < 0) return CallNextHookEx(0, code, wParam, lParam);
        Interlocked.Increment(ref _callbacks);
        try
        {
            var data = Marshal.PtrToStructure<KbdLlHookStruct>(lParam);
            // Text typed by the inserter is never a dictation key event.
            if (DictationInputMarker.IsOwn(data.ExtraInfo)) return CallNextHookEx(0, code, wParam, lParam);
            var isDown = (int)wParam is WmKeyDown or WmSysKeyDown;
            var injected = (data.Flags & LlkhfInjected) != 0;
            // The keyboard-message lParam layout: scan code in bits 16-23, extended flag in bit 24.
            long messageLParam = ((long)(data.ScanCode & 0xFF) << 16)
                                 | ((data.Flags & LlkhfExtended) != 0 ? (long)DictationKeyCodes.ExtendedFlag : 0L);
            var vk = DictationKeyCapture.SideSpecificVk((int)data.VkCode, messageLParam);
            var paused = _filter.Paused;
            var verdict = _filter.Handle(vk, isDown, injected, Environment.TickCount64);
            if (paused)
            {
                if (!injected) Raise(() => KeyWhilePaused is { } recorded ? (Action?)(() => recorded(vk, isDown)) : null);
            }
            else
            {
                Raise(verdict.Event);
            }
            if (verdict.Swallow) return 1;
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "Dictation hook: a key could not be handled");
        }
        return CallNextHookEx(0, code, wParam, lParam);
    }

    private nint MouseProc(int code, nint wParam, nint lParam)
    {
        if (code >= 0 && (int)wParam != WmMouseMove)
        {
            Interlocked.Increment(ref _callbacks);
            try { Raise(_filter.HandlePointer().Event); }
            catch (Exception ex) { Serilog.Log.Debug(ex, "Dictation hook: a pointer event could not be handled"); }
        }
        return CallNextHookEx(0, code, wParam, lParam);
    }

    private void Watch()
    {
        try
        {
            var now = Environment.TickCount64;
            var vk = Key.Vk;
            var down = OsKeyDown(vk);
            // A hold whose key-up never arrived ends as if the key had been released.
            if (_filter.IsStale(down, now) && _filter.ReleaseStaleHold())
            {
                Serilog.Log.Information("Dictation hook: the key's release was lost — the hold is ended");
                Raise(() => HoldEnded);
            }
            // A swallowed key the system still reports down is released with a key-up of our own.
            if (_filter.ShouldReleaseStuck(down, now))
            {
                Serilog.Log.Warning("Dictation hook: {Key} is reported down with no press — released", Key.RawValue);
                DictationTextInserter.SendKeyUp(vk);
            }
            var (presses, holdEnds) = _filter.TakePassedPresses();
            if (presses > 0)
                Serilog.Log.Information("Dictation hook: {Presses} press(es) passed on while another program held the key ({Ends} ended a hold)", presses, holdEnds);
            WatchEscape(now);
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "Dictation hook: the watch failed");
        }
    }

    // Esc pressed in a window the hook does not see (one running with higher rights) still
    // reaches the key state; during a long session such a press ends the session too.
    private void WatchEscape(long now)
    {
        var escapeDown = OsKeyDown(DictationKeyCodes.Escape);
        var pressed = escapeDown && !_escapeWasDown;
        _escapeWasDown = escapeDown;
        if (!pressed || _filter.Paused || !_filter.ConsumeEscape) return;
        var seen = Interlocked.Read(ref _lastEscapeSeenMs);
        if (seen >= 0 && now - seen < (long)WatchInterval.TotalMilliseconds * 2) return;
        Serilog.Log.Information("Dictation hook: Esc seen outside the hook");
        Raise(() => EscapeFallback);
    }
}
