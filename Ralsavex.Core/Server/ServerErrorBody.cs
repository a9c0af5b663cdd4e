/*
 * Reads the server's error body, {"detail": "..."}: the detail string when there is one.
 */
using System.Text.Json;

namespace Ralsavex.Core.Server;

/// <summary>Тело ответа сервера с ошибкой.</summary>
public static class ServerErrorBody
{
    /// <summary>
    /// True when the body is a JSON object with a "detail" key; detail is its text when it is a
    /// string, otherwise null. Anything that is not such an object gives false.
    /// </summary>
    public static bool TryParse(string? body, out string? detail)
    {
        detail = null;
        if (string.IsNullOrWhiteSpace(body))
            return false;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("detail", out var value))
                return false;
            detail = value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
