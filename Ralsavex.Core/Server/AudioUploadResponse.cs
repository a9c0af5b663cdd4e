/*
 * Upload reply giving the server's integer transcript id and its status string.
 */
using System.Text.Json.Serialization;

namespace Ralsavex.Core.Server;

public sealed record AudioUploadResponse(
    [property: JsonPropertyName("transcript_id")] int TranscriptId,
    [property: JsonPropertyName("status")] string Status);
