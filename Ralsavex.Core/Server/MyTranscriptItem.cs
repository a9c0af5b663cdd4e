/*
 * Binds one of the user's transcripts from server JSON, each property to a snake_case key;
 * timestamps keep their UTC offset.
 */
using System.Text.Json.Serialization;

namespace Ralsavex.Core.Server;

/// <summary>
/// Duration and size are nullable, so a missing or null value reads as null rather than zero.
/// </summary>
public sealed record MyTranscriptItem(
    [property: JsonPropertyName("id")]
    int Id,
    [property: JsonPropertyName("title")]
    string Title,
    [property: JsonPropertyName("started_at")]
    DateTimeOffset StartedAt,
    [property: JsonPropertyName("created_at")]
    DateTimeOffset CreatedAt,
    [property: JsonPropertyName("updated_at")]
    DateTimeOffset UpdatedAt,
    [property: JsonPropertyName("duration_seconds")]
    double? DurationSeconds,
    [property: JsonPropertyName("status")]
    string Status,
    [property: JsonPropertyName("size")]
    long? Size
);
