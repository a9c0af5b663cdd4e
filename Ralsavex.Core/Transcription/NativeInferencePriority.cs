using System.ComponentModel;

namespace Ralsavex.Core.Transcription;

/// <summary>
/// Steps one CPU-decoding thread down while a consultation is being recorded, and back up once
/// it stops, so decoding does not starve the capture.
///
/// Because the drop rides on WHICHEVER thread asks, calling it from the pool's common threads
/// would step an unrelated worker down. Ordinary managed threads only therefore, and only the
/// thread that was lowered is restored.
/// </summary>
internal sealed class NativeInferencePriority
{
    /// <summary>
    /// Must be called from the decoding thread itself; calls from pool threads and from a different
    /// thread while lowered are ignored.
    /// </summary>
    public void Update(bool recording)
    {
        var thread = Thread.CurrentThread;
        // && binds tighter than ||: return on any pool thread, or on another thread once one is
        // lowered.
        if (thread.IsThreadPoolThread || _lowered && thread.ManagedThreadId != _threadId) return;
        try
        {
            if (recording && !_lowered)
            {
                // The priority before lowering is saved so restoring returns the thread to where
                // it was, not to Normal.
                _original = thread.Priority;
                thread.Priority = ThreadPriority.BelowNormal;
                _threadId = thread.ManagedThreadId;
                _lowered = true;
            }
            else if (!recording && _lowered)
            {
                // Restores only the saved thread, since the guard at the top blocks every other
                // one.
                thread.Priority = _original;
                _lowered = false;
            }
        }
        catch (Exception ex) when (ex is ThreadStateException or UnauthorizedAccessException
                                   or Win32Exception or PlatformNotSupportedException)
        {
            // The decoder keeps running at its current priority.
        }
    }

    /// <summary>
    /// Plain fields with no lock: the state is meant to be touched only from the one decoding
    /// thread.
    /// </summary>
    private bool _lowered;
    private ThreadPriority _original;
    private int _threadId;
}
