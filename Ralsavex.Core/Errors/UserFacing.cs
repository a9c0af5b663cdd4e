/*
 * Turns any exception into one short Russian phrase for the status log. Describe matches the
 * exception's type in order and recursively unwraps single-inner aggregates and exhausted-recovery
 * wrappers. For COM, I/O and Win32 failures it also looks at the numeric code. Server and
 * validation messages are reused only when AsPhrase accepts them as Russian text; otherwise a
 * fixed phrase is used, and anything it doesn't recognise ends as the unexpected-error phrase.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using Ralsavex.Core.Audio;
using Ralsavex.Core.Recognition;
using Ralsavex.Core.Server;
using Ralsavex.Core.Transcription;

namespace Ralsavex.Core.Errors;

/// <summary>
/// Maps exceptions to one short Russian phrase without technical jargon — it goes straight to
/// the status log. No "Exception:" labels and no exception codes in front of the phrase;
/// English text never reaches the user.
/// </summary>
public static class UserFacing
{
    // Audio-client HRESULTs (audclnt.h) and Win32 errors, each mapped to a phrase about the
    // device or file state instead of a generic "device busy or not ready".
    private const int AudclntDeviceInUse = unchecked((int)0x8889000A);
    private const int AudclntUnsupportedFormat = unchecked((int)0x88890008);
    private const int AudclntDeviceInvalidated = unchecked((int)0x88890004);
    private const int AudclntServiceNotRunning = unchecked((int)0x88890010);
    private const int AudclntResourcesInvalidated = unchecked((int)0x88890026);
    private const int AudclntEndpointCreateFailed = unchecked((int)0x8889000F);
    private const int EAccessDenied = unchecked((int)0x80070005);
    private const int ENotFound = unchecked((int)0x80070490);

    /// <summary>
    /// These are compared with IOException.HResult, which holds the error in HRESULT form. The
    /// plain codes below are the NativeErrorCode values that DescribeWin32 receives.
    /// </summary>
    private const int ErrorDiskFull = unchecked((int)0x80070070);
    private const int ErrorHandleDiskFull = unchecked((int)0x80070027);
    private const int ErrorFileNotFound = 2;
    private const int ErrorPathNotFound = 3;
    private const int ErrorAccessDenied = 5;
    private const int ErrorBadExeFormat = 193;
    private const int ErrorCancelled = 1223;

    /// <summary>
    /// Arms are tried from top to bottom, so order matters. PlatformNotSupportedException derives
    /// from NotSupportedException and must come before it. The recovery wrapper that has an inner
    /// exception must come before its bare form, or the bare arm would catch every case. An
    /// aggregate with exactly one inner exception is described by that inner exception; with
    /// several inners it gets the generic phrase. HttpRequestException is split further by its
    /// HttpRequestError value.
    /// </summary>
    public static string Describe(Exception ex) => ex switch
    {
        RecognitionUnavailableException unavailable => unavailable.Message,
        GigaAmModelMissingException missing
            => AsPhrase(missing.Message) ?? "модель распознавания GigaAM не найдена — переустановите Ralsavex",
        GigaAmLoadException load
            => AsPhrase(load.Message) ?? "встроенное распознавание GigaAM не запустилось — переустановите Ralsavex",
        HardwareIncompatibleException
            => "не удалось запустить распознавание на этом оборудовании — обратитесь к администратору",
        NoMicrophoneException => "микрофон не найден",
        MicrophonePermissionDeniedException => "нет доступа к микрофону",
        MicrophoneStalledException => "микрофон перестал присылать звук",
        StreamRecoveryExhaustedException { InnerException: { } inner } => Describe(inner),
        StreamRecoveryExhaustedException => "непредвиденная ошибка",
        COMException com => DescribeHResult(com.HResult) ?? "ошибка звуковой системы Windows",
        PlatformNotSupportedException => "не поддерживается в этой версии Windows",
        NotSupportedException => "формат звука устройства не поддерживается",
        ServerTimeoutException => "сервер не ответил вовремя",
        CredentialStoreUnavailableException => "хранилище привязки Windows недоступно; существующая привязка сохранена",
        UnauthorizedServerException unauthorized => unauthorized.TokenExpired
            ? "срок привязки истёк после 30 дней без связи с сервером — привяжите Ralsavex заново"
            : "сервер не принял привязку устройства — привяжите Ralsavex заново",
        ServerHttpException http
            => AsPhrase(http.ServerDetail) ?? $"сервер ответил с ошибкой ({(int)http.StatusCode})",
        HttpRequestException request => request.HttpRequestError switch
        {
            HttpRequestError.NameResolutionError => "имя сервера не найдено, проверьте DNS или hosts",
            HttpRequestError.SecureConnectionError => "Windows не доверяет сертификату сервера",
            _ => "сервер не отвечает, проверьте сеть или VPN",
        },
        AuthenticationException => "Windows не доверяет сертификату сервера",
        ServerClientException => "ошибка сервера",
        SocketException => "сервер не отвечает, проверьте сеть или VPN",
        TimeoutException or TaskCanceledException => "операция не завершилась вовремя",
        UnauthorizedAccessException => "нет доступа к файлу или папке",
        RecordingFileLimitException => "файл записи достиг предела 4 ГБ",
        IOException io => io.HResult is ErrorHandleDiskFull or ErrorDiskFull
            ? "на диске закончилось место"
            : "ошибка чтения или записи файла",
        AggregateException { InnerExceptions.Count: 1 } aggregate => Describe(aggregate.InnerExceptions[0]),
        AggregateException => "непредвиденная ошибка",
        InvalidDataException invalid => AsPhrase(invalid.Message) ?? "файл повреждён или не прошёл проверку",
        Win32Exception win32 => DescribeWin32(win32.NativeErrorCode),
        _ => "непредвиденная ошибка",
    };

    /// <summary>A message usable as the phrase itself: only Russian text, without the trailing
    /// period, first letter lowered unless the first word looks like an acronym.</summary>
    private static string? AsPhrase(string? message)
    {
        // A blank or missing message gives null, so the caller falls back to its fixed phrase.
        if (string.IsNullOrWhiteSpace(message)) return null;
        var phrase = message.Trim().TrimEnd('.');
        // The message needs at least one Cyrillic letter. 'А'..'я' covers the basic alphabet, and
        // ё/Ё lie outside it, so they are listed separately. An all-English message returns null.
        if (!phrase.Any(c => c is (>= 'А' and <= 'я') or 'ё' or 'Ё')) return null;

        var space = phrase.IndexOf(' ');
        var firstWord = space < 0 ? phrase : phrase[..space];
        // A capital after the first letter of the first word, as in "GPU не найден", marks an
        // acronym, and the text is kept as is.
        if (firstWord.Skip(1).Any(char.IsUpper)) return phrase;

        // Otherwise only the first character is lowered: "Модель не найдена." becomes "модель не
        // найдена".
        return char.ToLowerInvariant(phrase[0]) + phrase[1..];
    }

    /// <summary>
    /// Listed codes get their own phrase; any other code is shown with its number, e.g. 42 gives
    /// "ошибка Windows (код 42)".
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
    /// Returns null for unlisted HRESULTs, so the COM arm in Describe falls back to its generic
    /// sound-system phrase.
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
