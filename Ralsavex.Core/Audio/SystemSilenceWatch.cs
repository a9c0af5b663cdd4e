/*
 * Microphone and system-audio levels may arrive from different threads and are recorded under one
 * lock. ShouldWarn combines the time since system audio was last audible with the speech heard
 * since then.
 */
namespace Ralsavex.Core.Audio;

/// <summary>
/// Warns once when the system-audio capture has been silent for a while although the microphone heard speech in
/// that time. Restart restarts its clocks.
/// </summary>
internal sealed class SystemSilenceWatch
{
    public static readonly TimeSpan SilenceThreshold = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan SpeechNeeded = TimeSpan.FromSeconds(60);

    // Microphone RMS at or above SpeechRms counts as speech; a system-audio peak at or above AudiblePeak counts as sound.
    internal const float SpeechRms = 0.02f;
    internal const float AudiblePeak = 0.003f;

    /// <summary>
    /// Starts at the start time, so the silence window runs from the beginning of recording.
    /// </summary>
    private TimeSpan _systemHeardAt;
    private long _speechTicks;
    private bool _reported;
    private readonly object _lock = new();

    public SystemSilenceWatch(TimeSpan startedAt) => _systemHeardAt = startedAt;

    public void ObserveMicrophone(float rms, TimeSpan duration)
    {
        if (rms < SpeechRms || duration <= TimeSpan.Zero) return;
        lock (_lock) _speechTicks += duration.Ticks;
    }

    public void ObserveSystem(TimeSpan now, float peak)
    {
        if (peak < AudiblePeak) return;
        lock (_lock)
        {
            _systemHeardAt = now;
            // Clearing speech here means only speech heard during the current silent stretch
            // counts.
            _speechTicks = 0;
        }
    }

    public void Restart(TimeSpan now)
    {
        lock (_lock)
        {
            _systemHeardAt = now;
            _speechTicks = 0;
        }
    }

    /// <summary>True once per run.</summary>
    public bool ShouldWarn(TimeSpan now)
    {
        lock (_lock)
        {
            if (_reported) return false;
            // Example: system audio last audible at 10 min, now 15 min, with 60 s of speech since
            // then, gives the warning.
            if (now - _systemHeardAt < SilenceThreshold) return false;
            if (_speechTicks < SpeechNeeded.Ticks) return false;
            _reported = true;
            return true;
        }
    }
}
