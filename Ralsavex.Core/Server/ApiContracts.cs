/*
 * Immutable records that System.Text.Json binds to the server's snake_case JSON keys for pairing
 * and poll replies.
 */
using System.Text.Json.Serialization;

namespace Ralsavex.Core.Server;

public sealed record PairResultResponse(
    [property: JsonPropertyName("device_token")] string? DeviceToken,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("replacement_install_id")] string? ReplacementInstallId = null);

/// <summary>
/// When a key is absent, deserialization uses the parameter defaults: null for server ASR, true for
/// diagnostics.
/// </summary>
public sealed record PollResponse(
    [property: JsonPropertyName("tasks")] IReadOnlyList<PollTask> Tasks,
    [property: JsonPropertyName("calendar_events")] IReadOnlyList<PollCalendarEvent> CalendarEvents,
    [property: JsonPropertyName("config_version")] int ConfigVersion,
    [property: JsonPropertyName("server_asr_enabled")] bool? ServerAsrEnabled = null,
    [property: JsonPropertyName("diagnostics_enabled")] bool DiagnosticsEnabled = true);
