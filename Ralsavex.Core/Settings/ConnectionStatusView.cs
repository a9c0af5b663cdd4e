/*
 * Turns the status feed, the pairing flags and the last poll time into the state, label, hint and
 * button text of the connection tab. StateOf picks one ConnectionState. Label and Hint then map
 * that state to text, and Hint also depends on how the device was paired.
 */
using System.Globalization;
using Ralsavex.Core.Onboarding;

namespace Ralsavex.Core.Settings;

/// <summary>
/// What the "Подключение" settings tab shows of the server connection, as pure rules so WPF paints
/// them and the tests decide them.
/// </summary>
public static class ConnectionStatusView
{
    // One pinned culture for the last-poll label, so it reads the same on every machine.
    private static readonly CultureInfo Russian = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>
    /// The checks run in a fixed precedence: an unreadable credential store beats a server demand
    /// to re-pair, which beats not being paired, and only a paired device reports the server
    /// status. For example, requiresPairing true with status Online still yields RequiresPairing.
    /// RequestFailed and Unreachable both map to Unreachable, and any other status maps to Unknown.
    /// </summary>
    public static ConnectionState StateOf(ServerStatus status, bool requiresPairing, bool isPaired,
        bool credentialUnavailable = false) =>
        credentialUnavailable ? ConnectionState.CredentialUnavailable :
        requiresPairing ? ConnectionState.RequiresPairing :
        !isPaired ? ConnectionState.NotPaired :
        status switch
        {
            ServerStatus.Online => ConnectionState.Online,
            ServerStatus.RequestFailed or ServerStatus.Unreachable => ConnectionState.Unreachable,
            _ => ConnectionState.Unknown,
        };

    /// <summary>
    /// RequiresPairing comes from the feed, so a feed that keeps the interface default never yields
    /// the RequiresPairing state.
    /// </summary>
    public static ConnectionState StateOf(IServerStatusFeed feed, bool isPaired,
        bool credentialUnavailable = false) =>
        StateOf(feed.Current, feed.RequiresPairing, isPaired, credentialUnavailable);

    public static string Label(ConnectionState state) => state switch
    {
        ConnectionState.CredentialUnavailable => "Хранилище привязки недоступно",
        ConnectionState.Online => "Подключено",
        ConnectionState.Unreachable => "Сервер недоступен",
        ConnectionState.RequiresPairing => "Требуется привязка",
        ConnectionState.NotPaired => "Устройство ещё не привязано",
        _ => "Ещё не проверено",
    };

    // The pairing hints name the code source per pairing method.
    public static string? Hint(ConnectionState state, PairingMethod method) => state switch
    {
        ConnectionState.CredentialUnavailable =>
            "Windows не даёт прочитать хранилище привязки. Привязка сохранена; попробуйте позже или обратитесь к администратору Windows.",
        ConnectionState.Unreachable =>
            "Сервер не отвечает — проверьте сеть или VPN. Если имя сервера не найдено, проверьте DNS или hosts.",
        ConnectionState.RequiresPairing =>
            RequiresPairingHint(method),
        ConnectionState.NotPaired =>
            NotPairedHint(method),
        _ => null,
    };

    public static string NotPairedHint(PairingMethod method) => method switch
    {
        PairingMethod.Manual => "Откройте мастер настройки и введите код привязки от администратора.",
        PairingMethod.Max => "Откройте мастер настройки и введите код из бота MAX.",
        _ => "Откройте мастер настройки и введите код привязки.",
    };

    /// <summary>
    /// The 30-day sentence always comes first, followed by the instruction for the pairing method.
    /// </summary>
    public static string RequiresPairingHint(PairingMethod method) =>
        "Привязка действует 30 дней без связи с сервером. " +
        (method switch
        {
            PairingMethod.Manual => "Сервер не принимает привязку этого устройства. Откройте мастер настройки и введите новый код привязки от администратора.",
            PairingMethod.Max => "Сервер не принимает привязку этого устройства. Откройте мастер настройки и введите новый код из бота MAX.",
            _ => "Сервер не принимает привязку этого устройства. Откройте мастер настройки и введите новый код привязки.",
        });

    /// <summary>
    /// The time is converted to the given zone before it is formatted on a 24-hour clock; for
    /// example, 09:05:03 UTC shown in a UTC+3 zone reads 12:05:03. A null time gives no line.
    /// </summary>
    public static string? LastPollText(DateTimeOffset? at, TimeZoneInfo zone) =>
        at is not { } moment
            ? null
            : $"Последний опрос: {TimeZoneInfo.ConvertTime(moment, zone).ToString("HH:mm:ss", Russian)}";

    /// <summary>
    /// This overload uses the machine's zone; the overload above lets callers fix the zone.
    /// </summary>
    public static string? LastPollText(DateTimeOffset? at) => LastPollText(at, TimeZoneInfo.Local);

    public static string CheckButton(bool checking) => checking ? "Проверка…" : "Проверить";
}
