namespace Ralsavex.Core.Transcription;

/// <summary>
/// Picks which whisper model to use without ever causing an extra download: the user's preferred variant
/// only applies if that model is actually on disk — otherwise the first catalog variant that IS available applies.
///
/// <see cref="GetCpuFallbackVariant"/> is a separate concern: when GPU inference isn't expected, large-v3 is
/// downgraded to the strongest lighter model available on disk.
/// </summary>
public sealed class WhisperModelRecommender
{
    private readonly IWhisperModelManager _models;
    private readonly Storage.ISettingsStore _settings;

    public WhisperModelRecommender(IWhisperModelManager models, Storage.ISettingsStore settings)
    {
        _models = models;
        _settings = settings;
    }

    public string GetRecommendedVariant() =>
        ResolveDownloadedVariant(
            _settings.Current.WhisperModelVariant,
            _models.IsAvailable,
            _models.ListAvailable());

    /// <summary>
    /// <see cref="GetRecommendedVariant"/> with the same CPU downgrade already
    /// applied, so what the UI names and what actually gets loaded can't drift.
    /// </summary>
    public string GetEffectiveVariant() =>
        GetCpuFallbackVariant(GetRecommendedVariant());

    /// <summary>
    /// Static form of <see cref="GetEffectiveVariant"/>: settings preference if on disk,
    /// else the first available variant, then the CPU downgrade.
    /// </summary>
    public static string ResolveEffectiveVariant(
        string? preferred,
        Func<string, bool> isAvailable,
        IEnumerable<string> available)
    {
        var downloaded = ResolveDownloadedVariant(preferred, isAvailable, available);
        // Applies the same downgrade that GetEffectiveVariant applies, so the static and instance
        // paths agree.
        return CpuSafeVariant(downloaded, isAvailable);
    }

    private static string ResolveDownloadedVariant(
        string? preferred,
        Func<string, bool> isAvailable,
        IEnumerable<string> available)
    {
        // A non-empty preference that isn't on disk is ignored rather than triggering a download.
        if (!string.IsNullOrEmpty(preferred) && isAvailable(preferred!))
        {
            return preferred!;
        }
        // The hard-coded name applies only when nothing is on disk, so it may name a model that
        // still has to be downloaded.
        return (available ?? Array.Empty<string>()).FirstOrDefault() ?? "large-v3-turbo";
    }

    public string GetCpuFallbackVariant(string variant) =>
        CpuSafeVariant(variant, _models.IsAvailable);

    // What large-v3 downgrades to on a machine without GPU inference. Shared so
    // every caller reaches the exact same downgrade.
    public static string CpuSafeVariant(string variant, Func<string, bool> isAvailable)
    {
        // Only "large-v3" is downgraded; "large-v3-turbo" and the smaller models pass through
        // unchanged, even without a GPU.
        if (variant != "large-v3")
        {
            return variant;
        }
        if (WhisperFactoryHandle.ExpectsGpuInference)
        {
            return variant;
        }
        // Ordered from strongest to lightest, so the first one on disk is the best lighter model;
        // for example, with only "small" and "tiny" present, the result is "small".
        foreach (var candidate in new[] { "large-v3-turbo", "medium", "small", "base", "tiny" })
        {
            if (isAvailable(candidate))
            {
                return candidate;
            }
        }
        // Keeping large-v3 means it still runs on the CPU rather than leaving no model at all.
        return variant;  // nothing else on disk at all
    }
}
