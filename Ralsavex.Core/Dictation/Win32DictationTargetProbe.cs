/*
 * Finds the window dictated text is meant for with plain Win32: the foreground window and the
 * control holding the keyboard focus in its thread. A standard edit control with the password
 * style is reported as a password field; for any other control the answer is unknown (null). The
 * constructor makes no Win32 call; off Windows every answer is Unknown.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Ralsavex.Core.Dictation;

/// <summary>The dictation target through GetForegroundWindow and GetGUIThreadInfo.</summary>
public sealed class Win32DictationTargetProbe : IDictationTargetProbe
{
    private const int GwlStyle = -16;
    private const int EsPassword = 0x0020;

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct GuiThreadInfo
    {
        public int Size;
        public int Flags;
        public nint Active;
        public nint Focus;
        public nint Capture;
        public nint MenuOwner;
        public nint MoveSize;
        public nint Caret;
        public Rect CaretRect;
    }

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetGUIThreadInfo(uint threadId, ref GuiThreadInfo info);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint window, int index);

    [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint window, StringBuilder name, int capacity);

    public DictationTarget CaptureTarget()
    {
        if (!OperatingSystem.IsWindows()) return DictationTarget.Unknown;
        try
        {
            var window = GetForegroundWindow();
            if (window == 0) return DictationTarget.Unknown;
            var thread = GetWindowThreadProcessId(window, out _);
            var info = new GuiThreadInfo { Size = Marshal.SizeOf<GuiThreadInfo>() };
            nint focus = 0;
            if (thread != 0 && GetGUIThreadInfo(thread, ref info)) focus = info.Focus != 0 ? info.Focus : info.Active;
            return new DictationTarget(window, focus, null, focus == 0 ? null : IsPasswordEdit(focus));
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "Dictation: the target window could not be read");
            return DictationTarget.Unknown;
        }
    }

    // Only a standard edit control tells its password style; for other controls it is unknown.
    private static bool? IsPasswordEdit(nint control)
    {
        var name = new StringBuilder(64);
        if (GetClassName(control, name, name.Capacity) == 0) return null;
        var className = name.ToString();
        if (!className.Equals("Edit", StringComparison.OrdinalIgnoreCase)
            && !className.StartsWith("WindowsForms10.EDIT", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return (GetWindowLongPtr(control, GwlStyle) & EsPassword) != 0;
    }
}
