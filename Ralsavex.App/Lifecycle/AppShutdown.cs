/*
 * Keeps a process-wide record of why shutdown was requested and turns it into the exit code and
 * the decision to install a downloaded update. The reason must be recorded before the host stops,
 * or both readings treat the stop as unplanned.
 */
using System.Runtime.Versioning;
using System.Threading;

namespace Ralsavex.App.Lifecycle;

/// <summary>
/// Why the host started stopping: <c>Worker.Quit</c> records tray Quit, and <c>wWinMain</c> records a Windows
/// shutdown or logoff. <c>Host.Run()</c> alone cannot say which it was.
/// </summary>
public static class AppShutdown
{
    /// <summary>
    /// Null until the first Request. It is read and written only through Volatile and Interlocked
    /// calls, because requests come from different threads.
    /// </summary>
    private static string? _reason;

    /// <summary>Tray Quit requested — the graceful path; a pending update installs on exit.</summary>
    public const string TrayExitReason = "tray-exit";

    /// <summary>Windows session ended — never install an update against a session that is going away.</summary>
    public const string SessionEndingReason = "session-ending";

    /// <summary>
    /// Null here maps to exit code 1 and to no update install. "session-ending" with exit code 0
    /// also installs nothing, since only "tray-exit" qualifies.
    /// </summary>
    public static string? RequestedReason => Volatile.Read(ref _reason);

    /// <summary>First caller wins — a later request does not overwrite the recorded reason.</summary>
    public static void Request(string reason)
        => Interlocked.CompareExchange(ref _reason, reason, null);

    /// <summary>
    /// Exit code once the host has stopped: a stop with no recorded reason was not a deliberate exit and reports failure.
    /// </summary>
    public static int ExitCodeForHostStop(string? requestedReason) => requestedReason is null ? 1 : 0;

    /// <summary>
    /// A downloaded update is installed on the way out only after a clean tray Quit. Any other cause means the host
    /// was going down for a different reason.
    /// </summary>
    public static bool InstallsDownloadedUpdate(string? requestedReason, int exitCode)
        => exitCode == 0 && requestedReason == TrayExitReason;

    /// <summary>Tests reset the recorded reason between cases.</summary>
    internal static void ResetForTests() => Volatile.Write(ref _reason, null);
}
