namespace Ralsavex.Core.Polling;

/// <summary>
/// Keeps the "My transcripts" folder aligned with the server's transcripts and presents the newest files for the
/// Recent list.
/// </summary>
public interface IMyTranscriptsSync
{
    /// <summary>Syncs the transcripts folder, optionally for a single transcript.</summary>
    Task SyncAsync(
        MyTranscriptsTrigger trigger,
        int? transcriptId = null,
        CancellationToken ct = default);

    /// <summary>
    /// Returns at most limit files, five by default, for the Recent list.
    /// </summary>
    Task<IReadOnlyList<MyTranscriptFile>> RecentFilesAsync(int limit = 5, CancellationToken ct = default);

    /// <summary>The transcripts folder the folder action reveals.</summary>
    Task<string> GetFolderAsync(CancellationToken ct = default);

    /// <summary>Fires when the Recent list may have changed.</summary>
    event EventHandler RecentChanged;

    /// <summary>
    /// Sync for a named server. The default ignores the server and falls back to <see cref="SyncAsync"/>.
    /// </summary>
    Task SyncForServerAsync(
        string serverUrl,
        MyTranscriptsTrigger trigger,
        int? transcriptId = null,
        CancellationToken ct = default)
        => SyncAsync(trigger, transcriptId, ct);

    /// <summary>Drops any cached Recent listing; the default does nothing.</summary>
    void InvalidateRecent() {}
}
