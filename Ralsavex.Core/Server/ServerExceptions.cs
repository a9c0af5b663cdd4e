/*
 * The exceptions of the server client. ServerClientException is the base every caller can catch
 * as "a server problem"; the subtypes tell apart what the callers handle differently: an HTTP
 * error status with its optional {"detail": "..."} body, a timeout, a missing or revoked device
 * token, an unreadable credential store, an inactive server licence and a maintenance hold.
 */
using System.Net;

namespace Ralsavex.Core.Server;

/// <summary>Ошибка обращения к серверу Ralsavex.</summary>
public class ServerClientException : Exception
{
    public ServerClientException(string message, Exception? innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>Сервер ответил не так, как ожидалось (или запрос нельзя отправить по этому адресу).</summary>
public class ServerResponseException : ServerClientException
{
    public ServerResponseException(string message, Exception? innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// Сервер ответил кодом ошибки. ServerDetail — строка detail из JSON-тела, если она была;
/// BodyPreview — начало тела ответа (не больше 8 КБ) для разбора вызывающим.
/// </summary>
public sealed class ServerHttpException : ServerResponseException
{
    public ServerHttpException(HttpStatusCode statusCode, string? serverDetail, string? bodyPreview, Exception? innerException = null)
        : base($"Сервер ответил с ошибкой ({(int)statusCode}).", innerException)
    {
        StatusCode = statusCode;
        ServerDetail = serverDetail;
        BodyPreview = bodyPreview;
    }

    public HttpStatusCode StatusCode { get; }

    public string? ServerDetail { get; }

    public string? BodyPreview { get; }

    /// <summary>True when the reply carried a {"detail": "..."} body of the server's own.</summary>
    public bool HasServerBody => ServerDetail is not null;
}

/// <summary>Сервер не ответил за отведённое время.</summary>
public sealed class ServerTimeoutException : ServerClientException
{
    public ServerTimeoutException(Exception? innerException = null)
        : base("Сервер не ответил вовремя.", innerException)
    {
    }
}

/// <summary>На этом компьютере нет токена устройства для сервера: устройство не привязано.</summary>
public sealed class NotPairedException : ServerClientException
{
    public NotPairedException()
        : base("Устройство не привязано к серверу.", null)
    {
    }
}

/// <summary>
/// Сервер отозвал привязку устройства (401 с причиной device_revoked). TokenExpired — сервер
/// сообщил, что срок привязки истёк.
/// </summary>
public sealed class UnauthorizedServerException : ServerClientException
{
    public UnauthorizedServerException(bool tokenExpired = false)
        : base("Сервер не принял привязку устройства.", null)
    {
        TokenExpired = tokenExpired;
    }

    public bool TokenExpired { get; }
}

/// <summary>Хранилище учётных данных Windows недоступно; привязка при этом сохраняется.</summary>
public sealed class CredentialStoreUnavailableException : ServerClientException
{
    public CredentialStoreUnavailableException(Exception? innerException)
        : base("Хранилище учётных данных Windows недоступно.", innerException)
    {
    }
}

/// <summary>
/// Лицензия сервера неактивна: сервер не принимает расшифровки и аудио. RetryAfter — подсказка
/// сервера Retry-After, если он её прислал.
/// </summary>
public sealed class LicenseInactiveException : ServerClientException
{
    public LicenseInactiveException(TimeSpan? retryAfter, string? serverDetail = null)
        : base("Лицензия сервера неактивна.", null)
    {
        RetryAfter = retryAfter;
        ServerDetail = serverDetail;
    }

    public TimeSpan? RetryAfter { get; }

    public string? ServerDetail { get; }
}

/// <summary>Сервер на обслуживании и временно не принимает данные (503).</summary>
public sealed class ServerMaintenanceHoldException : ServerClientException
{
    public ServerMaintenanceHoldException(TimeSpan? retryAfter)
        : base("Сервер на обслуживании, данные будут отправлены позже.", null)
    {
        RetryAfter = retryAfter;
    }

    public TimeSpan? RetryAfter { get; }
}
