/*
 * Wraps shell execution. Launch hands a URI or path to the shell, and Reveal opens a directory or
 * shows a file's location. The production class selects the file in Explorer rather than just
 * opening its parent.
 */
using System.Diagnostics;
using System.IO;

namespace Ralsavex.App.Notifications;

/// <summary>
/// The shell verbs the app uses from within its own UI, behind an interface so the activation dispatcher
/// can be exercised without touching the machine. <see cref="Process.Start(ProcessStartInfo)"/> through
/// <c>UseShellExecute</c> opens Windows settings or a folder.
/// </summary>
public interface IShellLauncher
{
    void Launch(string uri);

    /// <summary>
    /// Reveals a file location for the user to act on. A directory is opened as it is; for any other
    /// path its containing directory is opened.
    /// </summary>
    void Reveal(string path)
    {
        // Example: C:\rec\a.wav opens C:\rec, while a root path whose parent is null is launched
        // unchanged.
        Launch(Directory.Exists(path) ? path : (Path.GetDirectoryName(path) ?? path));
    }
}

/// <summary>
/// The production shell verb.
/// </summary>
public sealed class ShellLauncher : IShellLauncher
{
    public void Launch(string uri) =>
        Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true })?.Dispose();

    /// <summary>
    /// Replaces the interface's default body for this class.
    /// </summary>
    public void Reveal(string path)
    {
        if (Directory.Exists(path))
        {
            Launch(path);
            return;
        }
        // A file is selected in explorer; the path is quoted because it may contain spaces.
        Process.Start("explorer.exe", $"/select,\"{path}\"")?.Dispose();
    }
}
