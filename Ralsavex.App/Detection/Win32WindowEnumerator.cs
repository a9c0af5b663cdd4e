/*
 * Lists the visible top-level windows of the processes the call detector watches, with EnumWindows.
 * The owner of every window is looked up first; the title is read only for windows of the given
 * processes, so the titles of other programs' windows are never read. Windows without a title
 * are left out: no call window is untitled.
 */
using System.Runtime.InteropServices;
using Ralsavex.Core.Detection;

namespace Ralsavex.App.Detection;

/// <summary>The visible top-level windows of a set of processes, through EnumWindows.</summary>
public sealed class Win32WindowEnumerator : IWindowEnumerator
{
    private delegate bool EnumWindowsProc(nint window, nint parameter);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint window);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("user32.dll", EntryPoint = "GetWindowTextLengthW")]
    private static extern int GetWindowTextLength(nint window);

    [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint window, char[] text, int capacity);

    public IReadOnlyList<WindowInfo> EnumerateVisibleWindows(IReadOnlySet<int> pids)
    {
        var windows = new List<WindowInfo>();
        if (pids.Count == 0) return windows;
        EnumWindows((window, _) =>
        {
            if (!IsWindowVisible(window)) return true;
            GetWindowThreadProcessId(window, out var pid);
            if (!pids.Contains((int)pid)) return true;
            var length = GetWindowTextLength(window);
            if (length <= 0) return true;
            var buffer = new char[length + 1];
            var read = GetWindowText(window, buffer, buffer.Length);
            if (read > 0) windows.Add(new WindowInfo(window, (int)pid, new string(buffer, 0, read)));
            return true;
        }, 0);
        return windows;
    }
}
