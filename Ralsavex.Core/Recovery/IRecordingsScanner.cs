/*
 * Finds recordings an earlier run left unprocessed and puts them back on the processing queue.
 */
namespace Ralsavex.Core.Recovery;

public interface IRecordingsScanner
{
    /// <summary>Scans the recordings folder once; returns how many recordings were queued again.</summary>
    Task<int> ScanAsync(CancellationToken cancellationToken);
}
