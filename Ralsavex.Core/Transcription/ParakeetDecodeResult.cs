namespace Ralsavex.Core.Transcription;

/// <summary>One offline decode result: full text plus per-token timestamps and durations.</summary>
public sealed record ParakeetDecodeResult(
    string Text,
    IReadOnlyList<string> Tokens,
    IReadOnlyList<float> Timestamps,
    IReadOnlyList<float> Durations);
