/*
 * Turns any exception into a short Russian phrase for the user. Describe matches the exception
 * type from top to bottom and recurses into single-inner aggregates and recovery failures. It
 * hands COM and Win32 codes to lookup tables. AsPhrase lets Russian engine and server messages
 * through and rejects other text, so each caller falls back to its own fixed phrase.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using Ralsavex.Core.Audio;
using Ralsavex.Core.Recognition;
using Ralsavex.Core.Server;
using Ralsavex.Core.Transcription;

namespace Ralsavex.Core.Errors;

/// <summary>
/// Single mapping from a failure to the phrase shown to the user. Exception messages written in
/// Russian are used as phrases; everything else falls back to the corresponding fixed phrase.
/// </summary>
public static class UserFacing
{
    // HRESULT values of CoreAudio failures that get their own phrase.
    private const int AudclntDeviceInUse = unchecked((int)0x8889000A);
    private const int AudclntUnsupportedFormat = unchecked((int)0x88890008);
    private const int AudclntDeviceInvalidated = unchecked((int)0x88890004);
    private const int AudclntServiceNotRunning = unchecked((int)0x88890010);
    private const int AudclntResourcesInvalidated = unchecked((int)0x88890026);
    private const int AudclntEndpointCreateFailed = unchecked((int)0x8889000F);

    /// <summary>
    /// General COM failures, matched through the same COMException arm as the audio codes.
    /// </summary>
    private const int EAccessDenied = unchecked((int)0x80070005);
    private const int ENotFound = unchecked((int)0x80070490);

    // Win32 errors wrapped as HRESULTs (facility 7).
    private const int ErrorDiskFull = unchecked((int)0x80070070);
    private const int ErrorHandleDiskFull = unchecked((int)0x80070027);

    /// <summary>
    /// Plain Win32 codes, compared against Win32Exception.NativeErrorCode rather than against an
    /// HRESULT.
    /// </summary>
    private const int ErrorFileNotFound = 2;
    private const int ErrorPathNotFound = 3;
    private const int ErrorAccessDenied = 5;
    private const int ErrorBadExeFormat = 193;
    private const int ErrorCancelled = 1223;

    /// <summary>
    /// Arms are tested in order and the first match wins, so the guarded
    /// UnauthorizedServerException and HttpRequestException arms must stay above their unguarded
    /// forms. A StreamRecoveryExhaustedException without an inner exception, and an
    /// AggregateException with zero or several inner exceptions, fall through to later arms. A
    /// ServerHttpException shows the server's detail when it is Russian and otherwise the status
    /// code, so 503 gives the phrase ending in (503). An IOException is told apart only by its
    /// HResult.
    /// </summary>
    public static string Describe(Exception ex) => ex switch
    {
        ModelNotAvailableException mna => $"модель распознавания {mna.Variant} не скачана",
        RecognitionUnavailableException rua => rua.Message,
        GigaAmModelMissingException gmm => AsPhrase(gmm.Message) ?? "модель распознавания GigaAM не найдена",
        GigaAmLoadException gal => AsPhrase(gal.Message) ?? "встроенное распознавание GigaAM не запустилось — переустановите Ralsavex",
        HardwareIncompatibleException => "не удалось запустить распознавание на этом оборудовании — обратитесь к администратору",
        ModelDownloadException mde => AsPhrase(mde.Message) ?? "не удалось скачать модель распознавания",
        NoMicrophoneException => "микрофон не найден",
        MicrophonePermissionDeniedException => "нет доступа к микрофону",
        MicrophoneStalledException => "микрофон перестал присылать звук",
        Audio.StreamRecoveryExhaustedException sre when sre.InnerException is { } inner => Describe(inner),
        COMException com => DescribeHResult(com.HResult) ?? "ошибка звуковой системы Windows",
        PlatformNotSupportedException => "не поддерживается в этой версии Windows",
        NotSupportedException => "формат звука устройства не поддерживается",
        ServerTimeoutException => "сервер не ответил вовремя",
        CredentialStoreUnavailableException => "хранилище привязки Windows недоступно; существующая привязка сохранена",
        UnauthorizedServerException e when e.TokenExpired => "срок привязки истёк после 30 дней без связи с сервером — привяжите Ralsavex заново",
        UnauthorizedServerException => "сервер не принял привязку устройства — привяжите Ralsavex заново",
        ServerHttpException http => AsPhrase(http.ServerDetail)
            ?? $"сервер ответил с ошибкой ({(int)http.StatusCode})",
        HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError }
            => "имя сервера не найдено, проверьте DNS или hosts",
        HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError }
            => "Windows не доверяет сертификату сервера",
        AuthenticationException => "Windows не доверяет сертификату сервера",
        ServerClientException => "ошибка сервера",
        HttpRequestException or SocketException => "сервер не отвечает, проверьте сеть или VPN",
        TimeoutException or TaskCanceledException => "операция не завершилась вовремя",
        UnauthorizedAccessException => "нет доступа к файлу или папке",
        RecordingFileLimitException => "файл записи достиг предела 4 ГБ",
        IOException io => io.HResult switch
        {
            ErrorHandleDiskFull or ErrorDiskFull => "на диске закончилось место",
            _ => "ошибка чтения или записи файла",
        },
        AggregateException { InnerExceptions: { Count: 1 } inner } => Describe(inner[0]),
        InvalidDataException ide => AsPhrase(ide.Message) ?? "файл повреждён или не прошёл проверку",
        Win32Exception w32 => DescribeWin32(w32.NativeErrorCode),
        _ => "непредвиденная ошибка",
    };

    /// <summary>Engine message → the beginning of a user-facing sentence, or null when the
    /// message contains no Cyrillic letters and should not be shown; the first letter is
    /// lowercased so "модель … не найдена" stays correct mid-sentence.</summary>
    private static string? AsPhrase(string? message)
    {
        // Null, empty or blank messages give null, so the caller's fixed phrase is used.
        if (string.IsNullOrWhiteSpace(message))
        {
            return null;
        }

        // TrimEnd removes every trailing dot; a message made only of dots becomes empty, fails the
        // Cyrillic check and returns null before any indexing.
        var trimmed = message.Trim().TrimEnd('.');
        // 'А' through 'я' covers the basic Cyrillic capital and small letters but not ё and Ё,
        // which are tested separately; text such as File not found returns null.
        if (!trimmed.Any(c => c is >= 'А' and <= 'я' or 'ё' or 'Ё'))
        {
            return null;
        }

        // A first word with a capital letter after its first character (an acronym or a name
        // such as GigaAM-v3 or HTTP) keeps its case, so the message is returned unchanged.
        var separator = trimmed.IndexOf(' ');
        // With no space, the whole message counts as the first word.
        var tail = separator < 0 ? trimmed : trimmed[..separator];
        if (tail.Skip(1).Any(char.IsUpper))
        {
            return trimmed;
        }

        // For "Модель не найдена." this returns "модель не найдена"; for "GigaAM-v3 не найдена"
        // the check above returns the text unchanged.
        return char.ToLowerInvariant(trimmed[0]) + trimmed[1..];
    }

    /// <summary>
    /// Unlisted codes still get a phrase that carries the number, so this never returns null.
    /// </summary>
    private static string DescribeWin32(int code) => code switch
    {
        ErrorCancelled => "запуск отменён",
        ErrorAccessDenied => "нет доступа к файлу или папке",
        ErrorFileNotFound or ErrorPathNotFound => "файл не найден",
        ErrorBadExeFormat => "файл повреждён или не является программой Windows",
        _ => $"ошибка Windows (код {code})",
    };

    /// <summary>
    /// Returns null for any other HRESULT, so Describe falls back to the generic Windows audio
    /// phrase.
    /// </summary>
    private static string? DescribeHResult(int hr) => hr switch
    {
        AudclntDeviceInUse => "микрофон занят другим приложением",
        AudclntUnsupportedFormat => "формат звука устройства не поддерживается",
        AudclntDeviceInvalidated => "звуковое устройство отключено",
        AudclntResourcesInvalidated => "звуковое устройство временно недоступно",
        AudclntEndpointCreateFailed => "не удалось открыть звуковое устройство",
        AudclntServiceNotRunning => "служба звука Windows не запущена",
        EAccessDenied => "нет доступа к микрофону",
        ENotFound => "звуковое устройство не найдено",
        _ => null,
    };
}
