/*
 * Defines the transcript upload body: required segments, language and duration, plus optional
 * source, client job id and pause statistics; each segment carries its timing, speaker label and
 * recognition scores. The reply names the server's transcript id and its status.
 */
using System.Collections.Generic;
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

    /// <summary>
    /// Defaults to "ralsavex" unless the caller sets another value.
    /// </summary>
    [JsonPropertyName("source")]
    public string Source { get; init; } = "ralsavex";

    [JsonPropertyName("client_job_id")]
    public string? ClientJobId { get; init; }

    /// <summary>
    /// Both pause fields default to zero when not set, so an upload without pauses still sends 0
    /// for each.
    /// </summary>
    [JsonPropertyName("pause_count")]
    public int PauseCount { get; init; }

    [JsonPropertyName("paused_seconds")]
    public int PausedSeconds { get; init; }
}

/// <summary>
/// Segment keys use camelCase, unlike the snake_case keys of the enclosing request.
/// </summary>
public sealed record TranscriptSegmentPayload(
    [property: JsonPropertyName("start")] double Start,
    [property: JsonPropertyName("end")] double End,
    [property: JsonPropertyName("speaker")] string Speaker,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("noSpeechProb")] float? NoSpeechProb,
    [property: JsonPropertyName("avgLogprob")] float? AvgLogProb,
    [property: JsonPropertyName("compressionRatio")] float? CompressionRatio);

/// <summary>
/// Delivery reply giving the server's integer transcript id and its status string.
/// </summary>
public sealed record TranscriptResponse(
    [property: JsonPropertyName("transcript_id")] int TranscriptId,
    [property: JsonPropertyName("status")] string Status);
