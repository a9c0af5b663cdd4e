/*
 * The answer of RecordingCancellation.CheckJob.
 */
namespace Ralsavex.Core.Recovery;

public enum JobCancellationState
{
    NotCancelled,
    Cancelled,
    /// <summary>
    /// A folder of the recordings tree could not be read, or a marker could not be read and the
    /// job's folder was not found.
    /// </summary>
    Unknown,
}
