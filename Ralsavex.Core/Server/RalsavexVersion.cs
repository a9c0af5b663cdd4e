/*
 * The version of this app as sent to the server (X-App-Version) and shown to the user: the
 * assembly version, major.minor.build, as the pairing wizard's EnvironmentAppVersionProvider
 * reads it.
 */
namespace Ralsavex.Core;

/// <summary>Версия приложения.</summary>
public static class RalsavexVersion
{
    public static string AppVersion { get; } = new Onboarding.EnvironmentAppVersionProvider().CurrentVersion;
}
