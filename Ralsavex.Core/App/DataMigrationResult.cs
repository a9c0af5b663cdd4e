namespace Ralsavex.Core.App;

/// <summary>
/// Outcome of one <see cref="DataFolderMigration.Run"/>: what moved and
/// what stayed in the legacy folder.
/// </summary>
public sealed record DataMigrationResult(
    DataMigrationStatus Status,
    IReadOnlyList<string> Moved,
    IReadOnlyList<string> LeftBehind)
{
    /// <summary>
    /// Shared empty result; its lists are empty and never added to.
    /// </summary>
    public static readonly DataMigrationResult Nothing =
        new(DataMigrationStatus.NothingToMove, [], []);

    /// <summary>
    /// True when the settings and queue could not be moved at all, so
    /// this run must keep reading the legacy folder.
    /// </summary>
    public bool KeepUsingLegacyFolder => Status == DataMigrationStatus.SettingsAndQueueNotMoved;
}
