/*
 * The stage a ProcessingJob is in; the main window and the queue window bind to it.
 */
namespace Ralsavex.Core.Pipeline;

public enum PipelineStage
{
    Idle,
    Queued,
    Merging,
    Transcribing,
    Diarizing,
    Uploading,
    /// <summary>The audio goes to the server, which recognises it.</summary>
    AwaitingBrowser,
    Canceling,
    /// <summary>The app's spelling of <see cref="Canceling"/>.</summary>
    Cancelling = Canceling,
    Cancelled,
    Completed,
    Failed,
}
