/*
 * Captures the creating thread and its priority at construction. Update sets BelowNormal while
 * recording and restores the captured priority otherwise, and Dispose restores it. Calls from any
 * other thread throw.
 */
namespace Ralsavex.Core.Transcription;

/// <summary>Lowers the creating thread's priority while recording and restores it on dispose.</summary>
internal sealed class SynchronousNativePriority : IDisposable
{
    private readonly Thread _thread = Thread.CurrentThread;
    private readonly ThreadPriority _original = Thread.CurrentThread.Priority;
    private bool _lowered;

    public void Update(bool recording)
    {
        if (_thread.ManagedThreadId != Thread.CurrentThread.ManagedThreadId)
            throw new InvalidOperationException("Native priority scope changed threads.");
        // No-op when the requested state already matches. If the priority cannot be changed, the
        // error is swallowed and _lowered keeps its old value.
        if (recording == _lowered) return;
        try
        {
            _thread.Priority = recording ? ThreadPriority.BelowNormal : _original;
            _lowered = recording;
        }
        catch (Exception ex) when (
            ex is ThreadStateException or UnauthorizedAccessException or
            System.ComponentModel.Win32Exception or PlatformNotSupportedException or System.Security.SecurityException)
        { }
    }

    public void Dispose() => Update(false);
}
