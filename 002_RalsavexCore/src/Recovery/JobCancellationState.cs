/*
 * The answer of RecordingCancellation.CheckJob.
 */
namespace Ralsavex.Core.Recovery;

public enum JobCancellationState
{
    NotCancelled,
    Cancelled,
    /// <summary>Part of the recordings tree could not be read and the job's folder was not found.</summary>
    Unknown,
}
