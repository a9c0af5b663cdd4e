/*
 * Body the client sends to pair this device with a code, describing the device, its user, the app
 * version and optionally an install ID.
 */
using System.Text.Json.Serialization;

namespace Ralsavex.Core.Server;

/// <summary>
/// Only PreviousDeviceName has its own rule to drop the key from the JSON when null.
/// </summary>
public sealed record PairRequest(
    [property: JsonPropertyName("code")]
    string Code,
    [property: JsonPropertyName("platform")]
    string Platform,
    [property: JsonPropertyName("device_name")]
    string DeviceName,
    [property: JsonPropertyName("user_name")]
    string UserName,
    [property: JsonPropertyName("app_version")]
    string AppVersion,
    [property: JsonPropertyName("install_id")]
    string? InstallId = null,
    [property: JsonPropertyName("previous_device_name"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? PreviousDeviceName = null
);
