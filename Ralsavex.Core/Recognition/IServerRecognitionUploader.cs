/*
 * Defines a contract for uploading recognition jobs to a server and draining them; its default
 * members report nothing pending or adopted.
 */
using Ralsavex.Core.Pipeline;

namespace Ralsavex.Core.Recognition;

public interface IServerRecognitionUploader
{
    bool HasPending => false;

    int CountUnknownServerOrigin() => 0;

    int AdoptUnknownServerOrigin(string serverUrl) => 0;

    /// <summary>
    /// Delegates to the synchronous overload unless an implementer overrides it.
    /// </summary>
    Task<int> AdoptUnknownServerOriginAsync(string serverUrl, CancellationToken ct)
        => Task.FromResult(AdoptUnknownServerOrigin(serverUrl));

    Task ProcessAsync(ProcessingJob job, CancellationToken cancellationToken);
    Task DrainAsync(CancellationToken cancellationToken);
}
