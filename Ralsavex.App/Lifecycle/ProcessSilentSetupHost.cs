/*
 * Supplies the operating-system operations behind the detached setup-watcher handshake: preparing
 * the watcher, checking and copying files, and starting a process with no link to the caller.
 * Started processes come back wrapped in a small IStartedProcess adapter, which the caller must
 * dispose.
 */
using System.Diagnostics;
using Ralsavex.Core.Updates;

namespace Ralsavex.App.Lifecycle;

/// <summary>OS side of the detached setup-watcher handshake: watcher preparation, file checks and copies,
/// and the detached process start (clearing the environment Velopack's setup sets).</summary>
internal sealed class ProcessSilentSetupHost : ISilentSetupHost
{
    public string? PrepareManagedWatcher(string processPath, string helperDir) =>
        StartupBootstrap.PrepareWatcher(processPath, helperDir);

    public bool FileExists(string path) => File.Exists(path);

    public void CopyFile(string from, string to)
    {
        // GetDirectoryName returns null or empty for a bare file name or a root path, so a
        // directory is created only when the target names one.
        var dir = Path.GetDirectoryName(to);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // An existing file at the target is replaced rather than causing a failure.
        File.Copy(from, to, overwrite: true);
    }

    public IStartedProcess Start(string fileName, string arguments)
    {
        var startInfo = new ProcessStartInfo(fileName, arguments)
        {
            UseShellExecute = false,
            // Never the watching process's directory.
            WorkingDirectory = Environment.SystemDirectory,
        };
        // Velopack's setup sets VELOPACK_* in the environment of self-spawned processes; the watcher and
        // the installer it launches must not inherit them.
        foreach (var key in startInfo.Environment.Keys.Where(k => k.StartsWith("VELOPACK_", StringComparison.OrdinalIgnoreCase)).ToList())
        {
            startInfo.Environment.Remove(key);
        }

        // Process.Start can return null without throwing; this is turned into an exception that
        // names only the file, not its full path.
        return new Started(Process.Start(startInfo) ?? throw new InvalidOperationException(Path.GetFileName(fileName) + " did not start"));
    }

    /// <summary>
    /// Passes calls through to the wrapped Process, and its Dispose releases that Process handle.
    /// </summary>
    private sealed class Started(Process p) : IStartedProcess
    {
        public int Id => p.Id;

        public bool WaitForExit(TimeSpan timeout) => p.WaitForExit(timeout);

        public int ExitCode => p.ExitCode;

        public DateTime StartTimeUtc
        {
            get
            {
                // Reading StartTime can throw, for example once the process has exited or cannot
                // be queried. DateTime.MinValue then stands for an unknown start time instead of
                // an exception.
                try
                {
                    return p.StartTime.ToUniversalTime();
                }
                catch (Exception)
                {
                    return DateTime.MinValue;
                }
            }
        }

        public void Kill() => p.Kill();

        public void Dispose() => p.Dispose();
    }
}
