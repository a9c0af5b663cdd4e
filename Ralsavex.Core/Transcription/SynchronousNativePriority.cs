/*
 * Scope that drops the creating thread to BelowNormal while recording is true. It restores the
 * priority captured at construction when recording turns false or on Dispose. Every call must come
 * from the creating thread.
 */
using System.ComponentModel;
using System.Security;

namespace Ralsavex.Core.Transcription;

/// <summary>
/// Lowers the creating thread's priority while a recording is running and restores the original priority afterwards.
/// The scope must be used on the thread that created it.
/// </summary>
internal sealed class SynchronousNativePriority : IDisposable
{
    private readonly Thread _thread = Thread.CurrentThread;
    private readonly ThreadPriority _original = Thread.CurrentThread.Priority;
    private bool _lowered;

    public void Update(bool recording)
    {
        if (_thread.ManagedThreadId != Thread.CurrentThread.ManagedThreadId)
        {
            throw new InvalidOperationException("Native priority scope changed threads.");
        }
        // Repeating the current flag does nothing: Update(true) twice lowers once, and
        // Update(false) before any lowering changes nothing.
        if (recording == _lowered)
        {
            return;
        }
        try
        {
            _thread.Priority = recording ? ThreadPriority.BelowNormal : _original;
            // _lowered changes only when the assignment succeeds, so a rejected change is retried
            // on the next call with the same flag.
            _lowered = recording;
        }
        catch (Exception ex) when (ex is ThreadStateException or UnauthorizedAccessException
            or Win32Exception or PlatformNotSupportedException or SecurityException)
        {
            // The scheduler may reject a priority change; inference continues without the optional protection.
        }
    }

    /// <summary>
    /// Disposing from another thread throws, because Dispose goes through the same thread check.
    /// </summary>
    public void Dispose() => Update(false);
}
