/*
 * Server's answer to pairing: the device access token, a status and a warning string.
 */
using System.Text.Json.Serialization;

namespace Ralsavex.Core.Server;

public sealed record PairResponse(
    [property: JsonPropertyName("device_token")]
    string DeviceToken,
    [property: JsonPropertyName("status")]
    string Status,
    [property: JsonPropertyName("warning")]
    string Warning
);
