using System.Globalization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ralsavex.Core.Updates;

/// <summary>How a finished silent action ended.</summary>
public sealed record SilentSetupResult(
    SilentSetupOutcome Outcome,
    string? Reason = null,
    int? ExitCode = null);

/// <summary>Why the silent setup is handed back to <see cref="UpdateInstaller"/>.</summary>
public enum SilentSetupOutcome
{
    /// <summary>Setup is running and the watcher is alive.</summary>
    Started,

    /// <summary>Setup could not carry through, but recording is not running: fall back to the visible Setup.</summary>
    UsePromptingSetup,

    /// <summary>Vorbereitung abgebrochen, bevor der Installer lief (Aufnahme laeuft, Oberflaeche weg) —
    /// nichts wurde installiert, die Sitzung ist unveraendert und darf noch gestartet werden.</summary>
    Aborted,

    /// <summary>Setup came up, but died in the first seconds — looks like an incompatible installer.</summary>
    SetupFailed
}

/// <summary>Starts a real Velopack Setup silently and arms the relaunch watcher.</summary>
/// <remarks>
/// <para>The task: the user clicks «restart» and the freshly installed version comes back up by
/// itself — while Setup runs normally in the background for everything else.</para>
/// <para>A direct relaunch from <b>this</b> process does not work across the version boundary.
/// So the job stays with a copy of Update.exe in a folder of its own, outside the install folder.
/// The pid of the current Setup is taken from the process this runner starts, never by name.</para>
/// <para>SAFETY: before Setup is started nothing of the install has been touched, so every failure
/// there cleanly falls back to the visible, interactive Velopack Setup.</para>
/// </remarks>
public sealed class SilentSetupRunner
{
    /// <summary>The switch that makes Setup run without asking the user.</summary>
    public const string SilentSwitch = "--silent";

    /// <summary>The marker by which the freshly started process learns the pid of the Setup.</summary>
    public const string AfterInstallerArg = "--after-installer";

    /// <summary>The installer's file name — the copy in the helper folder carries it too.</summary>
    public const string UpdateExeName = "Update.exe";

    /// <summary>
    /// Every file, process and watcher action goes through this host, so tests can stand in for it
    /// without touching the disk.
    /// </summary>
    private readonly ISilentSetupHost _host;
    private readonly ILogger _log;

    /// <summary>The logger is optional.</summary>
    public SilentSetupRunner(ISilentSetupHost host, ILogger? log = null)
    {
        _host = host;
        _log = log ?? NullLogger.Instance;
    }

