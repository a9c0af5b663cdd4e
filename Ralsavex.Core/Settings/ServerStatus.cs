/*
 * The server status the poll worker reports and the state the connection tab derives from it.
 * Connected and Reachable are other names callers use for Online; Error (what a failed poll
 * sets) counts as Unreachable, and PairingRequired is another name for RequiresPairing.
 */
namespace Ralsavex.Core.Settings;

/// <summary>Состояние связи с сервером по последнему опросу.</summary>
public enum ServerStatus
{
    Unknown,
    Online,
    RequestFailed,
    Unreachable,
    Connected = Online,
    Reachable = Online,
    Error = Unreachable,
}

/// <summary>Что вкладка «Подключение» показывает о подключении.</summary>
public enum ConnectionState
{
    Unknown,
    Online,
    Unreachable,
    RequiresPairing,
    NotPaired,
    CredentialUnavailable,
    PairingRequired = RequiresPairing,
}
