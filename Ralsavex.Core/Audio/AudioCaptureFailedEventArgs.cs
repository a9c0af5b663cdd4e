/*
 * Event data for a capture that failed for good: the failure that broke a stream and the
 * failure that ended the attempt to bring it back.
 */
namespace Ralsavex.Core.Audio;

public sealed class AudioCaptureFailedEventArgs(Exception originalException, Exception recoveryException) : EventArgs
{
    /// <summary>What stopped the stream.</summary>
    public Exception OriginalException { get; } = originalException;

    /// <summary>Why the recovery gave up; the same as OriginalException when there was none.</summary>
    public Exception RecoveryException { get; } = recoveryException;
}
