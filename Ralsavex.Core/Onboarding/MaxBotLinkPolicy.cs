/*
 * Turns a MAX bot link received from the server into a Uri, or null when it fails any check, so
 * callers get either a usable https link or nothing.
 */
using System;
using System.Linq;

namespace Ralsavex.Core.Onboarding;

/// <summary>
/// Проверка ссылки на бота MAX, пришедшей от сервера, перед её использованием.
/// </summary>
public static class MaxBotLinkPolicy
{
    private const int MaxLength = 300;

    /// <summary>Нормализованная ссылка (trim) или null — пустая, длиннее 300 символов, с управляющими
    /// символами/пробелами, не абсолютный URL, схема не https, пустой хост либо есть данные пользователя.</summary>
    public static Uri? Accept(string? raw)
    {
        var value = raw?.Trim();
        // Whitespace is rejected anywhere in the value, not only at the edges; the trim has
        // already removed the edge spaces.
        if (string.IsNullOrEmpty(value) || value.Length > MaxLength ||
            value.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
            return null;
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
               uri.Scheme == Uri.UriSchemeHttps &&
               !string.IsNullOrEmpty(uri.Host) &&
               string.IsNullOrEmpty(uri.UserInfo)
            ? uri
            : null;
    }
}
