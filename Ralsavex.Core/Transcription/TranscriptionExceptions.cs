/*
 * Transcription error types. An audio-format variant carries only a message. A hardware variant
 * always shows the fixed UserMessage and keeps the runtime name and the underlying exception.
 */
namespace Ralsavex.Core.Transcription;

public class TranscriptionException : Exception
{
    public TranscriptionException(string message) : base(message) { }

    public TranscriptionException(string message, Exception inner) : base(message, inner) { }
}

public sealed class AudioFormatException(string message) : TranscriptionException(message);

public sealed class HardwareIncompatibleException(string runtimeName, Exception inner) : TranscriptionException(UserMessage, inner)
{
    public const string UserMessage =
        "Не удалось запустить распознавание на этом процессоре. Переустановите Ralsavex; если не поможет — процессор может не поддерживать AVX2.";

    public string RuntimeName { get; } = runtimeName;
}
