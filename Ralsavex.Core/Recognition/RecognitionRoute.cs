namespace Ralsavex.Core.Recognition;

/// <summary>Where an utterance is recognized.</summary>
public enum RecognitionRoute
{
    Server,
    Local,
    /// <summary>Nothing can recognize: no local model and no server recognition.</summary>
    Unavailable,

    LocalGigaAm = Local,
    Offline = Unavailable,
}
