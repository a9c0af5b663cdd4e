namespace Ralsavex.Core.Pipeline;

/// <summary>
/// The watchdog: if the queue makes no progress for too long while
/// there is work to do, that is treated as a hang (the recording stays queue.json-tracked
/// and recoverable) and the loop abandons it, recording a Failed state,
/// and MOVES ON rather than sitting dead forever.
///
/// A single per-stage timeout is not enough: long legitimate recordings legitimately spend
/// a long time in a stage, and a stage that is merely slow still reports measurable
/// progress (transcription reports TranscriptionProgress; model load, same
/// path). So the watchdog deliberately does NOT watch stages — it watches the only two
/// signals that cannot be faked by being slow:
///
///  - NO PROGRESS for <see cref="NoProgressLimit"/>: a hang stops producing progress events,
///    a slow stage keeps producing them. This is the hang detector.
///  - TOTAL elapsed against <see cref="DurationFactor"/> × recording duration, floored at
///    <see cref="MinimumBudget"/>: the long-recording bound, stated relative to the
///    recording duration actually being processed.
///
/// Kept separate from the timer, the actor and the loop so it is exercised in isolation,
/// exactly like <see cref="TranscriptRetryPolicy"/>.
/// </summary>
public sealed record ProcessingWatchdogPolicy(
    TimeSpan NoProgressLimit,
    double DurationFactor,
    TimeSpan MinimumBudget,
    TimeSpan CheckInterval)
{
    /// <summary>
    /// Defaults sized to the real pipeline. <see cref="NoProgressLimit"/> is large enough for
    /// slow model loads yet small enough that a process genuinely stuck mid-pipeline is
    /// abandoned well before a person notices. <see cref="DurationFactor"/> × <see cref="Channels"/>
    /// gives a 2-hour recording a 12h budget, a 6-hour recording a 36h one — long work is
    /// allowed, a genuine hang is not waited out forever.
    /// </summary>
    public static readonly ProcessingWatchdogPolicy Default = new(
        NoProgressLimit: TimeSpan.FromMinutes(15),
        DurationFactor: 3.0,
        MinimumBudget: TimeSpan.FromMinutes(30),
        CheckInterval: TimeSpan.FromSeconds(30));

    /// <summary>
    /// One WAV per channel. Transcription asks for BOTH channels on mic + system
    /// (<c>MultichannelTranscriptionPolicy</c>), so a recording is processed
    /// TWICE over — <see cref="Evaluate"/> compensates here rather than having every caller
    /// remember to.
    /// </summary>
    internal const int Channels = 2;

    /// <summary>
    /// A gap this much larger than ANY check-to-check gap the loop can actually produce in
    /// steady state is a sleep, not a stall. In steady state the watchdog's own sleep is
    /// exactly <see cref="CheckInterval"/> and the work between wakes is microseconds, so
    /// checks never gap by more than a fraction of a second — a minute is safely outside that.
    /// NOT a multiple of <see cref="CheckInterval"/>: that would tie the tolerance to a setting
    /// that may range from seconds to hours.
    /// </summary>
    internal static readonly TimeSpan SleepGapTolerance = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Total budget for recording of <paramref name="recordingDuration"/>: proportional to
    /// its length, floored at <see cref="MinimumBudget"/>. Charges <see cref="Channels"/>
    /// worth of work because that is what is actually being done — see the comment on
    /// <see cref="Channels"/>. Saturates rather than overflowing on an absurd duration:
    /// `TimeSpan` arithmetic throws past ~29M days, and a watchdog that dies on its own budget
    /// maths protects nothing.
    /// </summary>
    public TimeSpan TotalBudget(TimeSpan recordingDuration)
    {
        // The budget is capped at half of TimeSpan.MaxValue, and a negative duration counts as
        // zero. Example: 2 h × 2 channels × 3.0 = 12 h.
        var proportional = TimeSpan.FromTicks((long)Math.Min(
            TimeSpan.MaxValue.Ticks / 2d,
            Math.Max(0, recordingDuration.Ticks) * (double)Channels * DurationFactor));
        // A short recording gets the floor instead. Example: 1 min × 2 × 3.0 = 6 min, raised to
        // the 30 min minimum.
        return proportional < MinimumBudget ? MinimumBudget : proportional;
    }

    /// <summary>
    /// Of a check-to-check gap that is much LARGER than a normal check interval, how much of it
    /// was this watchdog genuinely inactive? A normal cycle sleeps exactly
    /// <see cref="CheckInterval"/>, and NO normal transition — finishing a job, starting the
    /// next, claiming the next — can gap a check by more than a fraction of a second. So a
    /// gap like that is a SLEEP, and per the policy's own contract ("the budget counts time
    /// the queue genuinely had work") it is subtracted — not counted as a stall.
    /// </summary>
    public TimeSpan SleptTime(TimeSpan sinceLastCheck)
        => sinceLastCheck <= CheckInterval + SleepGapTolerance
            ? TimeSpan.Zero
            : sinceLastCheck - CheckInterval;

    /// <summary>
    /// Null when the job may continue; otherwise the reason it has stalled.
    /// <paramref name="recordingDuration"/> is the recording's OWN length, so per-job work
    /// is budgeted to the recording actually being processed rather than a constant.
    /// <b>Time the queue has NO work stays out of these comparisons</b> — the caller passes
    /// <paramref name="startedAt"/> / <paramref name="lastProgressAt"/> already shifted past
    /// every such span, so minutes spent idle waiting for a recording to arrive are never
    /// charged to the recording the stall budget was sized for.
    /// </summary>
    public string? Evaluate(
        DateTimeOffset startedAt,
        DateTimeOffset lastProgressAt,
        TimeSpan recordingDuration,
        DateTimeOffset now)
    {
        var sinceProgress = now - lastProgressAt;
        // The no-progress check runs first, so a job that both stalled and ran over budget reports
        // the stall.
        if (sinceProgress >= NoProgressLimit)
            return $"no progress for {sinceProgress.TotalMinutes:F0} min";

        var elapsed = now - startedAt;
        var budget = TotalBudget(recordingDuration);
        if (elapsed >= budget)
            return $"running {elapsed.TotalMinutes:F0} min, " +
                   $"over the {budget.TotalMinutes:F0} min allowed for " +
                   $"{recordingDuration.TotalMinutes:F0} min of audio";

        return null;
    }
}
