/*
 * Holds the onboarding and settings texts in three wordings, chosen by the pairing method. Each
 * method switches on the value with Telegram and Max arms. The discard arm covers AdminCode and
 * any other value with administrator-code wording, so a new enum value falls into that arm until
 * it gets its own. The three constants are fixed texts not tied to a method.
 */
namespace Ralsavex.Core.Onboarding;

/// <summary>
/// Тексты онбординга в вариантах по способу привязки (<see cref="PairingMethodSource"/>).
/// </summary>
public static class PairingTexts
{
    public const string AdminInstruction =
        "Код привязки выдаёт администратор: панель → «Пользователи» → сотрудник → «Выдать код привязки». Введите его ниже.";

    public const string MaxInstruction =
        "Откройте бота Ralsavex в MAX и отправьте /start — бот пришлёт код привязки";

    public const string OpenMaxButton = "Открыть MAX";

    /// <summary>
    /// The title names where the code comes from; for an administrator code it stays generic.
    /// </summary>
    public static string EnterCodeTitle(PairingMethod m) => m switch
    {
        PairingMethod.Telegram => "Введите код из Telegram",
        PairingMethod.Max => "Введите код из MAX",
        _ => "Введите код привязки",
    };

    /// <summary>
    /// For bot methods the waiting step asks the user to pick a department in the bot; with an
    /// administrator code the title only says the app waits for approval.
    /// </summary>
    public static string WaitingApprovalTitle(PairingMethod m) => m switch
    {
        PairingMethod.Telegram => "Выберите отдел в Telegram",
        PairingMethod.Max => "Выберите отдел в боте MAX",
        _ => "Ждём одобрения администратора",
    };

    public static string WaitingApprovalBody(PairingMethod m) => m switch
    {
        PairingMethod.Telegram =>
            "Откройте бота в Telegram и выберите отдел — ваша заявка уйдёт администратору. Как только он одобрит, приложение подключится автоматически.",
        PairingMethod.Max =>
            "Откройте бота в MAX и выберите отдел — ваша заявка уйдёт администратору. Как только он одобрит, приложение подключится автоматически.",
        _ => "Как только администратор одобрит заявку, приложение подключится автоматически.",
    };

    public static string SettingsGroupHeader(PairingMethod m) => m switch
    {
        PairingMethod.Telegram => "Telegram",
        PairingMethod.Max => "MAX",
        _ => "Привязка устройства",
    };

    public static string SetupNeededDetail(PairingMethod m) => m switch
    {
        PairingMethod.Telegram => "Чтобы начать пользоваться Ralsavex, нужно привязать ваше устройство к Telegram-боту.",
        PairingMethod.Max => "Чтобы начать пользоваться Ralsavex, нужно привязать ваше устройство к боту MAX.",
        _ => "Чтобы начать пользоваться Ralsavex, привяжите устройство кодом, который выдаёт администратор.",
    };

    public static string SetupButton(PairingMethod m) => m switch
    {
        PairingMethod.Telegram => "Привязать Telegram",
        PairingMethod.Max => "Привязать MAX",
        _ => "Привязать устройство",
    };

    public static string TrayNotPairedTooltip(PairingMethod m) => m switch
    {
        PairingMethod.Telegram => "Сначала привяжите Ralsavex к Telegram через мастер настройки",
        PairingMethod.Max => "Сначала привяжите Ralsavex к MAX через мастер настройки",
        _ => "Сначала привяжите устройство через мастер настройки",
    };

    /// <summary>
    /// The method-specific first sentence ends with a space so that it joins the shared sentence
    /// directly, and the blank line sets the question apart.
    /// </summary>
    public static string ReconnectConfirmation(PairingMethod m) =>
        (m switch
        {
            PairingMethod.Telegram => "Откроется мастер подключения к Telegram. ",
            PairingMethod.Max => "Откроется мастер подключения к MAX. ",
            _ => "Откроется мастер подключения устройства. ",
        })
        + "Существующая привязка сохранится, пока новая не будет успешно создана.\n\nПродолжить?";

    /// <summary>
    /// Each variant tells where to request a new code: /start in the Telegram bot, the MAX bot, or
    /// the administrator.
    /// </summary>
    public static string TooManyAttempts(PairingMethod m) => m switch
    {
        PairingMethod.Telegram => "Слишком много попыток ввода кода. Запросите новый код через /start в боте.",
        PairingMethod.Max => "Слишком много попыток ввода кода. Запросите новый код в боте MAX (/start).",
        _ => "Слишком много попыток ввода кода. Запросите новый код у администратора.",
    };

    public static string CodeNoLongerValid(PairingMethod m) => m switch
    {
        PairingMethod.Telegram => "Код привязки больше не действителен. Получите новый в Telegram-боте и попробуйте снова.",
        PairingMethod.Max => "Код привязки больше не действителен. Получите новый в боте MAX и попробуйте снова.",
        _ => "Код привязки больше не действителен. Запросите новый код у администратора и попробуйте снова.",
    };
}
