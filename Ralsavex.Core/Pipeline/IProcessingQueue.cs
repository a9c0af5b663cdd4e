/*
 * Contract for the background job queue: producers enqueue jobs, and observers read snapshots and
 * counts and react to the change events.
 */
using System.Collections.Generic;

namespace Ralsavex.Core.Pipeline;

/// <summary>
/// Processing queue. Implementations must be observable so the tray and dashboard
/// can show progress without polling.
/// </summary>
public interface IProcessingQueue
{
    void Enqueue(ProcessingJob job);
    /// <summary>Cancel a backlogged job. A job already current is cancelled by its owner, not here.</summary>
    bool Cancel(Guid jobId) => false;
    IReadOnlyList<ProcessingJob> Snapshot();

    ProcessingJob? CurrentJob { get; }
    /// <summary>
    /// HasActiveWork is derived from this and CurrentJob, so zero pending jobs with one still
    /// running counts as active.
    /// </summary>
    int PendingCount { get; }

    /// <summary>True while any work is queued or running.</summary>
    bool HasActiveWork => PendingCount > 0 || CurrentJob is not null;

    event System.EventHandler? QueueChanged;
    event System.EventHandler<int>? PendingCountChanged;
    event System.EventHandler<ProcessingJob?>? CurrentJobChanged;
}
