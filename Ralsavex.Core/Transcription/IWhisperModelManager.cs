namespace Ralsavex.Core.Transcription;

/// <summary>
/// Ensures a local whisper model exists, downloading it with hash verification if needed,
/// and exposes its path for transcription.
/// </summary>
public interface IWhisperModelManager
{
    /// <summary>
    /// Call before the other members; the manager must be initialized before availability or paths
    /// are asked for.
    /// </summary>
    Task InitializeAsync(CancellationToken cancellationToken);

    bool IsAvailable(string variant);

    /// <summary>
    /// Defaults to false, so an implementation without download tracking never reports a download
    /// in progress.
    /// </summary>
    bool IsDownloading => false;

    /// <summary>
    /// Raised when <see cref="IsDownloading"/> changes, so a view can follow a download
    /// that already started.
    /// </summary>
    event EventHandler DownloadingChanged
    {
        // The default accessors drop subscribers, so an implementation that never downloads raises
        // nothing.
        add { }
        remove { }
    }

    Task<string> EnsureDownloadedAsync(
        string variant,
        IProgress<double>? progress,
        CancellationToken cancellationToken);

    Task<string> GetLocalPathAsync(string variant, CancellationToken cancellationToken);

    IReadOnlyList<string> ListAvailable();

    event EventHandler AvailabilityChanged;
}
