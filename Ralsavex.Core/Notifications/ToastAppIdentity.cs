/*
 * Derives the toast display name, registry subkey and icon path, from the build profile or from an
 * app user model ID. A test instance's marked name takes priority over the profile's.
 */
using Ralsavex.Core.App;

namespace Ralsavex.Core.Notifications;

/// <summary>
/// The toast app's registered identity: display name and icon per build. A test instance
/// shows its own marked name in attribution.
/// </summary>
public static class ToastAppIdentity
{
    /// <summary>Edge length of the generated icon.</summary>
    public const int IconSize = 64;

    public const string IconFileName = "Icon.png";

    /// <summary>Display name shown in toast attribution for the given build profile.</summary>
    public static string DisplayNameFor(BuildProfile profile)
    {
        var testInstance = profile.TestInstance;
        // With no test instance, only a profile whose Name equals Msk's gets the marked name, and
        // every other profile gets the plain one.
        if (testInstance is null)
            return profile.Name == BuildProfile.Msk.Name ? "Ralsavex МСК" : "Ralsavex";
        return TestInstanceDisplayName(testInstance);
    }

    /// <summary>Display name of a test build.</summary>
    public static string TestInstanceDisplayName(string testInstance) =>
        $"Ralsavex Контур ({testInstance})";

    /// <summary>Subkey under HKCU\Software\Classes\AppUserModelId\ holding the toast shell properties.</summary>
    public static string RegistrySubKey(string aumid) =>
        @"Software\Classes\AppUserModelId\" + aumid;

    /// <summary>
    /// Per-AUMID icon location under the ToastNotificationManagerCompat app folder; null when
    /// the AUMID is not a single safe filename segment.
    /// </summary>
    public static string? IconPath(string localAppData, string aumid)
    {
        // Rejects an ID that is blank, contains a character invalid in file names, or consists
        // only of dots such as "." or "..". None of these would name a single folder. The explicit
        // list covers Windows-reserved characters even where the platform's list is shorter.
        if (string.IsNullOrWhiteSpace(aumid)
            || aumid.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || aumid.Any(c => c is '"' or '*' or '/' or ':' or '<' or '>' or '?' or '\\' or '|')
            || aumid.Trim('.').Length == 0)
            return null;
        // Example: ID A.B and app data folder L give
        // L\ToastNotificationManagerCompat\Apps\A.B\Icon.png.
        return Path.Combine(localAppData, "ToastNotificationManagerCompat", "Apps", aumid, IconFileName);
    }
}
