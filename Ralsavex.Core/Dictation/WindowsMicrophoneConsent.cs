/*
 * Reads the Windows privacy switch for the microphone (Settings → Privacy → Microphone): the
 * machine-wide switch, the user's switch and the one for desktop programs, all kept in the
 * ConsentStore registry key. "Deny" in any of them means Windows hands the program silence; a
 * value that cannot be read counts as allowed, the microphone open itself then reports a real
 * denial.
 */
using Microsoft.Win32;
using Ralsavex.Core.Audio;

namespace Ralsavex.Core.Notifications;

/// <summary>The Windows microphone privacy switches.</summary>
public sealed class WindowsMicrophoneConsent : IMicrophoneConsent
{
    private const string ConsentKey =
        @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";

    /// <summary>The text shown when Windows does not let the program use the microphone.</summary>
    public const string DeniedReason =
        "Нет доступа к микрофону. Разрешите доступ в Параметрах Windows → Конфиденциальность → Микрофон.";

    public MicrophoneConsentStatus Query()
    {
        if (!OperatingSystem.IsWindows()) return MicrophoneConsentStatus.Allowed;
        try
        {
            if (IsDenied(Registry.LocalMachine, ConsentKey)
                || IsDenied(Registry.CurrentUser, ConsentKey)
                || IsDenied(Registry.CurrentUser, ConsentKey + @"\NonPackaged"))
            {
                return new MicrophoneConsentStatus(false, DeniedReason);
            }
            return MicrophoneConsentStatus.Allowed;
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "Microphone consent could not be read");
            return MicrophoneConsentStatus.Allowed;
        }
    }

    private static bool IsDenied(RegistryKey root, string path)
    {
        if (!OperatingSystem.IsWindows()) return false;
        using var key = root.OpenSubKey(path);
        return key?.GetValue("Value") is string value
            && string.Equals(value, "Deny", StringComparison.OrdinalIgnoreCase);
    }
}
