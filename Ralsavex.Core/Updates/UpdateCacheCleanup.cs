/*
 * Selects local update copies for cleanup and rollback. FoldersToRemove returns every folder that
 * matches no kept name. OwnRollbackPolicy picks a rollback target, preferring a kept local
 * installer over a remote withdrawal offer.
 */
namespace Ralsavex.Core.Updates;

public sealed record LocalInstallerCopy(string Version, string InstallerPath, string Sha256);

public static class UpdateCacheCleanup
{
    public static IReadOnlyList<string> FoldersToRemove(IEnumerable<string> folders, IEnumerable<string> keep)
    {
        // Null and blank keep entries are dropped, so they protect no folder; when no usable keep
        // names remain, every folder is returned.
        var kept = keep.OfType<string>().Where(k => k.Trim().Length > 0).ToList();
        return folders.Where(f => !kept.Any(k => SameVersion(f, k))).ToList();
    }

    /// <summary>
    /// True on an exact case-insensitive match, or, when both names look like versions, on
    /// CompareVersions returning zero. LooksLikeVersion strips a leading v or V, so v1.2 counts as
    /// version-like.
    /// </summary>
    public static bool SameVersion(string a, string b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase)
            || (LooksLikeVersion(a) && LooksLikeVersion(b) && OwnServerUpdatePolicy.CompareVersions(a, b) == 0);

    private static bool LooksLikeVersion(string s)
    {
        var v = s.Trim().TrimStart('v', 'V');
        return v.Length > 0 && char.IsDigit(v[0]);
    }
}

public sealed record OwnRollbackOption(string? Version, LocalInstallerCopy? Local = null, OwnUpdateDecision? Remote = null)
{
    public static readonly OwnRollbackOption None = new(null);
}

public static class OwnRollbackPolicy
{
    public static OwnRollbackOption Choose(
        string currentVersion,
        IEnumerable<LocalInstallerCopy> kept,
        IReadOnlyList<string>? blocked,
        OwnUpdateDecision? withdrawn)
    {
        // The newest kept copy that is strictly older than currentVersion and not blocked wins.
        // For example, if CompareVersions ranks 1.8 and 1.9 below the current 2.0 and 1.9 is
        // blocked, 1.8 is chosen.
        LocalInstallerCopy? best = null;
        foreach (var local in kept)
        {
            if (OwnServerUpdatePolicy.CompareVersions(local.Version, currentVersion) >= 0) continue;
            if (Blocks(blocked, local.Version)) continue;
            if (best is null || OwnServerUpdatePolicy.CompareVersions(local.Version, best.Version) > 0)
                best = local;
        }
        if (best is not null) return new(best.Version, Local: best);

        // Used only when no local copy qualifies, and only for a RollbackAvailable decision that
        // carries a version.
        if (withdrawn is { Status: OwnUpdateStatus.RollbackAvailable } w && w.Version is { } v)
            return new(v, Remote: w);

        return OwnRollbackOption.None;
    }

    private static bool Blocks(IReadOnlyList<string>? blocked, string v) =>
        blocked?.Any(b => OwnServerUpdatePolicy.CompareVersions(b, v) == 0) == true;
}
