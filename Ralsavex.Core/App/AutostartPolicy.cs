namespace Ralsavex.Core.App;

/// <summary>
/// Whether starting Ralsavex at sign-in is turned on, and whether Windows
/// has turned the entry off.
/// </summary>
public sealed record AutostartStatus(bool Enabled, bool DisabledByWindows);

/// <summary>
/// Starting Ralsavex when the user signs in: the autostart command line
/// and how to recognise it.
/// </summary>
public static class AutostartPolicy
{
    /// <param name="approved">The StartupApproved registry blob — a
    /// first byte of 0x03 or 0x07 means Windows turned the entry off
    /// for sign-in.</param>
    public static bool DisabledByWindows(byte[]? approved) =>
        approved is { Length: >= 1 } && approved[0] is 0x03 or 0x07;

    /// <summary>
    /// The executable is quoted so a path with spaces stays one argument.
    /// </summary>
    public static string Command(string executable) => $"\"{executable}\" --autostart";

    /// <summary>
    /// True when the process was started by the autostart command.
    /// </summary>
    public static bool IsAutostart(IEnumerable<string> args) =>
        args.Contains("--autostart", StringComparer.OrdinalIgnoreCase);
}
