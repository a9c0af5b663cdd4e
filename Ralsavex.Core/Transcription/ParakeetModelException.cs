namespace Ralsavex.Core.Transcription;

/// <summary>Parakeet engine selected but its model folder is incomplete.</summary>
public sealed class ParakeetModelMissingException : TranscriptionException
{
    /// <summary>
    /// The message names the variant and tells the user where in Settings to download the model.
    /// </summary>
    public ParakeetModelMissingException(ParakeetVariant variant)
        : base($"Сначала скачайте модель {ParakeetModel.DisplayName(variant)} в Настройках → Модель.")
    {
    }
}

/// <summary>Parakeet model files exist but the native binding refused them.</summary>
public sealed class ParakeetLoadException : TranscriptionException
{
    public ParakeetLoadException(string message) : base(message) { }
    public ParakeetLoadException(string message, Exception inner) : base(message, inner) { }
}
