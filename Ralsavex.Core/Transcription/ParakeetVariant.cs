namespace Ralsavex.Core.Transcription;

/// <summary>Parakeet model tier.</summary>
public enum ParakeetVariant
{
    V3,
    Ultra,
}
