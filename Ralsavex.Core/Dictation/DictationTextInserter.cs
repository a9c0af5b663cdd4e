/*
 * Types dictated text into the window it was dictated for, or puts it on the clipboard. Before
 * typing it checks, through the target probe, that the same field still has the focus, that
 * Windows lets this program send input to that window (a program running with higher rights
 * does not take it), that the window is no remote desktop or virtual machine, and that no
 * modifier key is held; DictationDeliveryPolicy decides from these. Terminals and code editors
 * always get the clipboard. Text is typed as Unicode key events tagged with DictationInputMarker,
 * so the dictation hook lets them pass; the clipboard is only touched when the text is copied or
 * the user keeps it there.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Ralsavex.Core.Dictation;

/// <summary>Types dictated text into a window, or puts it on the clipboard.</summary>
public static class DictationTextInserter
{
    private const uint InputKeyboard = 1;
    private const uint KeyeventfKeyUp = 0x0002;
    private const uint KeyeventfUnicode = 0x0004;
    private const uint CfUnicodeText = 13;
    private const uint GmemMoveable = 0x0002;
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint TokenQuery = 0x0008;
    private const int TokenIntegrityLevel = 25;

    /// <summary>How long the insert waits for modifier keys to be released.</summary>
    private static readonly TimeSpan ModifierWait = TimeSpan.FromSeconds(1);

    // Remote desktop and virtual machine windows: Unicode key events do not cross into them.
    private static readonly HashSet<string> RemoteApplications = new(StringComparer.OrdinalIgnoreCase)
    {
        "mstsc", "msrdc", "RDCMan", "vmconnect", "VirtualBoxVM", "vmware", "vmplayer", "vmware-vmx",
        "AnyDesk", "TeamViewer",
    };

    // Terminals and code editors: typed text is taken for commands, completed or re-indented.
    private static readonly HashSet<string> CopyOnlyApplications = new(StringComparer.OrdinalIgnoreCase)
    {
        "WindowsTerminal", "cmd", "powershell", "pwsh", "conhost", "OpenConsole", "mintty", "putty",
        "wezterm-gui", "alacritty", "Code", "devenv", "idea64", "pycharm64", "rider64", "webstorm64",
        "clion64", "goland64", "sublime_text",
    };

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput
    {
        public ushort Vk;
        public ushort Scan;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int X;
        public int Y;
        public uint Data;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MouseInput Mouse;
        [FieldOffset(0)] public KeyboardInput Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public InputUnion Data;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vk);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(nint owner);

    [DllImport("user32.dll")]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll")]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetClipboardData(uint format, nint data);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalAlloc(uint flags, nuint bytes);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalLock(nint memory);

    [DllImport("kernel32.dll")]
    private static extern bool GlobalUnlock(nint memory);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalFree(nint memory);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, uint processId);

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(nint token, int infoClass, nint info, int length, out int returned);

    [DllImport("advapi32.dll")]
    private static extern nint GetSidSubAuthorityCount(nint sid);

    [DllImport("advapi32.dll")]
    private static extern nint GetSidSubAuthority(nint sid, uint index);

    /// <summary>
    /// Types <paramref name="text"/> into <paramref name="expected"/> when it may, otherwise puts
    /// it on the clipboard. A password field on either side blocks both.
    /// </summary>
    public static DictationInsertResult InsertInto(string text, DictationTarget expected,
        IDictationTargetProbe probe, bool keepOnClipboard)
    {
        if (!OperatingSystem.IsWindows())
            return new DictationInsertResult(DictationDeliveryMode.CopyOnly, false, DictationDeliveryReason.ClipboardUnavailable);

        var current = probe.ProbeBeforeInsert();
        var window = current.Window != 0 ? (nint)current.Window : GetForegroundWindow();
        var process = ProcessOf(window);
        var sameTarget = DictationDeliveryPolicy.SameTarget(expected, current);
        var inputAllowed = InputAllowed(process.Id);
        var remote = RemoteApplications.Contains(process.Name);
        var modifiersReleased = WaitForModifiersReleased();
        var mode = DictationDeliveryPolicy.Decide(expected, current, inputAllowed, remote, modifiersReleased);
        if (mode == DictationDeliveryMode.Blocked)
            return new DictationInsertResult(DictationDeliveryMode.Blocked, false);

        var reason = mode == DictationDeliveryMode.Insert ? DictationDeliveryReason.None
            : !sameTarget ? DictationDeliveryReason.TargetChanged
            : !inputAllowed ? DictationDeliveryReason.InputNotAllowed
            : remote ? DictationDeliveryReason.RemoteApplication
            : DictationDeliveryReason.ModifiersHeld;
        if (mode == DictationDeliveryMode.Insert && CopyOnlyApplications.Contains(process.Name))
        {
            mode = DictationDeliveryMode.CopyOnly;
            reason = DictationDeliveryReason.ApplicationCopyOnly;
        }

        if (mode == DictationDeliveryMode.Insert)
        {
            if (TypeText(text))
            {
                if (keepOnClipboard) CopyOnly(text);
                return new DictationInsertResult(DictationDeliveryMode.Insert, true);
            }
            Serilog.Log.Warning("Dictation: Windows did not take the typed text — copied instead");
            reason = DictationDeliveryReason.InputRejected;
        }

        return CopyOnly(text)
            ? new DictationInsertResult(DictationDeliveryMode.CopyOnly, true, reason)
            : new DictationInsertResult(DictationDeliveryMode.CopyOnly, false, DictationDeliveryReason.ClipboardUnavailable);
    }

    /// <summary>Puts <paramref name="text"/> on the clipboard; false when the clipboard could not be written.</summary>
    public static bool CopyOnly(string text)
    {
        if (!OperatingSystem.IsWindows()) return false;
        // Another program may hold the clipboard for a moment.
        var opened = false;
        for (var attempt = 0; attempt < 10 && !(opened = OpenClipboard(0)); attempt++) Thread.Sleep(20);
        if (!opened) return false;
        try
        {
            if (!EmptyClipboard()) return false;
            var bytes = (text.Length + 1) * 2;
            var memory = GlobalAlloc(GmemMoveable, (nuint)bytes);
            if (memory == 0) return false;
            var target = GlobalLock(memory);
            if (target == 0)
            {
                GlobalFree(memory);
                return false;
            }
            try
            {
                Marshal.Copy(text.ToCharArray(), 0, target, text.Length);
                Marshal.WriteInt16(target, text.Length * 2, 0);
            }
            finally
            {
                GlobalUnlock(memory);
            }
            if (SetClipboardData(CfUnicodeText, memory) == 0)
            {
                GlobalFree(memory);
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "Dictation: the clipboard could not be written");
            return false;
        }
        finally
        {
            CloseClipboard();
        }
    }

    /// <summary>Sends a key-up of <paramref name="vk"/>, tagged as this program's own input.</summary>
    internal static void SendKeyUp(int vk)
    {
        if (!OperatingSystem.IsWindows()) return;
        var inputs = new[] { KeyEvent((ushort)vk, 0, KeyeventfKeyUp) };
        SendInput(1, inputs, Marshal.SizeOf<Input>());
    }

    private static Input KeyEvent(ushort vk, ushort scan, uint flags) => new()
    {
        Type = InputKeyboard,
        Data = new InputUnion
        {
            Keyboard = new KeyboardInput { Vk = vk, Scan = scan, Flags = flags, ExtraInfo = DictationInputMarker.Value },
        },
    };

    // Each UTF-16 unit goes as a Unicode key down and up; line breaks become spaces, so a typed
    // dictation never presses Enter (which would send a chat message).
    private static bool TypeText(string text)
    {
        if (text.Length == 0) return true;
        var inputs = new Input[text.Length * 2];
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i] is '\r' or '\n' ? ' ' : text[i];
            inputs[2 * i] = KeyEvent(0, ch, KeyeventfUnicode);
            inputs[2 * i + 1] = KeyEvent(0, ch, KeyeventfUnicode | KeyeventfKeyUp);
        }
        var sent = SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>());
        return sent == inputs.Length;
    }

    private static bool WaitForModifiersReleased()
    {
        var deadline = Stopwatch.GetTimestamp() + (long)(ModifierWait.TotalSeconds * Stopwatch.Frequency);
        while (true)
        {
            var held = ModifierDown(DictationKeyCodes.Shift) || ModifierDown(DictationKeyCodes.Control)
                       || ModifierDown(DictationKeyCodes.Alt) || ModifierDown(DictationKeyCodes.LeftWindows)
                       || ModifierDown(DictationKeyCodes.RightWindows);
            if (!held) return true;
            if (Stopwatch.GetTimestamp() >= deadline) return false;
            Thread.Sleep(20);
        }
    }

    private static bool ModifierDown(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    private static (uint Id, string Name) ProcessOf(nint window)
    {
        if (window == 0) return (0, "");
        GetWindowThreadProcessId(window, out var pid);
        if (pid == 0) return (0, "");
        try
        {
            using var process = Process.GetProcessById((int)pid);
            return (pid, process.ProcessName);
        }
        catch
        {
            return (pid, "");
        }
    }

    // Windows drops input sent to a program running at a higher integrity level (an elevated
    // window) without telling the sender, so the levels are compared beforehand. A program whose
    // token cannot be read runs with higher rights than ours.
    private static bool InputAllowed(uint pid)
    {
        if (pid == 0) return true;
        var own = IntegrityOf(GetCurrentProcess(), closeProcess: false);
        if (own is null) return true;
        var process = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        if (process == 0) return false;
        var target = IntegrityOf(process, closeProcess: true);
        return target is not null && target <= own;
    }

    private static uint? IntegrityOf(nint process, bool closeProcess)
    {
        nint token = 0;
        try
        {
            if (!OpenProcessToken(process, TokenQuery, out token)) return null;
            GetTokenInformation(token, TokenIntegrityLevel, 0, 0, out var length);
            if (length <= 0) return null;
            var buffer = Marshal.AllocHGlobal(length);
            try
            {
                if (!GetTokenInformation(token, TokenIntegrityLevel, buffer, length, out _)) return null;
                // TOKEN_MANDATORY_LABEL starts with the label's SID pointer.
                var sid = Marshal.ReadIntPtr(buffer);
                var count = Marshal.ReadByte(GetSidSubAuthorityCount(sid));
                if (count == 0) return null;
                return (uint)Marshal.ReadInt32(GetSidSubAuthority(sid, (uint)(count - 1)));
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        finally
        {
            if (token != 0) CloseHandle(token);
            if (closeProcess) CloseHandle(process);
        }
    }
}
