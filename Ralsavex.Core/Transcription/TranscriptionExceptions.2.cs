/*
 * Defines the transcription exception hierarchy: a base TranscriptionException with a message and
 * an optional inner exception, plus subclasses for a missing model, a failed download, wrong audio
 * format and a native runtime that cannot start. The missing-model and hardware exceptions build
 * their user-facing Russian messages themselves, while the download and format exceptions take the
 * message from the caller.
 */
using System;

namespace Ralsavex.Core.Transcription;

public class TranscriptionException : Exception
{
    public TranscriptionException(string message) : base(message)
    {
    }

    public TranscriptionException(string message, Exception inner) : base(message, inner)
    {
    }
}

public sealed class ModelNotAvailableException : TranscriptionException
{
    /// <summary>
    /// The variant name that was passed in; it is also embedded in the message.
    /// </summary>
    public string Variant { get; }

    public ModelNotAvailableException(string variant)
        : base("Модель распознавания " + variant + " не скачана")
    {
        Variant = variant;
    }
}

public sealed class ModelDownloadException : TranscriptionException
{
    public ModelDownloadException(string message) : base(message)
    {
    }

    public ModelDownloadException(string message, Exception inner) : base(message, inner)
    {
    }
}

public sealed class AudioFormatException : TranscriptionException
{
    public AudioFormatException(string message) : base(message)
    {
    }
}

/// <summary>A native recognition runtime could not start on this CPU.</summary>
public sealed class HardwareIncompatibleException : TranscriptionException
{
    /// <summary>The user-facing message.</summary>
    public const string UserMessage =
        "Не удалось запустить распознавание на этом процессоре. Переустановите Ralsavex; "
        + "если не поможет — процессор может не поддерживать AVX2.";

    /// <summary>
    /// The message is always UserMessage. The native failure is kept as the inner exception, and
    /// runtimeName records which runtime failed.
    /// </summary>
    public HardwareIncompatibleException(string runtimeName, Exception inner)
        : base(UserMessage, inner)
    {
        RuntimeName = runtimeName;
    }

    /// <summary>Name of the native runtime that failed to start.</summary>
    public string RuntimeName { get; }
}
