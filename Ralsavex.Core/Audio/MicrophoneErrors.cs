/*
 * Two exception types for a failed microphone capture attempt, each able to keep the original
 * failure as its inner exception.
 */
using NAudio.CoreAudioApi;

namespace Ralsavex.Core.Audio;

/// <summary>
/// Microphone capture failures callers must be able to tell apart: a denied Microphone permission and an absent
/// microphone are different conditions for the same WASAPI capture attempt.
/// </summary>
public sealed class MicrophonePermissionDeniedException : Exception
{
    public MicrophonePermissionDeniedException(string message, Exception? inner = null) : base(message, inner)
    { }
}

public sealed class NoMicrophoneException : Exception
{
    /// <summary>
    /// Supplies a fixed user-facing message that points to the system's sound input settings.
    /// </summary>
    public NoMicrophoneException()
        : base("Микрофон не найден. Подключите микрофон или включите встроенный в Параметрах → Звук → Ввод.")
    { }

    public NoMicrophoneException(string message) : base(message)
    { }

    public NoMicrophoneException(string message, Exception inner) : base(message, inner)
    { }
}
