/*
 * Describes one audio upload job as persisted JSON: its client job id, upload and raw paths for
 * the microphone and system tracks, its duration in seconds and its language. It also holds the
 * retry count and next attempt time, plus optional give-up, update, dead-letter, server and
 * ownership details.
 */
using System.Text.Json.Serialization;
using Ralsavex.Core.Audio;

namespace Ralsavex.Core.Recognition;

/// <summary>
/// Trailing parameters default to null, so JSON that omits those keys still deserializes and leaves
/// them unset.
/// </summary>
public sealed record AudioUploadState(
    [property: JsonPropertyName("client_job_id")] string ClientJobId,
    [property: JsonPropertyName("mic_upload_path")] string MicUploadPath,
    [property: JsonPropertyName("system_upload_path")] string SystemUploadPath,
    [property: JsonPropertyName("raw_mic_path")] string RawMicPath,
    [property: JsonPropertyName("raw_system_path")] string RawSystemPath,
    [property: JsonPropertyName("duration_seconds")] int DurationSeconds,
    [property: JsonPropertyName("language")] string Language,
    [property: JsonPropertyName("retry_count")] int RetryCount,
    [property: JsonPropertyName("next_attempt_utc")] DateTimeOffset NextAttemptUtc,
    [property: JsonPropertyName("given_up_utc")] DateTimeOffset? GivenUpUtc = null,
    [property: JsonPropertyName("updated_utc")] DateTimeOffset? UpdatedUtc = null,
    [property: JsonPropertyName("dead_lettered_utc")] DateTimeOffset? DeadLetteredUtc = null,
    [property: JsonPropertyName("dead_letter_reason")] string? DeadLetterReason = null,
    [property: JsonPropertyName("server_url")] string? ServerUrl = null,
    [property: JsonPropertyName("ownership_context")]
    CaptureOwnershipContext? OwnershipContext = null);
