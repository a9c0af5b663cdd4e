/*
 * Contracts of the local storage: the delivery ledger the transcript queue keeps beside its rows,
 * the journal of recording files this install produced, the move of the recordings folder and the
 * free-space probe of its volume.
 */
namespace Ralsavex.Core.Storage;

/// <summary>Where a queued transcript job stands.</summary>
public enum TranscriptJobState
{
    Unknown,
    Pending,
    DeadLetter,
    Delivered,
}

/// <summary>
/// Журнал доставки расшифровок: доставленные задания, отвергнутые сервером («мёртвые письма»)
/// и их повторная отправка.
/// </summary>
public interface ITranscriptDeliveryLedger
{
    /// <summary>Raised after rows enter or leave the dead letters.</summary>
    event EventHandler? DeadLettersChanged;

    Task MarkDeliveredAsync(Guid jobId, int transcriptId, CancellationToken cancellationToken);

    Task MarkDeliveredAsync(Guid jobId, int transcriptId, string? serverUrl, CancellationToken cancellationToken);

    /// <summary>Moves the job to the dead letters with the server's status and reason; false when
    /// the job is no longer queued.</summary>
    Task<bool> MoveToDeadLettersAsync(Guid jobId, int? httpStatus, string reason, CancellationToken cancellationToken);

    Task<int> CountDeadLettersAsync(CancellationToken cancellationToken);

    /// <summary>Puts the dead letters back into the queue; returns how many were moved.</summary>
    Task<int> RetryDeadLettersAsync(CancellationToken cancellationToken);

    Task<TranscriptJobLookup> LookupAsync(Guid jobId, CancellationToken cancellationToken);

    /// <summary>Since when deliveries are recorded; null when unknown.</summary>
    Task<DateTimeOffset?> DeliveryTrackingSinceAsync(CancellationToken cancellationToken);
}

/// <summary>Журнал файлов записей, созданных этой установкой.</summary>
public interface IRecordingsOwnershipStore
{
    Task TrackAsync(string root, string relativePath, string kind, RecordingFileOwner owner, CancellationToken ct);

    Task<IReadOnlyList<OwnedRecordingFile>> EnumerateOwnedAsync(string root, string profilePrefix, CancellationToken ct);
}

/// <summary>Перенос папки записей в другое место.</summary>
public interface IRecordingsRelocationService
{
    Task<RecordingsRelocationResult> RelocateAsync(string destinationRoot, CancellationToken ct = default);

    /// <summary>Finishes or rolls back a move a crash interrupted.</summary>
    Task RecoverAsync(CancellationToken ct);
}

/// <summary>Свободное место на томе папки записей; null — неизвестно.</summary>
public interface IFreeSpaceProbe
{
    long? AvailableBytes();
}
