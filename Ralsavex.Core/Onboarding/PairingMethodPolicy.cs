/*
 * Chooses the pairing method from the per-server MAX and Telegram flags, and falls back to the
 * build profile when neither flag is known.
 */
namespace Ralsavex.Core.Onboarding;

/// <summary>Выбор способа привязки по флагам сервера и профилю сборки.</summary>
public static class PairingMethodPolicy
{
    /// <summary>
    /// Turns the server's MAX pairing flag into a pairing method: only an explicit <c>true</c>
    /// selects MAX. Both null and false give AdminCode, so a server response that omits the flag
    /// keeps the admin-code path (the wizard has no Telegram screens).
    /// </summary>
    public static PairingMethod Resolve(bool? maxFlag) =>
        maxFlag == true ? PairingMethod.Max : PairingMethod.AdminCode;

    /// <summary>Флаг MAX важнее всего; затем флаг Telegram от сервера; без флагов — значение по умолчанию сборки.</summary>
    public static PairingMethod Resolve(bool? serverFlag, bool isCustomServerBuild, bool? maxFlag = null)
    {
        // A MAX flag of false counts the same as null, so the Telegram flag still decides.
        if (maxFlag == true) return PairingMethod.Max;
        if (serverFlag is { } telegram)
            return telegram ? PairingMethod.Telegram : PairingMethod.AdminCode;
        return isCustomServerBuild ? PairingMethod.AdminCode : PairingMethod.Telegram;
    }
}
