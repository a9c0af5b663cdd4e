namespace Ralsavex.Core.Diagnostics;

/// <summary>
/// Static conduit so VM code can record server-correlatable errors without an IDiagnosticsReporter
/// constructor dependency in every ViewModel (tests must stay constructible). NO-OP until the host
/// attaches via <see cref="Attach"/>; safe to call anywhere, including before attach.
/// </summary>
public static class DiagnosticsEvents
{
    /// <summary>
    /// Read with Volatile and swapped with Interlocked, so callers on any thread see either the old
    /// reporter or the new one, never a torn value.
    /// </summary>
    private static IDiagnosticsReporter? _reporter; // single attached instance; last attach wins

    public static IDisposable Attach(IDiagnosticsReporter reporter)
    {
        Interlocked.Exchange(ref _reporter, reporter);
        // The handle detaches only the reporter it was created for.
        return new Attached(reporter);
    }

    private sealed class Attached(IDiagnosticsReporter reporter) : IDisposable
    {
        /// <summary>
        /// CompareExchange clears the slot only if this reporter is still attached, so disposing a
        /// stale handle never detaches a reporter that came later.
        /// </summary>
        public void Dispose() => Interlocked.CompareExchange(ref _reporter, null, reporter);
    }

    public static void RecordError(string code, Exception? error = null)
    {
        try
        {
            // If no reporter is attached the call does nothing, and any exception the reporter
            // throws is swallowed.
            Volatile.Read(ref _reporter)?.RecordError(code, error);
        }
        catch
        {
            // best-effort sink - never throw into callers
        }
    }

    /// <summary>Non-error operational counter; see <see cref="IDiagnosticsReporter.Increment"/>.</summary>
    public static void Increment(string counter, long amount = 1)
    {
        try
        {
            Volatile.Read(ref _reporter)?.Increment(counter, amount);
        }
        catch
        {
            // best-effort sink - never throw into callers
        }
    }
}
