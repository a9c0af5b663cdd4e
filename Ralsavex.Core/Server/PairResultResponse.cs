/*
 * Token and status the server returns for a pairing-result request.
 */
using System.Text.Json.Serialization;

namespace Ralsavex.Core.Server;

public sealed record PairResultResponse(
    [property: JsonPropertyName("device_token")]
    string DeviceToken,
    [property: JsonPropertyName("status")]
    string Status
);
