/*
 * What the call detector reads from the system, behind interfaces: the running processes (pid and
 * name), the visible top-level windows of a set of processes, and the processes holding the
 * microphone. The Windows implementations live with the programs and in MicSessionProbe.
 */
namespace Ralsavex.Core.Detection;

/// <summary>A running process: its id and its name without ".exe".</summary>
public sealed record ProcessSnapshot(int Pid, string Name);

/// <summary>A visible top-level window: its handle, the process owning it and its title.</summary>
public sealed record WindowInfo(nint Handle, int Pid, string Title);

/// <summary>Lists the running processes.</summary>
public interface IProcessSnapshotProvider
{
    IReadOnlyList<ProcessSnapshot> Snapshot();
}

/// <summary>Lists the visible top-level windows, only those of the given processes: the titles of
/// other windows are never read.</summary>
public interface IWindowEnumerator
{
    IReadOnlyList<WindowInfo> EnumerateVisibleWindows(IReadOnlySet<int> pids);
}

/// <summary>Which processes hold an active microphone session right now.</summary>
public interface IMicSessionProbe
{
    /// <summary>Process ids with an active capture session; empty when unknown.</summary>
    IReadOnlySet<int> ProcessesCapturingMicrophone();
}
