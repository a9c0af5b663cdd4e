/*
 * How a capture generation records the other side of the call.
 */
namespace Ralsavex.Core.Audio;

public enum SystemCaptureMode
{
    /// <summary>No output device: the system track stays silent.</summary>
    None,
    /// <summary>Loopback of the default output only.</summary>
    DefaultOutput,
    /// <summary>Several active outputs (default, communications, others) mixed into one track.</summary>
    DefaultAndCommunicationsOutputs,
    /// <summary>Process loopback of everything the system plays, whatever the output.</summary>
    ProcessLoopback,
}
