using System;
using System.Net;

namespace Ralsavex.Core.App;

/// <summary>
/// Проверка адреса сервера, зашитого в сборку: полный https:// без пути,
/// http:// — только на локальный хост.
/// </summary>
public static class ServerUrlPolicy
{
    /// <summary>Что показать в меню вместо адреса: одна строка в трей-меню.</summary>
    public const string MenuWarning = "⚠ Неверный адрес сервера в сборке — нужен https://";

    /// <summary>Что именно не так, или null — адрес в порядке.</summary>
    public static string? Problem(string url) =>
        IsAcceptable(url) ? null
        : "Адрес сервера в этой сборке неверный (" + url + "): нужен https://<имя>[:порт] без пути. "
          + "Приложение не подключается — пересоберите его с правильным адресом (-p:RalsavexServerUrl=…).";

    /// <summary>
    /// Адрес без учётных данных, пути, запроса и фрагмента.
    /// </summary>
    public static bool IsAcceptable(string? url)
    {
        // The host is required, so strings like "https:" or "file:" paths without a host are
        // rejected.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
            || string.IsNullOrEmpty(uri.Host))
        {
            return false;
        }
        if ((!string.IsNullOrEmpty(uri.UserInfo)))
        {
            return false;
        }
        // The raw trimmed string is checked for '?' and '#', because an empty query or fragment
        // leaves no trace in the parsed Uri.
        var value = url.Trim();
        if (uri.AbsolutePath != "/" || value.Contains('?') || value.Contains('#'))
        {
            return false;
        }
        if (uri.Scheme == Uri.UriSchemeHttps)
        {
            return true;
        }
        return uri.Scheme == Uri.UriSchemeHttp
            && (string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase)
                || (uri.HostNameType == UriHostNameType.IPv4 && IPAddress.TryParse(uri.Host, out var ip) && IPAddress.IsLoopback(ip)));
    }
}
