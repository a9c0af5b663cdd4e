/*
 * Keeps the transcript of a processed recording on disk beside its audio.
 */
using Ralsavex.Core.Models;

namespace Ralsavex.Core.Pipeline;

public interface ITranscriptPersistence
{
    /// <summary>Saves the transcript of <paramref name="job"/>; returns the file written.</summary>
    Task<string> SaveAsync(ProcessingJob job, Transcript transcript, CancellationToken cancellationToken);
}
