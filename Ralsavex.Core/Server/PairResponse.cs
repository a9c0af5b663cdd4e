/*
 * Server's answer to pairing: the device access token, a status and a warning string, the install
 * id the server took the request under, and the MAX pairing flags it currently offers.
 */
using System.Text.Json.Serialization;

namespace Ralsavex.Core.Server;

public sealed record PairResponse(
    [property: JsonPropertyName("device_token")]
    string? DeviceToken,
    [property: JsonPropertyName("status")]
    string Status,
    [property: JsonPropertyName("warning")]
    string? Warning,
    [property: JsonPropertyName("install_id")]
    string? InstallId = null,
    [property: JsonPropertyName("replacement_accepted")]
    bool ReplacementAccepted = false,
    [property: JsonPropertyName("max_pairing_enabled")]
    bool? MaxPairingEnabled = null,
    [property: JsonPropertyName("max_bot_link")]
    string? MaxBotLink = null
);

/// <summary>The pairing status values the server sends.</summary>
public static class PairStatuses
{
    public const string Paired = "paired";
    public const string Pending = "pending";
}
