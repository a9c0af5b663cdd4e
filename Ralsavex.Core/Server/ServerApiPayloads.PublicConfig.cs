/*
 * Maps the server's public configuration JSON; every field is optional and stays null when the
 * server omits it.
 */
using System.Text.Json.Serialization;

namespace Ralsavex.Core.Server;

public sealed record PublicConfigResponse(
    [property: JsonPropertyName("instance_mode")] string? InstanceMode = null,
    [property: JsonPropertyName("max_pairing_enabled")] bool? MaxPairingEnabled = null,
    [property: JsonPropertyName("max_bot_link")] string? MaxBotLink = null);
