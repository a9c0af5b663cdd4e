/*
 * The short sounds of dictation, behind an interface: the programs play system sounds, tests and
 * hosts without sound use the silent NoDictationCues.
 */
namespace Ralsavex.Core.Dictation;

/// <summary>Plays the dictation cues.</summary>
public interface IDictationCues
{
    void Play(DictationCue cue);
}

/// <summary>Cues that make no sound.</summary>
public sealed class NoDictationCues : IDictationCues
{
    public static readonly NoDictationCues Instance = new();

    private NoDictationCues() { }

    public void Play(DictationCue cue) { }
}

/// <summary>Hands recognized text to the window it was dictated for, or to the clipboard.</summary>
public interface IDictationTextDelivery
{
    /// <summary>Inserts <paramref name="text"/> into <paramref name="expected"/> when it still has
    /// the focus (checked through <paramref name="probe"/>), else copies it;
    /// <paramref name="keepOnClipboard"/> leaves the text on the clipboard after an insert too.</summary>
    DictationInsertResult Insert(string text, DictationTarget expected, IDictationTargetProbe probe, bool keepOnClipboard);
}
