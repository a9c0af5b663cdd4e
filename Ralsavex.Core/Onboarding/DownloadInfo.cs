/*
 * Holds the pairing-method pieces shared by the wizard and other screens: the method enum, the
 * rule that turns the server's MAX flag into a method, the check that a bot link may be opened,
 * the per-method texts, and the interface that supplies and remembers the method per server. The
 * texts are plain lookups keyed on the method; only Resolve and Accept make decisions.
 */
namespace Ralsavex.Core.Onboarding;

/// <summary>
/// Which way this device is paired: with a code an administrator
/// issues, or through the MAX chat bot. The choice belongs to the
/// deployment (the server's <c>pairing_method</c> setting) and travels
/// with the orchestrator's catalogue, so build profiles stay universal:
/// the wizard asks the server when it can and remembers the answer for
/// offline starts.
/// </summary>
public enum PairingMethod { AdminCode, Max }

/// <summary>
/// Turns the server's MAX pairing flag into a pairing method: only an
/// explicit <c>true</c> selects MAX.
/// </summary>
public static class PairingMethodPolicy
{
    /// <summary>
    /// Both null and false give AdminCode, so a server response that omits the flag keeps the
    /// admin-code path.
    /// </summary>
    public static PairingMethod Resolve(bool? maxFlag) =>
        maxFlag == true ? PairingMethod.Max : PairingMethod.AdminCode;
}

/// <summary>
/// Minimal validation for the MAX bot link shown to the user: absolute
/// HTTPS (a javascript: or file: link from a bad deployment value must
/// never reach the browser launcher), a sane host, no credentials in the
/// URL, and a short length cap.
/// </summary>
public static class MaxBotLinkPolicy
{
    /// <summary>
    /// The cap applies to the trimmed text.
    /// </summary>
    private const int MaxLength = 300;

    /// <returns>The usable bot link, or <c>null</c> (→ the manual fallback screen).</returns>
    public static Uri? Accept(string? raw)
    {
        string? trimmed = raw?.Trim();
        // Any whitespace or control character inside the link rejects it outright; the link is
        // never repaired or encoded.
        if (string.IsNullOrEmpty(trimmed) ||
            trimmed.Length > MaxLength ||
            trimmed.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
        {
            return null;
        }

        // Example: an http link fails the scheme test, and an https link carrying a user name or
        // password before the host fails the UserInfo test; both return null.
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out Uri? uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            string.IsNullOrEmpty(uri.Host) ||
            !string.IsNullOrEmpty(uri.UserInfo))
        {
            return null;
        }

        // The parsed Uri is returned, so callers open this object rather than the raw string.
        return uri;
    }
}

/// <summary>
/// User-facing texts that differ per pairing method — all of them
/// surface one way or another in screens (and, for the update screen's
/// target, the support bundle), so the token discipline applies to them
/// exactly as to server text.
/// </summary>
public static class PairingTexts
{
    public const string AdminInstruction =
        "Код привязки выдаёт администратор: панель → «Пользователи» → сотрудник → «Выдать код привязки». Введите его ниже.";

    public const string MaxInstruction =
        "Откройте бота Ralsavex в MAX и отправьте /start — бот пришлёт код привязки";

    public const string OpenMaxButton = "Открыть MAX";

    public static string EnterCodeTitle(PairingMethod m) => m == PairingMethod.Max ? "Введите код из MAX" : "Введите код привязки";

    public static string WaitingApprovalTitle(PairingMethod m) => m == PairingMethod.Max
        ? "Выберите отдел в боте MAX"
        : "Ждём одобрения администратора";

    public static string WaitingApprovalBody(PairingMethod m) => m == PairingMethod.Max
        ? "Откройте бота в MAX и выберите отдел — ваша заявка уйдёт администратору. Как только он одобрит, приложение подключится автоматически."
        : "Как только администратор одобрит заявку, приложение подключится автоматически.";

    public static string SettingsGroupHeader(PairingMethod m) => m == PairingMethod.Max ? "MAX" : "Привязка устройства";

    public static string SetupNeededDetail(PairingMethod m) => m == PairingMethod.Max
        ? "Чтобы начать пользоваться Ralsavex, нужно привязать ваше устройство к боту MAX."
        : "Чтобы начать пользоваться Ralsavex, привяжите устройство кодом, который выдаёт администратор.";

    public static string SetupButton(PairingMethod m) => m == PairingMethod.Max ? "Привязать MAX" : "Привязать устройство";

    public static string TrayNotPairedTooltip(PairingMethod m) => m == PairingMethod.Max
        ? "Сначала привяжите Ralsavex к MAX через мастер настройки"
        : "Сначала привяжите устройство через мастер настройки";

    /// <summary>
    /// Both methods share the second sentence and the question; only the opening sentence differs.
    /// </summary>
    public static string ReconnectConfirmation(PairingMethod m) => $"{(m == PairingMethod.Max ? "Откроется мастер подключения к MAX. " : "Откроется мастер подключения устройства. ")}Существующая привязка сохранится, пока новая не будет успешно создана.\n\nПродолжить?";

    public static string TooManyAttempts(PairingMethod m) => m == PairingMethod.Max
        ? "Слишком много попыток ввода кода. Запросите новый код в боте MAX (/start)."
        : "Слишком много попыток ввода кода. Запросите новый код у администратора.";

    public static string CodeNoLongerValid(PairingMethod m) => m == PairingMethod.Max
        ? "Код привязки больше не действителен. Получите новый в боте MAX и попробуйте снова."
        : "Код привязки больше не действителен. Запросите новый код у администратора и попробуйте снова.";

}

/// <summary>
/// Where the pairing method comes from and how it is remembered. The
/// server's public-config answer is online truth; the local copy keeps a
/// wizard restart working when the server can't be reached.
/// </summary>
public interface IPairingMethodSource
{
    /// <summary>
    /// PairingFlow reads this after every RememberMax call and applies whatever it reports.
    /// </summary>
    PairingMethod Current { get; }

    /// <summary>
    /// The server the remembered method applies to. Null only when no
    /// origin is usable.
    /// </summary>
    string? CurrentServerUrl { get; }

    /// <summary>Raised when the remembered method changes.</summary>
    event EventHandler<PairingMethod>? Changed;

    /// <summary>The bot link remembered from the last server answer (null → the manual fallback screen).</summary>
    string? KnownMaxBotLink => null;

    /// <summary>
    /// The default body stores nothing. An implementation that does not override it leaves Current
    /// unchanged after a public-config refresh.
    /// </summary>
    void RememberMax(bool? maxPairingEnabled, string? maxBotLink, string serverUrl) { }
}
