/*
 * Wraps SetThreadExecutionState from kernel32. Off Windows it returns 0 without calling it, which
 * the holder logs as failure only on Windows.
 */
using System.Runtime.InteropServices;

namespace Ralsavex.Core.Power;

public sealed class Win32ExecutionStateApi : IExecutionStateApi
{
    [DllImport("kernel32.dll", EntryPoint = "SetThreadExecutionState", SetLastError = true)]
    private static extern uint NativeSetThreadExecutionState(uint esFlags);

    public uint SetThreadExecutionState(uint flags)
        => OperatingSystem.IsWindows()
            ? NativeSetThreadExecutionState(flags)
            : 0;
}
