/*
 * The running processes for the call detector: the id and the name (without ".exe") of each one.
 * A process that exits while the list is read is left out.
 */
using System.Diagnostics;
using Ralsavex.Core.Detection;

namespace Ralsavex.App.Detection;

/// <summary>The running processes, through <see cref="Process.GetProcesses()"/>.</summary>
public sealed class SystemProcessSnapshotProvider : IProcessSnapshotProvider
{
    public IReadOnlyList<ProcessSnapshot> Snapshot()
    {
        var processes = Process.GetProcesses();
        var snapshot = new List<ProcessSnapshot>(processes.Length);
        foreach (var process in processes)
        {
            try { snapshot.Add(new ProcessSnapshot(process.Id, process.ProcessName)); }
            catch (InvalidOperationException) { /* exited meanwhile */ }
            finally { process.Dispose(); }
        }
        return snapshot;
    }
}
