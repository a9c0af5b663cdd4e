using System.Text.Encodings.Web;

namespace Ralsavex.Core.Storage;

/// <summary>
/// Shared JSON options for settings.json: indented and lenient with comments
/// and trailing commas in what it reads. The camelCase names come from the
/// JsonPropertyName of every settings property, so these options carry no
/// naming policy of their own. The serializer works by reflection: the source
/// generator would reset every key missing from the file to default instead of
/// the record's initial value.
/// </summary>
internal static class SettingsJson
{
    public static readonly System.Text.Json.JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        ReadCommentHandling = System.Text.Json.JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}

/// <summary>
/// Testable defaults for <see cref="JsonSettingsStore"/>: the settings path, the
/// debounce delay that coalesces rapid updates into one disk write, and the probe
/// that tells whether a local transcription model is on disk.
/// </summary>
public sealed class SettingsStoreOptions
{
    public string SettingsPath { get; set; } = RalsavexPaths.SettingsPath;
    /// <summary>
    /// Updates within 500 ms of each other are coalesced into one disk write; shutdown relies on
    /// FlushAsync to write any save still waiting.
    /// </summary>
    public TimeSpan DebounceDelay { get; set; } = TimeSpan.FromMilliseconds(500);

    /// <summary>Whether local transcription models are on disk.
    /// Default probes <see cref="RalsavexPaths.ModelsDir"/>; tests inject a stub.</summary>
    public Func<bool> WhisperModelOnDisk { get; set; } = ()
        => Ralsavex.Core.Transcription.WhisperModelManager.AnyOnDisk(RalsavexPaths.ModelsDir);
}
