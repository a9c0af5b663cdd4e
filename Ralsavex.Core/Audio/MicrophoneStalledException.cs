/*
 * Exception that keeps the length of the microphone's silence next to its message.
 */
namespace Ralsavex.Core.Audio;

/// <summary>
/// The microphone stopped delivering audio while recording.
/// </summary>
public sealed class MicrophoneStalledException : Exception
{
    /// <summary>
    /// The message rounds to whole seconds, so 5.4 s shows as 5 s.
    /// </summary>
    public MicrophoneStalledException(TimeSpan silentFor)
        : base($"The microphone delivered no audio for {silentFor.TotalSeconds:0} s") => SilentFor = silentFor;

    public TimeSpan SilentFor { get; }
}
