/*
 * The version of this app as sent to the server (X-App-Version) and shown to the user: the
 * assembly version, major.minor.build.
 */
namespace Ralsavex.Core;

/// <summary>Версия приложения.</summary>
public static class RalsavexVersion
{
    public static string AppVersion { get; } =
        typeof(RalsavexVersion).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
