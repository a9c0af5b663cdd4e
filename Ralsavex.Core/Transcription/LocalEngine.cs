namespace Ralsavex.Core.Transcription;

/// <summary>Local recognition engine that runs on this computer.</summary>
public enum LocalEngine
{
    /// <summary>GigaAM v3 (Russian), sherpa-onnx transducer.</summary>
    GigaAm,
    Whisper,
    /// <summary>Parakeet v3 (25 languages).</summary>
    ParakeetV3,
    /// <summary>Parakeet Ultra: the more accurate Parakeet tier.</summary>
    ParakeetUltra,

    /// <summary>Mini's name for <see cref="GigaAm"/>.</summary>
    GigaAmV3Onnx = GigaAm,
    /// <summary>Mini's name for <see cref="ParakeetUltra"/> ("точнее v3").</summary>
    Parakeet3 = ParakeetUltra,
}
