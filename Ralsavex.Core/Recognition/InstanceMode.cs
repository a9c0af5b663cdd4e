namespace Ralsavex.Core.Recognition;

/// <summary>
/// The server's <c>instance_mode</c> and what it means for foreign model downloads.
/// Two cases close them entirely:
/// <list type="bullet">
///   <item>Any build pinned to its own server — that server is the policy.</item>
///   <item><c>российский</c> / <c>закрытый</c> — foreign model downloads from the official client are blocked.</item>
/// </list>
/// The mode itself never bans recognition: an instance with no local model but with
/// server recognition enabled keeps recognizing on the server.
/// </summary>
public static class InstanceMode
{
    /// <summary>Modes whose policy forbids foreign model downloads.</summary>
    public static readonly IReadOnlySet<string> Restricted = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "российский", "закрытый",
    };

    /// <summary>
    /// Mode is trimmed and compared case-insensitively, so " Закрытый " counts as restricted; null
    /// or blank never does.
    /// </summary>
    public static bool IsRestricted(string? mode) =>
        !string.IsNullOrWhiteSpace(mode) && Restricted.Contains(mode.Trim());

    /// <summary>
    /// A pinned custom-server build blocks foreign downloads whatever mode the server reports.
    /// </summary>
    public static bool ForeignDownloadsAllowed(bool isCustomServerBuild, string? instanceMode) =>
        !isCustomServerBuild && !IsRestricted(instanceMode);
}
