namespace Ralsavex.Core.Transcription;

/// <summary>
/// Variants are catalog keys; an unknown variant is never available and cannot be downloaded.
/// </summary>
public interface IWhisperModelManager
{
    /// <summary>Proactively downloads (or returns path for) the requested variant.</summary>
    Task<string> EnsureDownloadedAsync(
        string variant,
        IProgress<double>? progress,
        CancellationToken cancellationToken);

    /// <summary>Returns the local path for a variant that is already on disk.</summary>
    Task<string> GetLocalPathAsync(string variant, CancellationToken cancellationToken);

    /// <summary>True if the variant's GGML file is on disk (ignores settings.WhisperModelVariant — which may be a missing custom preference).</summary>
    bool IsAvailable(string variant);

    /// <summary>All catalog variants currently downloaded to disk, in catalog order — never settings.</summary>
    IReadOnlyList<string> ListAvailable();

    /// <summary>True while at least one model download is in progress.</summary>
    bool IsDownloading { get; }

    /// <summary>
    /// Raised after a download slot completes, whether the download succeeded or failed, so
    /// listeners should re-query availability instead of assuming a new model.
    /// </summary>
    event EventHandler AvailabilityChanged;

    /// <summary>Raised whenever a download starts or finishes — never per progress tick.</summary>
    event EventHandler DownloadingChanged;
}
