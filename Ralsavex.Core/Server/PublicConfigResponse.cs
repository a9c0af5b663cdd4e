/*
 * Holds the server's public settings as System.Text.Json reads them; only the bot username is
 * required, and the pairing flags, instance mode and bot link stay null when omitted.
 */
using System.Text.Json.Serialization;

namespace Ralsavex.Core.Server;

public sealed record PublicConfigResponse(
    [property: JsonPropertyName("bot_username")] string BotUsername,
    [property: JsonPropertyName("telegram_pairing_enabled")] bool? TelegramPairingEnabled = null,
    [property: JsonPropertyName("instance_mode")] string? InstanceMode = null,
    [property: JsonPropertyName("max_pairing_enabled")] bool? MaxPairingEnabled = null,
    [property: JsonPropertyName("max_bot_link")] string? MaxBotLink = null);
