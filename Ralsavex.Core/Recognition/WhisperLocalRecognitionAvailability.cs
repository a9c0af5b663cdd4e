namespace Ralsavex.Core.Recognition;

using Transcription;

/// <summary>
/// Whether Whisper could run locally right now, for RecognitionRoutePolicy.
/// Existence of a downloaded model only.
/// </summary>
public sealed class WhisperLocalRecognitionAvailability : ILocalRecognitionAvailability
{
    private readonly IWhisperModelManager _models;

    public WhisperLocalRecognitionAvailability(IWhisperModelManager models)
    {
        _models = models;
    }

    /// <summary>
    /// A null list from the manager is treated as no models.
    /// </summary>
    public bool IsAvailable => (_models.ListAvailable() ?? Array.Empty<string>()).Any();
}
