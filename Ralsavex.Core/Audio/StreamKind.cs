/*
 * Which of the two capture streams a failure, a restart or a recovery budget concerns.
 */
namespace Ralsavex.Core.Audio;

public enum StreamKind
{
    Mic,
    System,
    /// <summary>PacketStallPolicy's name for <see cref="Mic"/>.</summary>
    Microphone = Mic,
}
