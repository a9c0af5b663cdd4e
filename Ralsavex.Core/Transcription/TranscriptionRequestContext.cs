namespace Ralsavex.Core.Transcription;

/// <summary>Per-request options for a transcription: queue priority and stage callbacks.</summary>
/// <param name="OnGateWaiting">
/// Raised once, synchronously, right after the request is queued behind holders and before it starts waiting, so a
/// caller with a user-visible stage can tell "waiting for previous request" from "batch running". It is never raised
/// when the lane was free right away, so a caller must restore whatever stage it set before asking for the lane.
/// Runs on the caller's thread; exceptions it throws are ignored.
/// </param>
public sealed record TranscriptionRequestContext(
    TranscriptionPriority Priority = TranscriptionPriority.Meeting,
    Action? OnGateWaiting = null,
    Action? OnDecodeStarted = null);
