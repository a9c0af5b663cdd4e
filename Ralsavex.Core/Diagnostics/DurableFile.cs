/*
 * Writes text files durably and retries file operations that another process blocks.
 * ReplaceAllTextAsync writes path.tmp with WriteAllText and then moves it over path. Each of the
 * two steps is retried on its own through RetryWhileLockedAsync, which waits the next
 * LockedRetryDelays step after each lock failure.
 */
using System.Text;

namespace Ralsavex.Core.Diagnostics;

/// <summary>Durable config writes: tmp → flush-to-disk → atomic replace, retried across transient OS locks (AV/watcher).</summary>
public static class DurableFile
{
    private const int SharingViolation = -2147024864;
    private const int LockViolation = -2147024863;

    /// <summary>
    /// There are six waits totalling 2,550 ms, so an operation runs at most seven times before the
    /// last lock error propagates.
    /// </summary>
    internal static readonly TimeSpan[] LockedRetryDelays =
    [
        TimeSpan.FromMilliseconds(50), TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(200),
        TimeSpan.FromMilliseconds(400), TimeSpan.FromMilliseconds(800), TimeSpan.FromMilliseconds(1000),
    ];

    private static readonly Func<TimeSpan, CancellationToken, Task> DefaultDelay = Task.Delay;

    public static void WriteAllText(string path, string text)
    {
        // FileMode.Create truncates an existing file. FileShare.None makes concurrent opens fail
        // with a sharing violation, which the retry loop recognises.
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        // The text is encoded as UTF-8 without a byte order mark.
        var bytes = new UTF8Encoding(false).GetBytes(text);
        stream.Write(bytes, 0, bytes.Length);
        // Flushing to disk before the later move means the file that replaces the target already
        // holds all its bytes.
        stream.Flush(flushToDisk: true);
    }

    // Transient locks on the store file usually come from another process that holds the file open
    // (antivirus, indexer) - HRESULT 0x80070020 / 0x80070021 (share / lock violation), or
    // UnauthorizedAccessException. Either way, waiting and retrying outlasts the other process.
    public static Task ReplaceAllTextAsync(string path, string text, CancellationToken ct = default) =>
        ReplaceAllTextAsync(path, text, static (from, to) => File.Move(from, to, overwrite: true), DefaultDelay, ct);

    /// <summary>
    /// Callers supply the move and the delay, so this sequence can run with other implementations
    /// of either.
    /// </summary>
    internal static async Task ReplaceAllTextAsync(string path, string text, Action<string, string> move,
        Func<TimeSpan, CancellationToken, Task> delay, CancellationToken ct)
    {
        var tmp = path + ".tmp";
        await RetryWhileLockedAsync(() => WriteAllText(tmp, text), delay, ct).ConfigureAwait(false);
        await RetryWhileLockedAsync(() => move(tmp, path), delay, ct).ConfigureAwait(false);
    }

    public static Task DeleteAsync(string path, CancellationToken ct = default) =>
        RetryWhileLockedAsync(() => File.Delete(path), DefaultDelay, ct);

    /// <summary>
    /// Exceptions other than lock errors propagate on the first attempt. Cancellation surfaces
    /// through the delay call.
    /// </summary>
    internal static async Task RetryWhileLockedAsync(Action operation,
        Func<TimeSpan, CancellationToken, Task> delay, CancellationToken ct)
    {
        var attempt = 0;
        while (true)
        {
            try
            {
                operation();
                return;
            }
            catch (Exception ex) when (attempt < LockedRetryDelays.Length && IsLockedByAnotherProcess(ex))
            {
                await delay(LockedRetryDelays[attempt], ct).ConfigureAwait(false);
            }
            attempt++;
        }
    }

    /// <summary>
    /// Every UnauthorizedAccessException counts as a lock, so a lasting permission error is retried
    /// six times before it propagates.
    /// </summary>
    internal static bool IsLockedByAnotherProcess(Exception ex) =>
        ex is UnauthorizedAccessException ||
        (ex is IOException && ex.HResult is SharingViolation or LockViolation);
}