    /// <summary>The install root — the folder above the <c>current</c> folder.</summary>
    /// <param name="processPath">Path of the running app process.</param>
    /// <returns><c>null</c> when this is no Velopack installation.</returns>
    public static string? VelopackRootOf(string? processPath)
    {
        // Without a path there is no "current" folder to find, so this counts as not installed.
        if (string.IsNullOrWhiteSpace(processPath))
        {
            return null;
        }

        // The app must run directly inside a folder named "current", compared case-insensitively;
        // C:\X\current\app.exe gives root C:\X.
        var current = Path.GetDirectoryName(processPath);
        if (string.IsNullOrEmpty(current)
            || !string.Equals(Path.GetFileName(current), "current", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // A "current" folder at a drive root has no parent name to return, so this also yields
        // null.
        var root = Path.GetDirectoryName(current);
        return string.IsNullOrEmpty(root) ? null : root;
    }

    /// <summary>The watcher's command line — public only for the tests.</summary>
    /// <remarks>
    /// <para>The <c>rootDir</c> value is written «raw», without URL encoding. A trailing slash would
    /// escape the closing quote.</para>
    /// </remarks>
    public static string WatcherArguments(InstallerRef setup, string root)
    {
        // Trailing separators are cut so the quoted value cannot end in a backslash that escapes
        // the closing quote; C:\X\ becomes "C:\X".
        var rootDir = root.TrimEnd('\\', '/');
        var pid = setup.Pid.ToString(CultureInfo.InvariantCulture);
        // The pid goes to --waitPid on its own, and the full pid:ticks pair rides after "--" for
        // the relaunched app to read through TakeAfterInstaller.
        return $"start --silent --waitPid {pid} --rootDir \"{rootDir}\" -- {AfterInstallerArg} {setup}";
    }

    /// <summary>Whether <paramref name="path"/> points into the folder <paramref name="root"/>.</summary>
    /// <remarks>
    /// <para>Case-insensitively and separator-safe: a sibling folder with the same name prefix
    /// does NOT count as inside — «C:\Inst» is not «C:\Install».</para>
    /// </remarks>
    public static bool IsInside(string path, string root)
    {
        // One separator is appended after trimming, so C:\Inst\ cannot prefix C:\Install\ while
        // C:\Install\h still counts as inside C:\Install.
        static string Norm(string p) => Path.GetFullPath(p).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        return Norm(path).StartsWith(Norm(root), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Prepares and probes the relaunch watcher, starts Setup and arms the watcher on it.</summary>
    /// <param name="installerPath">The Setup to run.</param>
    /// <param name="processPath">Path of the running app process.</param>
    /// <param name="helperDir">Folder for the watcher, outside the install folder.</param>
    /// <param name="mayStartSetup">Asked right before Setup starts; <c>false</c> aborts.</param>
    /// <param name="silent">Whether Setup gets <see cref="SilentSwitch"/>.</param>
    public SilentSetupResult Run(
        string installerPath,
        string processPath,
        string helperDir,
        Func<bool>? mayStartSetup = null,
        bool silent = true)
    {
        var root = VelopackRootOf(processPath);
        if (root is null)
        {
            return Prompting("not a Velopack install (no «current» folder)");
        }

        // Setup replaces the install folder, so a watcher kept inside it would sit among the files
        // being replaced.
        if (IsInside(helperDir, root))
        {
            return Prompting("the helper folder is inside the install folder");
        }

        var installedUpdateExe = Path.Combine(root, UpdateExeName);
        if (!_host.FileExists(installedUpdateExe))
        {
            return Prompting("no Update.exe in the install folder");
        }

        var watcherExe = Path.Combine(helperDir, UpdateExeName);
        var managedWatcher = false;
        try
        {
            // A non-null result is a managed watcher at that path; null means the installed
            // Update.exe is copied instead.
            var prepared = _host.PrepareManagedWatcher(processPath, helperDir);
            managedWatcher = prepared != null;
            if (prepared != null)
            {
                watcherExe = prepared;
            }
            else
            {
                _host.CopyFile(installedUpdateExe, watcherExe);
            }

            // The two watcher kinds are probed with different arguments; only exit code 0 within
            // ProbeTimeout counts as usable.
            using (var probe = _host.Start(watcherExe, managedWatcher ? "--ralsavex-watcher-probe" : "--version"))
            {
                if (!probe.WaitForExit(ProbeTimeout))
                {
                    // A probe that hangs is killed so it does not stay behind after the fallback.
                    TryKill(probe);
                    return Prompting("the relaunch watcher did not answer");
                }

                if (probe.ExitCode != 0)
                {
                    return Prompting($"the relaunch watcher exited with {probe.ExitCode}");
                }
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Relaunch watcher unusable");
            return Prompting("the relaunch watcher cannot run: " + ex.GetType().Name);
        }

        // Asked only after the watcher has passed its probe and just before Setup starts, so a
        // "no" leaves the install untouched and returns Aborted.
        if (mayStartSetup != null && !mayStartSetup())
        {
            return new SilentSetupResult(SilentSetupOutcome.Aborted, "a recording started");
        }

        IStartedProcess setup;
        try
        {
            // When silent is false Setup gets an empty argument string.
            setup = _host.Start(installerPath, silent ? SilentSwitch : "");
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Silent Setup could not start");
            return Prompting("Setup could not start directly: " + ex.GetType().Name);
        }

        using (setup)
        {
            try
            {
                var startTime = setup.StartTimeUtc;
                // The managed watcher identifies Setup by its start time, so a missing start time
                // is sent to the catch below, which kills Setup and falls back.
                if (managedWatcher && startTime == DateTime.MinValue)
                {
                    throw new InvalidOperationException("Unknown installer start time.");
                }

                // DateTime.MinValue means no start time could be read; 1 is written instead
                // because Parse refuses ticks of 0.
                var setupRef = new InstallerRef(setup.Id, startTime == DateTime.MinValue ? 1L : startTime.Ticks);
                // Trailing separators are cut for the same reason as in WatcherArguments, so the
                // quoted root cannot swallow its closing quote.
                var rootDir = root.TrimEnd('\\', '/');
                var watcherArgs = managedWatcher
                    ? $"--ralsavex-watch-installer {setupRef} \"{rootDir}\" \"{Path.GetFileName(processPath)}\""
                    : WatcherArguments(setupRef, root);
                // The watcher's handle is released at once; the watcher keeps running on its own.
                _host.Start(watcherExe, watcherArgs).Dispose();
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Relaunch watcher failed to start after its check; stopping the silent Setup");
                // Setup is already running at this point, but with no watcher the new version
                // would not come back up, so Setup is stopped before the fallback.
                TryKill(setup);
                return Prompting("the relaunch watcher failed to start: " + ex.GetType().Name);
            }

            // An exit within SetupAliveCheck is reported as SetupFailed with Setup's exit code; a
            // Setup still alive after it counts as Started.
            if (setup.WaitForExit(SetupAliveCheck))
            {
                return new SilentSetupResult(SilentSetupOutcome.SetupFailed, "Setup ended right after its start", setup.ExitCode);
            }
        }

        return new SilentSetupResult(SilentSetupOutcome.Started);
    }

    private SilentSetupResult Prompting(string reason)
    {
        _log.LogInformation("Setup will ask the user itself: {Reason}", reason);
        return new SilentSetupResult(SilentSetupOutcome.UsePromptingSetup, reason);
    }

    private static void TryKill(IStartedProcess process)
    {
        try
        {
            // A process that has already exited or cannot be killed must not turn the fallback
            // into an exception, so any failure is ignored.
            process.Kill();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Strips the marker that tells the new process about the Setup, and reads its pid. Every
    /// other argument stays where it is.
    /// </summary>
    /// <remarks>
    /// <para>A bad value is DROPPED: the marker and its value are removed, and no Setup is returned.</para>
    /// </remarks>
    public static (InstallerRef? Setup, string[] Remaining) TakeAfterInstaller(string[] args)
    {
        var rest = new List<string>(args.Length);
        InstallerRef? setup = null;
        for (var i = 0; i < args.Length; i++)
        {
            // The marker is matched case-insensitively; if it appears more than once, the value
            // after the last one wins.
            if (string.Equals(args[i], AfterInstallerArg, StringComparison.OrdinalIgnoreCase))
            {
                // A marker in last place has no value: it is dropped, and the Setup is left as it
                // was.
                if (i + 1 < args.Length)
                {
                    setup = InstallerRef.Parse(args[i + 1]);
                }

                // The value is skipped even when it fails to parse, so a bad value never reaches
                // the remaining arguments.
                i++;
            }
            else
            {
                rest.Add(args[i]);
            }
        }

        return (setup, rest.ToArray());
    }

    /// <summary>How long the relaunch watcher may need to answer its probe.</summary>
    public static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// How long the Setup is given before the outcome counts as «the installation is running» — an
    /// installer that dies any earlier is reported as failed.
    /// </summary>
    public static readonly TimeSpan SetupAliveCheck = TimeSpan.FromSeconds(2);
}
