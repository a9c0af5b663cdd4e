namespace Ralsavex.Core.Transcription;

/// <summary>Queue priority of a transcription request at the inference gates.</summary>
public enum TranscriptionPriority
{
    /// <summary>Push-to-talk dictation: served before queued meetings.</summary>
    Dictation,
    /// <summary>A recorded meeting.</summary>
    Meeting,

    /// <summary>The dictation controller's name for <see cref="Dictation"/>.</summary>
    Interactive = Dictation,
}
