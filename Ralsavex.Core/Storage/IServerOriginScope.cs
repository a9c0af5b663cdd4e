/*
 * Contract for tracking which server stored work belongs to, including a legacy URL that applies
 * to files older than a cutoff.
 */
namespace Ralsavex.Core.Storage;

public interface IServerOriginScope
{
    string? LegacyServerUrl { get; }
    DateTimeOffset? LegacyFilesBeforeUtc { get; }
    Task InitializeServerScopeAsync(string? serverUrl, CancellationToken cancellationToken);
    Task<int> CountHeldForOtherServersAsync(CancellationToken cancellationToken);
    Task<int> CountUnknownServerOriginAsync(CancellationToken cancellationToken);
    Task<int> AdoptUnknownServerOriginAsync(CancellationToken cancellationToken);
    Task<int> AdoptUnknownServerOriginAsync(string serverUrl, CancellationToken cancellationToken);

    /// <summary>
    /// Returns LegacyServerUrl for an existing file last written at or before the cutoff, e.g.
    /// cutoff 12:00 and write 11:59 gives the legacy URL; no cutoff, a missing or newer file, or an
    /// IO or access error gives null.
    /// </summary>
    string? LegacyOriginForFile(string path)
    {
        try
        {
            if (LegacyFilesBeforeUtc is { } boundary && File.Exists(path)
                && File.GetLastWriteTimeUtc(path) <= boundary.UtcDateTime)
                return LegacyServerUrl;
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
