/*
 * Process-wide flag for "a meeting is being recorded right now"; transcription reads it to run
 * on fewer threads while capture must not be starved.
 */
namespace Ralsavex.Core.Audio;

public static class RecordingWorkload
{
    private static int _recording;

    public static bool IsRecording
    {
        get => Volatile.Read(ref _recording) != 0;
        set => Volatile.Write(ref _recording, value ? 1 : 0);
    }
}
