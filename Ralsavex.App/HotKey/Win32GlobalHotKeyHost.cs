/*
 * RegisterHotKey over a hidden message-only window. The window is created on the WPF dispatcher
 * the first time a chord is registered (RegisterHotKey binds the chord to the thread that owns the
 * window), never in the constructor. A new chord is registered under a fresh id before the old id
 * is released, so a refused chord leaves the current one working. MOD_NOREPEAT keeps a held chord
 * from firing again and again. When the window is destroyed while a chord is registered and the
 * host did not ask for it, HotKeyLost is raised.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Serilog;

namespace Ralsavex.App.HotKey;

/// <summary>The recording chord's RegisterHotKey host.</summary>
public class Win32GlobalHotKeyHost : IGlobalHotKeyHost
{
    private const int WM_HOTKEY = 0x0312;
    private const uint MOD_NOREPEAT = 0x4000;
    private const int ERROR_INVALID_WINDOW_HANDLE = 1400;
    private static readonly IntPtr HWND_MESSAGE = new(-3);

    private readonly string _windowName;
    private HwndSource? _source;
    private Dispatcher? _dispatcher;
    private int? _registeredId;
    private HotKeyDefinition? _registered;
    private int _nextId = 1;
    private volatile bool _disposed;

    public Win32GlobalHotKeyHost() : this("Ralsavex.RecordHotKey")
    {
    }

    protected Win32GlobalHotKeyHost(string windowName) => _windowName = windowName;

    public event EventHandler? HotKeyPressed;
    public event EventHandler? HotKeyLost;

    public int LastWin32Error { get; private set; }

    public bool TryRegister(HotKeyDefinition definition)
    {
        var dispatcher = _dispatcher ?? Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.HasShutdownStarted)
        {
            // No UI thread to own the window: nothing can be registered.
            LastWin32Error = ERROR_INVALID_WINDOW_HANDLE;
            return false;
        }

        return dispatcher.CheckAccess()
            ? RegisterCore(definition)
            : dispatcher.Invoke(() => RegisterCore(definition));
    }

    private bool RegisterCore(HotKeyDefinition definition)
    {
        if (_disposed)
        {
            LastWin32Error = ERROR_INVALID_WINDOW_HANDLE;
            return false;
        }

        // Registering the chord this host already holds would fail with 1409 against itself.
        if (_registeredId is not null && definition == _registered)
        {
            return true;
        }

        var source = EnsureWindow();
        // Ids stay inside the application range 0x0000-0xBFFF.
        var id = _nextId;
        _nextId = _nextId % 0xBFFF + 1;
        if (!RegisterHotKey(source.Handle, id, definition.Modifiers | MOD_NOREPEAT, definition.VirtualKey))
        {
            LastWin32Error = Marshal.GetLastPInvokeError();
            return false;
        }

        // The new chord is live; only now is the previous one released.
        if (_registeredId is { } previous)
        {
            UnregisterHotKey(source.Handle, previous);
        }

        _registeredId = id;
        _registered = definition;
        LastWin32Error = 0;
        return true;
    }

    private HwndSource EnsureWindow()
    {
        if (_source is not null)
        {
            return _source;
        }

        var parameters = new HwndSourceParameters(_windowName)
        {
            ParentWindow = HWND_MESSAGE,
            WindowStyle = 0,
            Width = 0,
            Height = 0,
        };
        var source = new HwndSource(parameters);
        source.AddHook(WndProc);
        source.Disposed += OnWindowDisposed;
        _source = source;
        _dispatcher = source.Dispatcher;
        return source;
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY && _registeredId is { } id && wParam.ToInt32() == id)
        {
            handled = true;
            HotKeyPressed?.Invoke(this, EventArgs.Empty);
        }

        return IntPtr.Zero;
    }

    private void OnWindowDisposed(object? sender, EventArgs e)
    {
        var wasRegistered = _registeredId is not null;
        _source = null;
        _registeredId = null;
        _registered = null;
        // Something other than Dispose or the application's own shutdown took the window and its
        // chord away.
        if (!_disposed && wasRegistered && !((HwndSource)sender!).Dispatcher.HasShutdownStarted)
        {
            Log.Warning("Hotkey window {Window} was destroyed; the chord is no longer registered", _windowName);
            HotKeyLost?.Invoke(this, EventArgs.Empty);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        var dispatcher = _dispatcher;
        if (dispatcher is null || dispatcher.HasShutdownStarted)
        {
            return;
        }

        // Off the UI thread the teardown is only queued, so a host stopping while the UI thread
        // waits cannot deadlock; Windows drops the registrations with the process anyway.
        if (dispatcher.CheckAccess())
        {
            DisposeCore();
        }
        else
        {
            dispatcher.BeginInvoke((Action)DisposeCore);
        }
    }

    private void DisposeCore()
    {
        var source = _source;
        if (source is null)
        {
            return;
        }

        if (_registeredId is { } id)
        {
            UnregisterHotKey(source.Handle, id);
        }

        source.RemoveHook(WndProc);
        source.Dispose();
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
}

/// <summary>
/// The pause chord's RegisterHotKey host: the same mechanics on a window of its own, so the two
/// chords never share a registration.
/// </summary>
public sealed class Win32PauseHotKeyHost : Win32GlobalHotKeyHost, IPauseHotKeyHost
{
    public Win32PauseHotKeyHost() : base("Ralsavex.PauseHotKey")
    {
    }
}
