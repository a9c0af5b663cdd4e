using System.Text.Json.Serialization;

namespace Ralsavex.Core.Transcription;

/// <summary>
/// One transcript chunk on a fixed time axis, with the speaker label, the text and optional
/// recognition quality scores.
/// </summary>
public sealed record TranscriptSegment(
    [property: JsonPropertyName("start")] double Start,
    [property: JsonPropertyName("end")] double End,
    [property: JsonPropertyName("speaker")] string Speaker,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("noSpeechProb"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] float? NoSpeechProb = null,
    [property: JsonPropertyName("avgLogprob"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] float? AvgLogProb = null,
    [property: JsonPropertyName("compressionRatio"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] float? CompressionRatio = null);
