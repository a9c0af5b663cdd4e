/*
 * Supplies the support form's texts and turns an exception from sending into a one-line Russian
 * message. The recipient wording depends only on whether the method is Telegram; AdminCode and Max
 * both name the server administrator. Errors are checked in a fixed order: rate limit, a Cyrillic
 * detail from the server's JSON body, an unpaired device, then the general UserFacing description.
 */
using System;
using System.Linq;
using Ralsavex.Core.Errors;
using Ralsavex.Core.Server;

namespace Ralsavex.Core.Onboarding;

/// <summary>
/// Тексты формы обращения в поддержку. Адресат зависит от способа привязки: при Telegram — команда в боте,
/// иначе — администратор сервера.
/// </summary>
public static class SupportTexts
{
    public const string Placeholder = "Опишите проблему или вопрос…";
    public const string SendButton = "Написать в поддержку";
    public const string SendingButton = "Отправляем…";

    public const int MinLength = 3;
    public const int MaxLength = 4000;

    public static string Caption(PairingMethod method) => method switch
    {
        PairingMethod.Telegram => "Обращение придёт команде Ralsavex в Telegram — ответим там же, в боте.",
        _ => "Обращение получит администратор вашего сервера.",
    };

    public static string Sent(PairingMethod method) => method switch
    {
        PairingMethod.Telegram => "Отправлено — ответ придёт в Telegram.",
        _ => "Отправлено администратору вашего сервера.",
    };

    /// <summary>Текст без пробелов по краям не короче <see cref="MinLength"/>.</summary>
    public static bool CanSend(string? text) => (text ?? "").Trim().Length >= MinLength;

    /// <summary>
    /// Ошибка одной строкой: если сервер прислал русский detail — показываем его, иначе — общее описание ошибки.
    /// </summary>
    public static string Error(Exception ex) => "Ошибка: " + Describe(ex);

    private static string Describe(Exception ex) => ex switch
    {
        ServerHttpException { StatusCode: System.Net.HttpStatusCode.TooManyRequests } =>
            "слишком много обращений подряд, попробуйте через несколько минут",
        ServerHttpException http when RussianDetail(http.BodyPreview) is { } detail => detail,
        NotPairedException => "устройство не привязано к серверу",
        _ => UserFacing.Describe(ex),
    };

    /// <summary>Строковый detail из JSON-тела ответа, если в нём есть кириллица; иначе null.</summary>
    private static string? RussianDetail(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object ||
                !doc.RootElement.TryGetProperty("detail", out var detail) ||
                detail.ValueKind != System.Text.Json.JsonValueKind.String)
                return null;
            // Trailing dots are stripped and the first letter is lowered because the text follows
            // "Ошибка: ". For example, the detail "Неверный код." becomes "Ошибка: неверный код".
            var text = (detail.GetString() ?? "").Trim().TrimEnd('.');
            // A detail is used only when it has at least one Cyrillic letter (А–я, Ё, ё); an
            // all-Latin detail falls back to the general description.
            if (text.Length == 0 || !text.Any(c => char.IsLetter(c) &&
                    ((c is >= '\u0410' and <= '\u044F') || c is '\u0401' or '\u0451')))
                return null;
            return char.ToLowerInvariant(text[0]) + text[1..];
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }
}
