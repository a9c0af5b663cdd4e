/*
 * Plays the dictation cues as Windows system sounds (the sound scheme's aliases, asynchronously,
 * never the default beep in their place). Nothing is played off Windows, and a sound that fails
 * is only logged: a cue must never disturb the dictation.
 */
using System.Runtime.InteropServices;

namespace Ralsavex.Core.Dictation;

/// <summary>Dictation cues through the Windows sound scheme.</summary>
public sealed class SystemDictationCues : IDictationCues
{
    private const uint SndAsync = 0x0001;
    private const uint SndNoDefault = 0x0002;
    private const uint SndAlias = 0x00010000;

    [DllImport("winmm.dll", EntryPoint = "PlaySoundW", CharSet = CharSet.Unicode)]
    private static extern bool PlaySound(string? sound, nint module, uint flags);

    public void Play(DictationCue cue)
    {
        if (!OperatingSystem.IsWindows()) return;
        var alias = cue switch
        {
            DictationCue.ClipStarted => "DeviceConnect",
            DictationCue.LongSessionStarted => "SystemNotification",
            DictationCue.Error => "SystemHand",
            DictationCue.Empty => "SystemExclamation",
            DictationCue.Cancelled => "DeviceDisconnect",
            DictationCue.Inserted => "SystemAsterisk",
            _ => null,
        };
        if (alias is null) return;
        try { PlaySound(alias, 0, SndAlias | SndAsync | SndNoDefault); }
        catch (Exception ex) { Serilog.Log.Debug(ex, "Dictation: cue {Cue} could not be played", cue); }
    }
}
