/*
 * Stateless rules: the caller supplies the time since the last packet, the pause state and its own
 * count of restarts that produced no audio.
 */
namespace Ralsavex.Core.Audio;

/// <summary>
/// When a capture source counts as wedged: a microphone that has delivered no packet for five seconds while not paused.
/// </summary>
internal static class PacketStallPolicy
{
    public static readonly TimeSpan MicStallThreshold = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(1);

    /// <summary>
    /// With 2, a stalled microphone is restarted at counts 0 and 1, and no more once the count
    /// reaches 2.
    /// </summary>
    public const int MaxRestartsWithoutAudio = 2;

    /// <summary>The loopback is left alone — it goes quiet when nothing plays, and that is not a wedge.</summary>
    public static bool IsStalled(StreamKind kind, TimeSpan sinceLastPacket, bool paused)
        => kind == StreamKind.Microphone && !paused && sinceLastPacket >= MicStallThreshold;

    /// <summary>
    /// Bounded so that a genuinely absent microphone does not make the capture restart forever.
    /// </summary>
    public static bool ShouldRestart(int restartsWithoutAudio) => restartsWithoutAudio < MaxRestartsWithoutAudio;
}
