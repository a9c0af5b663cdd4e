/*
 * Contract for a queue of transcript requests keyed by job id. Entries can be taken all at once by
 * dequeuing, or claimed for a drain and then settled one by one by acknowledging, requeuing with a
 * next attempt time, deferring until restart, or holding until a given time.
 */
using Ralsavex.Core.Server;

namespace Ralsavex.Core.Storage;

public interface IPendingTranscriptQueue
{
    Task EnqueueAsync(Guid jobId, TranscriptRequest request);
    // Stamps the transcription origin at enqueue time so the drain keeps
    // talking to the same server.
    Task EnqueueAsync(Guid jobId, TranscriptRequest request, string? serverUrl)
        => EnqueueAsync(jobId, request);
    Task<IReadOnlyList<PendingTranscriptEntry>> DequeueAllAsync(CancellationToken cancellationToken);
    Task RequeueAsync(PendingTranscriptEntry entry, CancellationToken cancellationToken);
    Task<int> CountAsync(CancellationToken cancellationToken);
    Task<IReadOnlyList<PendingTranscriptEntry>> ClaimForDrainAsync(CancellationToken cancellationToken);
    Task AckAsync(Guid jobId, CancellationToken cancellationToken);
    Task RequeueByIdAsync(Guid jobId, DateTimeOffset nextAttemptAt, CancellationToken cancellationToken);
    Task DeferUntilRestartAsync(Guid jobId, CancellationToken cancellationToken);
    Task HoldAsync(Guid jobId, DateTimeOffset until, CancellationToken cancellationToken);
    Task ResetInFlightAsync(CancellationToken cancellationToken);
}
