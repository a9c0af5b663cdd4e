/*
 * Holds the user's persisted settings as an immutable record that System.Text.Json reads and
 * writes under the camelCase keys in the attributes. Properties with initializers keep those
 * values whenever a key is missing from the stored JSON, so partial files load with the defaults
 * shown here, while bool properties without one fall back to false. The per-server dictionaries
 * stay null until something is cached, and several are keyed by normalized server origin. Keys the
 * record does not know land in UnknownFields and are written back on save.
 */
using System.Text.Json.Serialization;
using Ralsavex.Core.App;

namespace Ralsavex.Core.Storage;

/// <summary>Persisted app settings.</summary>
///
/// Unknown fields are preserved via UnknownFields so they survive a round-trip through this client.
public sealed record RalsavexSettings
{
    [JsonPropertyName("userName")]
    public string? UserName { get; init; }

    [JsonPropertyName("selectedMicrophoneId")]
    public string? SelectedMicrophoneId { get; init; }

    /// <summary>Global “start / end now” hotkey.</summary>
    [JsonPropertyName("hotkey")]
    public string Hotkey { get; init; } = "Ctrl+Alt+R";

    /// <summary>Global pause/resume hotkey.</summary>
    [JsonPropertyName("pauseHotkey")]
    public string PauseHotkey { get; init; } = "Ctrl+Alt+P";

    /// <summary>Transcription language.</summary>
    [JsonPropertyName("transcriptionLanguage")]
    public string TranscriptionLanguage { get; init; } = "ru";

    /// <summary>
    /// Pairs with AudioRetentionDays: both default to on (true, 30) when absent, and nothing here
    /// validates the day count, so zero or negative values load as stored.
    /// </summary>
    [JsonPropertyName("keepAudioAfterProcessing")]
    public bool KeepAudioAfterProcessing { get; init; } = true;

    [JsonPropertyName("audioRetentionDays")]
    public int AudioRetentionDays { get; init; } = 30;

    [JsonPropertyName("recordingsFolder")]
    public string? RecordingsFolder { get; init; }

    /// <summary>
    /// Defaults to true when the key is missing, as do the auto-record, auto-stop and per-service
    /// watch flags below; only a stored false turns one off.
    /// </summary>
    [JsonPropertyName("autoDetectMeetings")]
    public bool AutoDetectMeetings { get; init; } = true;

    [JsonPropertyName("autoRecordEnabled")]
    public bool AutoRecordEnabled { get; init; } = true;

    [JsonPropertyName("autoStopEnabled")]
    public bool AutoStopEnabled { get; init; } = true;

    [JsonPropertyName("watchZoom")]
    public bool WatchZoom { get; init; } = true;

    [JsonPropertyName("watchTelemost")]
    public bool WatchTelemost { get; init; } = true;

    [JsonPropertyName("watchMeet")]
    public bool WatchMeet { get; init; } = true;

    [JsonPropertyName("watchTeams")]
    public bool WatchTeams { get; init; } = true;

    [JsonPropertyName("watchDiscord")]
    public bool WatchDiscord { get; init; } = true;

    // Dictation. Absent ⇒ disabled.

    [JsonPropertyName("dictationEnabled")]
    public bool DictationEnabled { get; init; }

    /// <summary>
    /// Has no initializer, so like DictationEnabled it is false whenever the key is absent.
    /// </summary>
    [JsonPropertyName("dictationKeepsClipboard")]
    public bool DictationKeepsClipboard { get; init; }

    /// <summary>Dictation key; `rightAlt` by default.</summary>
    [JsonPropertyName("dictationKey")]
    public string DictationKey { get; init; } = "rightAlt";

    [JsonPropertyName("dictationHistoryEnabled")]
    public bool DictationHistoryEnabled { get; init; } = true;

    /// <summary>Dictation microphone policy; `builtInIfBluetooth` by default.</summary>
    [JsonPropertyName("dictationMicPolicy")]
    public string DictationMicPolicy { get; init; } = "builtInIfBluetooth";

    /// <summary>Server URL.</summary>
    [JsonPropertyName("serverUrl")]
    public string ServerUrl { get; init; } = AppConstants.DefaultServerUrl;

    /// <summary>Per-server MAX confirmation capability cache keyed by normalized origin.</summary>
    [JsonPropertyName("maxPairingByServer")]
    public IReadOnlyDictionary<string, bool>? MaxPairingByServer { get; init; }

    /// <summary>Per-server MAX bot link cache.</summary>
    [JsonPropertyName("maxBotLinkByServer")]
    public IReadOnlyDictionary<string, string>? MaxBotLinkByServer { get; init; }

    /// <summary>Per-server Telegram pairing capability cache.</summary>
    [JsonPropertyName("telegramPairingByServer")]
    public IReadOnlyDictionary<string, bool>? TelegramPairingByServer { get; init; }

    /// <summary>Per-server Telegram bot name cache.</summary>
    [JsonPropertyName("telegramBotByServer")]
    public IReadOnlyDictionary<string, string>? TelegramBotByServer { get; init; }

    /// <summary>Chosen Whisper model variant; null — the recommended one.</summary>
    [JsonPropertyName("whisperModelVariant")]
    public string? WhisperModelVariant { get; init; }

    /// <summary>Local recognition engine for meetings; null — the build's default.</summary>
    [JsonPropertyName("localRecognitionEngine")]
    public string? LocalRecognitionEngine { get; init; }

    /// <summary>Local recognition engine for dictation; null — the build's default.</summary>
    [JsonPropertyName("dictationRecognitionEngine")]
    public string? DictationRecognitionEngine { get; init; }

    /// <summary>Server ASR capability cache keyed by normalized server origin; absence is unknown.</summary>
    [JsonPropertyName("serverAsrByServer")]
    public IReadOnlyDictionary<string, bool>? ServerAsrByServer { get; init; }

    /// <summary>Per-server instance mode cache.</summary>
    [JsonPropertyName("instanceModeByServer")]
    public IReadOnlyDictionary<string, string>? InstanceModeByServer { get; init; }

    /// <summary>
    /// Stays null until a value is stored; no identifier is generated by this record.
    /// </summary>
    [JsonPropertyName("updateInstallId")]
    public string? UpdateInstallId { get; init; }

    [JsonPropertyName("updateAutoCheck")]
    public bool UpdateAutoCheck { get; init; } = true;

    [JsonPropertyName("autostartEnabled")]
    public bool AutostartEnabled { get; init; } = true;

    /// <summary>
    /// Unlike UpdateAutoCheck and AutostartEnabled, this and verbose logging are false when absent.
    /// </summary>
    [JsonPropertyName("silentUpdateInstall")]
    public bool SilentUpdateInstall { get; init; }

    [JsonPropertyName("enableVerboseLogging")]
    public bool EnableVerboseLogging { get; init; }

    [JsonPropertyName("sendCrashReports")]
    public bool SendCrashReports { get; init; } = true;

    /// <summary>Per-server diagnostics upload permission keyed by normalized server origin.</summary>
    [JsonPropertyName("diagnosticsEnabledByServer")]
    public IReadOnlyDictionary<string, bool>? DiagnosticsEnabledByServer { get; init; }

    [JsonPropertyName("lastNotificationPromptVersion")]
    public string? LastNotificationPromptVersion { get; init; }

    /// <summary>
    /// The serializer fills this with every JSON property matching none of the names above and
    /// emits them again when serializing; a with-expression copy shares the same dictionary
    /// instance.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? UnknownFields { get; init; }
}
