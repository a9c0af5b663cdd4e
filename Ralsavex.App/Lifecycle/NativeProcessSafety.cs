/*
 * Process-wide Windows settings made once at start: the current directory is taken out of the DLL
 * search order, so a library placed next to a document the user opened cannot be loaded in its
 * place, and Windows does not stop the process with its own "no disk" / "cannot open file"
 * boxes when a removable drive of the recordings folder is gone.
 */
using System.Runtime.InteropServices;
using Serilog;

namespace Ralsavex.App.Lifecycle;

/// <summary>Hardens the native side of the process; failures are logged, never thrown.</summary>
public static class NativeProcessSafety
{
    private const uint SemFailCriticalErrors = 0x0001;
    private const uint SemNoOpenFileErrorBox = 0x8000;

    public static void Configure()
    {
        try
        {
            // An empty string removes the current directory from the search order.
            if (!SetDllDirectoryW(""))
            {
                Log.Warning("SetDllDirectory failed: {Error}", Marshal.GetLastWin32Error());
            }

            // The flags already set (for example by the runtime) are kept.
            SetErrorMode(GetErrorMode() | SemFailCriticalErrors | SemNoOpenFileErrorBox);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Native process safety settings not applied");
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetDllDirectoryW(string lpPathName);

    [DllImport("kernel32.dll")]
    private static extern uint GetErrorMode();

    [DllImport("kernel32.dll")]
    private static extern uint SetErrorMode(uint uMode);
}
