/*
 * Defines the transcription exceptions for a GigaAM model that fails to load or has not been
 * downloaded; the latter always carries the fixed Text message.
 */
using Ralsavex.Core.Audio;
using Microsoft.Extensions.Logging;

namespace Ralsavex.Core.Transcription;

public sealed class GigaAmLoadException : TranscriptionException
{
    public GigaAmLoadException(string message) : base(message)
    {
    }

    public GigaAmLoadException(string message, Exception inner) : base(message, inner)
    {
    }
}

public sealed class GigaAmModelMissingException : TranscriptionException
{
    internal const string Text = "Модель GigaAM v3 не скачана. Скачайте её в Настройках → Модель.";

    public GigaAmModelMissingException() : base(Text)
    {
    }
}
