namespace Ralsavex.Core.Recognition;

using Transcription;

/// <summary>
/// Название работающего движка одной строкой для надписи в настройках. При
/// распознавании на сервере локальная модель не участвует, поэтому показывается
/// сервер, а не выбранная локальная модель.
/// </summary>
public static class ActiveEngineText
{
    public const string ServerLabel = "распознавание на сервере";
    public const string UnavailableLabel = "нечем распознавать";

    /// <summary>
    /// whisperVariant only affects the Whisper label; GigaAM and Parakeet engines ignore it.
    /// </summary>
    public static string For(RecognitionRoute route, LocalEngine engine, string whisperVariant)
    {
        return route switch
        {
            RecognitionRoute.Server => ServerLabel,
            RecognitionRoute.Unavailable => UnavailableLabel,
            _ => engine == LocalEngine.GigaAm
                ? "GigaAM v3"
                : GigaAmEnginePolicy.ParakeetVariantOf(engine) is { } parakeet
                    ? ParakeetModel.DisplayName(parakeet)
                    : string.IsNullOrWhiteSpace(whisperVariant)
                        ? "Whisper"
                        : $"Whisper {whisperVariant}",
        };
    }
}
