/*
 * Maps the settings' engine keys to LocalEngine and back, and picks the engine that actually runs
 * a request. A missing or unknown key means the built-in GigaAM. Dictation only runs the local
 * sherpa-onnx engines (GigaAM, Parakeet), so a dictation key naming Whisper reads as GigaAM.
 * Choose keeps the preferred engine when it can run; otherwise it falls back to an engine that is
 * installed and returns the reason for the log.
 */
namespace Ralsavex.Core.Transcription;

/// <summary>Local engine choice: settings keys, Parakeet variants and the fallback rules.</summary>
public static class GigaAmEnginePolicy
{
    public const string GigaAmKey = "gigaam";
    public const string WhisperKey = "whisper";
    public const string ParakeetV3Key = "parakeet-v3";
    public const string ParakeetUltraKey = "parakeet-ultra";

    /// <summary>The meeting engine named by a settings key; GigaAM when the key is empty or unknown.</summary>
    public static LocalEngine PreferredFor(string? key) =>
        key?.Trim().ToLowerInvariant() switch
        {
            WhisperKey => LocalEngine.Whisper,
            ParakeetV3Key => LocalEngine.ParakeetV3,
            ParakeetUltraKey => LocalEngine.ParakeetUltra,
            _ => LocalEngine.GigaAm,
        };

    /// <summary>The dictation engine named by a settings key: GigaAM or a Parakeet variant.</summary>
    public static LocalEngine DictationPreferredFor(string? key) =>
        PreferredFor(key) is var engine && ParakeetVariantOf(engine) is not null ? engine : LocalEngine.GigaAm;

    public static string KeyOf(LocalEngine engine) => engine switch
    {
        LocalEngine.Whisper => WhisperKey,
        LocalEngine.ParakeetV3 => ParakeetV3Key,
        LocalEngine.ParakeetUltra => ParakeetUltraKey,
        _ => GigaAmKey,
    };

    /// <summary>The Parakeet tier of an engine, or null for GigaAM and Whisper.</summary>
    public static ParakeetVariant? ParakeetVariantOf(LocalEngine engine) => engine switch
    {
        LocalEngine.ParakeetV3 => ParakeetVariant.V3,
        LocalEngine.ParakeetUltra => ParakeetVariant.Ultra,
        _ => null,
    };

    public static LocalEngine EngineOf(ParakeetVariant variant) =>
        variant == ParakeetVariant.Ultra ? LocalEngine.ParakeetUltra : LocalEngine.ParakeetV3;

    /// <summary>
    /// The engine to run and, when it differs from the preference, why. GigaAM reads Russian only,
    /// so another language goes to Whisper when Whisper is installed. An engine whose model is
    /// missing gives way to one that is installed; with nothing installed the preference stays,
    /// and its own "model missing" error tells the user what to do.
    /// </summary>
    public static (LocalEngine Engine, string? Reason) Choose(
        LocalEngine preferred,
        string? language,
        bool gigaAmInstalled,
        bool whisperInstalled,
        Func<ParakeetVariant, bool>? parakeetInstalled = null)
    {
        var gigaAmFits = gigaAmInstalled && GigaAmTranscriber.SupportsLanguage(language);
        if (ParakeetVariantOf(preferred) is { } variant)
        {
            if (parakeetInstalled?.Invoke(variant) == true) return (preferred, null);
            var reason = $"{ParakeetModel.DisplayName(variant)} model is not installed";
            if (gigaAmFits) return (LocalEngine.GigaAm, reason);
            if (whisperInstalled) return (LocalEngine.Whisper, reason);
            return gigaAmInstalled ? (LocalEngine.GigaAm, reason) : (preferred, null);
        }

        if (preferred == LocalEngine.Whisper)
        {
            if (whisperInstalled || !gigaAmInstalled) return (LocalEngine.Whisper, null);
            return (LocalEngine.GigaAm, "no Whisper model is downloaded");
        }

        if (!GigaAmTranscriber.SupportsLanguage(language) && whisperInstalled)
            return (LocalEngine.Whisper, $"GigaAM is Russian-only, language '{language}' requested");
        if (!gigaAmInstalled && whisperInstalled)
            return (LocalEngine.Whisper, "GigaAM model is not available");
        return (LocalEngine.GigaAm, null);
    }
}
