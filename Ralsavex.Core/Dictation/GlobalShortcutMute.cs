/*
 * Mutes Ralsavex's own global shortcuts while the dictation key is being recorded or checked, so a
 * press meant for the recording does not start or pause a meeting. Mutes nest: the shortcuts stay
 * muted until the last handle is disposed; a handle disposed twice counts once.
 */
namespace Ralsavex.Core.Dictation;

/// <summary>A process-wide, counted mute of the global shortcuts.</summary>
public static class GlobalShortcutMute
{
    private static int _count;

    /// <summary>True while at least one mute is held.</summary>
    public static bool IsActive => Volatile.Read(ref _count) > 0;

    /// <summary>Mutes the shortcuts until the returned handle is disposed.</summary>
    public static IDisposable Begin()
    {
        Interlocked.Increment(ref _count);
        return new Handle();
    }

    private sealed class Handle : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0) Interlocked.Decrement(ref _count);
        }
    }
}
