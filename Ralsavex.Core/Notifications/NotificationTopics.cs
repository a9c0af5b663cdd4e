/*
 * Defines the string keys that toast producers and withdrawals must agree on: topics, cause
 * strings and prefixes, button action names and a few fixed captions. Causes take the form topic,
 * colon, detail. A prefix such as model:missing or prompt:call: therefore selects a subset of one
 * topic's toasts when withdrawing. CallPromptAppKey folds every call-prompt cause, including the
 * sleep variant, into one per-app key.
 */
namespace Ralsavex.Core.Notifications;

/// <summary>
/// Stable collapse keys and causes for toast producers.
/// </summary>
public static class NotificationTopics
{
    /// <summary>
    /// These values are stored as keys in the persisted shown-at maps, so changing one loses that
    /// key's throttle history.
    /// </summary>
    public const string Prompt = "prompt";
    public const string PromptExpired = "prompt-expired";
    public const string Recording = "recording";
    public const string Pairing = "pairing";
    public const string Setup = "setup";
    public const string Permissions = "permissions";
    public const string Model = "model";
    public const string Exit = "exit";
    public const string System = "system";
    public const string Orphan = "orphan";
    public const string DictationUnavailable = "dictation-unavailable";
    public const string DictationFailed = "dictation-failed";
    public const string Summary = "summary";
    public const string DictationGateWaiting = "dictation-engine-wait";
    public const string DictationLateResult = "dictation-late-result";
    public const string DictationBluetoothMicrophone = "dictation-bluetooth-microphone";
    public const string SettingsReset = "settings-reset";
    public const string ProcessingStuck = "processing-stuck";
    public const string OtherBuildRunning = "other-build-running";
    public const string DiskSpace = "disk-space";
    public const string MicSwitched = "mic-switched";
    public const string MicLost = "mic-lost";
    public const string MicSilent = "mic-silent";

    public const string SystemAudioLost = "system-audio-lost";
    /// <summary>
    /// Its value is system-audio-suspected, not a form of the constant's name, so a match on a
    /// literal built from the name would miss it.
    /// </summary>
    public const string OtherSideSilent = "system-audio-suspected";
    public const string CallEndedRecordingContinues = "call-ended-recording-continues";
    public const string RecordingResumedAfterSleep = "recording-resumed-sleep";

    /// <summary>
    /// Call-start prompt producers key their cause as prompt:call:&lt;app&gt;[:&lt;callId&gt;] — one toast
    /// per live call. Everything keyed that way maps back to the per-app key.
    /// </summary>
    public const string CallPromptCausePrefix = "prompt:call:";

    /// <summary>
    /// Call-start prompts raised after sleep; <see cref="CallPromptAppKey"/> maps them to the
    /// same per-app key as ordinary call prompts.
    /// </summary>
    public const string SleepCallPromptCausePrefix = "prompt:call:sleep:";

    /// <summary>
    /// Cause of the recording-started toast; withdrawn when the recording stops.
    /// </summary>
    public const string RecordingStartedCause = "recording:started";

    /// <summary>
    /// Cause of the missing-model toasts; withdrawn when a recording starts or the model
    /// becomes ready.
    /// </summary>
    public const string ModelMissingCause = "model:missing";

    /// <summary>Per-app key for a call-start prompt cause; null for any other cause.</summary>
    public static string? CallPromptAppKey(string? cause)
    {
        // Anything outside the call-prompt prefix, null included, has no per-app key.
        if (cause is null || !cause.StartsWith(CallPromptCausePrefix, StringComparison.Ordinal))
            return null;
        // The sleep prefix itself starts with the call-prompt prefix, so it is checked here to
        // skip its extra segment: both prompt:call:sleep:x:7 and prompt:call:x:7 leave x:7.
        var rest = cause.AsSpan(cause.StartsWith(SleepCallPromptCausePrefix, StringComparison.Ordinal)
            ? SleepCallPromptCausePrefix.Length
            : CallPromptCausePrefix.Length);
        // The app is the segment before the next colon, or all of the rest: x:7 gives x, so both
        // causes above map to prompt:call:x. A cause of prompt:call:sleep with no trailing colon
        // maps to prompt:call:sleep.
        var colon = rest.IndexOf(':');
        var app = colon < 0 ? rest : rest[..colon];
        // An empty app segment, as in prompt:call: or prompt:call:sleep:, gives null rather than a
        // bare prefix.
        return app.IsEmpty ? null : CallPromptCausePrefix + app.ToString();
    }

    /// <summary>
    /// Topic of a recording's results toast, keyed by the recording.
    /// </summary>
    public static string Result(string recordingKey) => $"result:{recordingKey}";

    /// <summary>
    /// Caption of the button that retries sending refused recordings.
    /// </summary>
    public const string RetryDeadLettersMenuText = "Повторить отправку";

    /// <summary>A transcript upload was refused by the server.</summary>
    public const string UploadRefusedTitle = "Ralsavex — сервер не принял запись";

    /// <summary>Topic = recording path + this.</summary>
    public const string RefusedCauseSuffix = ":refused";

    /// <summary>
    /// Topic = recording path + this: the recording will be processed on the server.
    /// </summary>
    public const string ServerAsrParkedCauseSuffix = ":server-asr-parked";

    /// <summary>Refuse-card button topic: retry sending.</summary>
    public const string RetrySend = "retry-send";

    /// <summary>
    /// Button topic that opens the user's own transcripts.
    /// </summary>
    public const string MyTranscripts = "my-transcripts";

    /// <summary>
    /// A server transcription job finished but its transcript could not be obtained.
    /// </summary>
    public const string ServerTranscriptFailed = "server-transcript-failed";
}
