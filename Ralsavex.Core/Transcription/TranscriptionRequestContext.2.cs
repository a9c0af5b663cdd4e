namespace Ralsavex.Core.Transcription;

/// <summary>Per-request priority, progress callbacks and engine override for a transcription run.</summary>
public sealed record TranscriptionRequestContext(
    TranscriptionPriority Priority = TranscriptionPriority.Meeting,
    Action? OnGateWaiting = null,
    Action? OnDecodeStarted = null,
    LocalEngine? ForceEngine = null);
