namespace Ralsavex.Core.Recognition;

/// <summary>
/// Which Whisper models the tray's engine submenu offers: whether the engine can be chosen at all, whether the turbo
/// and large rows show, and whether downloads are offered. A record, so answers compare by value.
/// </summary>
public sealed record WhisperOffer(bool EngineSelectable, bool TurboShown, bool LargeShown, bool DownloadsOffered)
{
    /// <summary>A model row is shown when downloads are allowed or that model is already on disk; the engine is
    /// selectable when any model row is.</summary>
    public static WhisperOffer For(bool downloadsBlocked, bool turboOnDisk, bool largeOnDisk)
        => new(!downloadsBlocked || turboOnDisk || largeOnDisk, !downloadsBlocked || turboOnDisk, !downloadsBlocked || largeOnDisk, !downloadsBlocked);
}
