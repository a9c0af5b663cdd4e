namespace Ralsavex.Core.App;

/// <summary>
/// Crash-restart decision used by the desktop host when it crashes
/// during startup.
/// </summary>
/// <param name="History">Crash timestamps inside <see cref="CrashRestartPolicy.Window"/>.</param>
/// <param name="Register">Whether the next crash may schedule a restart.</param>
public readonly record struct CrashRestartDecision(
    IReadOnlyList<DateTimeOffset> History,
    bool Register);

/// <summary>
/// Coordinates consecutive restart-after-crash attempts.
///
/// <para>A normal launch clears the history, so only restarts spawned by
/// earlier crashes count towards the cap.</para>
/// </summary>
public static class CrashRestartPolicy
{
    public const string RestartedArgument = "--ralsavex-restarted-after-crash";
    public const int MaxRestartsInWindow = 3;
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Removes every copy of the flag, matched case-insensitively, and reports whether at least one
    /// was present, so the rest of startup never sees it.
    /// </summary>
    public static (bool Restarted, string[] Arguments) TakeRestartedFlag(string[] args)
    {
        var arguments = args
            .Where(arg => !string.Equals(arg, RestartedArgument, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        return (arguments.Length != args.Length, arguments);
    }

    /// <param name="history">Prior crash timestamps from disk.</param>
    /// <param name="restartedAfterCrash">
    /// True for the child spawned by the previous crash. False for a
    /// normal launch, which starts a fresh history.
    /// </param>
    /// <param name="now">Current time.</param>
    public static CrashRestartDecision OnLaunch(
        IReadOnlyList<DateTimeOffset> history,
        bool restartedAfterCrash,
        DateTimeOffset now)
    {
        // A normal launch resets the history, so only chains of crash restarts count towards the
        // cap.
        if (!restartedAfterCrash)
            return new CrashRestartDecision([], Register: true);

        // Drops entries older than the window and any stamped in the future, then adds this
        // launch. Example: two crashes within 30 minutes plus now gives 3, so Register is false.
        var windowed = history
            .Where(t => now - t < Window && t <= now)
            .Append(now)
            .OrderBy(t => t)
            .ToList();
        // Register stays true only while fewer than MaxRestartsInWindow launches fall inside the
        // window.
        return new CrashRestartDecision(windowed, windowed.Count < MaxRestartsInWindow);
    }
}

/// <summary>
/// JSON-backed <see cref="CrashRestartPolicy"/> history.
///
/// <para>A missing or corrupt history starts fresh; saving an empty
/// history deletes the file.</para>
/// </summary>
public sealed class CrashRestartStore
{
    private readonly string _path;

    public CrashRestartStore(string path)
    {
        _path = path;
    }

    public IReadOnlyList<DateTimeOffset> Load()
    {
        try
        {
            if (!File.Exists(_path))
                return [];
            // A file holding JSON null deserializes to null and is read as an empty history.
            return System.Text.Json.JsonSerializer.Deserialize<List<DateTimeOffset>>(
                       File.ReadAllText(_path)) ??
                   [];
        }
        catch (Exception)
        {
            // Unreadable or malformed JSON is treated as no history rather than blocking startup.
            return [];
        }
    }

    public void Save(IReadOnlyList<DateTimeOffset> history)
    {
        try
        {
            // An empty history is stored as no file, which Load reads back as empty.
            if (history.Count == 0)
            {
                if (File.Exists(_path))
                    File.Delete(_path);
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            Diagnostics.DurableFile.WriteAllText(
                _path,
                System.Text.Json.JsonSerializer.Serialize(history));
        }
        catch (Exception)
        {
            // Worst case: one early restart attempt is forgotten.
        }
    }
}
