/*
 * Body of a transcript upload, written by System.Text.Json with snake_case names; segments,
 * language and duration must be set when the object is created, and everything else is optional.
 */
using System.Text.Json.Serialization;

namespace Ralsavex.Core.Server;

public sealed record TranscriptRequest
{
    [JsonPropertyName("segments")]
    public required IReadOnlyList<TranscriptSegmentPayload> Segments { get; init; }

    [JsonPropertyName("language")]
    public required string Language { get; init; }

    [JsonPropertyName("duration_seconds")]
    public required int DurationSeconds { get; init; }

    [JsonPropertyName("source")]
    public string Source { get; init; } = "ralsavex";

    [JsonPropertyName("calendar_event")]
    public CalendarEventPayload? CalendarEvent { get; init; }

    [JsonPropertyName("client_job_id")]
    public string? ClientJobId { get; init; }

    [JsonPropertyName("pause_count")]
    public int PauseCount { get; init; }

    [JsonPropertyName("paused_seconds")]
    public int PausedSeconds { get; init; }
}
