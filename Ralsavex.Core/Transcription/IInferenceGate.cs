namespace Ralsavex.Core.Transcription;

/// <summary>
/// Single inference lane for a non-thread-safe native session. Every successful wait is matched by
/// exactly one <see cref="Release"/>.
/// </summary>
public interface IInferenceGate
{
    Task WaitAsync(CancellationToken cancellationToken);

    /// <param name="onWaiting">Raised once when the request has to queue behind a holder.</param>
    Task WaitAsync(TranscriptionPriority priority, Action? onWaiting, CancellationToken cancellationToken);

    void Release();
}
