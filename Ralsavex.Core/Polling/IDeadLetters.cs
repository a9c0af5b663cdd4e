namespace Ralsavex.Core.Polling;

/// <summary>Everything that gave up on delivery, counted over all sources, with one "retry send" for all.</summary>
public interface IDeadLetters
{
    int Count { get; }

    event EventHandler? Changed;

    Task RetryAllAsync(CancellationToken cancellationToken);
}

/// <summary>One kind of dead letter (refused transcripts, parked audio uploads).</summary>
public interface IDeadLetterSource
{
    int Count { get; }

    event EventHandler? Changed;

    /// <summary>Recounts from storage.</summary>
    Task RefreshAsync(CancellationToken cancellationToken);

    /// <summary>Puts every dead letter back into its queue and returns how many were moved.</summary>
    Task<int> RetryAllAsync(CancellationToken cancellationToken);
}

/// <summary>Whether an upload is running right now; each upload holds a lease from <see cref="Enter"/>.</summary>
public interface IUploadActivity
{
    bool IsUploading { get; }

    event EventHandler? Changed;

    IDisposable Enter();
}
