/*
 * Decides from a server version feed whether this client should install a newer build, or roll
 * back from a blocked one. Evaluate checks, in order, version ordering, the blocked list, managed
 * status, the rollout percentage and then the download fields. It returns URL, SHA-256 and
 * signature only when every check passes. EvaluateRollback applies the same URL, hash, signature
 * and installer-name checks to the feed's rollback entry. All ordering goes through
 * CompareVersions, which parses numeric core parts plus an optional prerelease tag.
 */
namespace Ralsavex.Core.Updates;

public static class OwnServerUpdatePolicy
{
    public static OwnUpdateDecision Evaluate(
        Server.VersionFeedResponse feed,
        string currentVersion,
        string installId,
        Uri? serverOrigin = null)
    {
        string latest = feed.Latest?.Trim() ?? "";
        // An empty latest, or one not strictly newer than the installed version, reports UpToDate;
        // for example, latest "1.2.0" against current "1.2.0" compares as 0.
        if (string.IsNullOrEmpty(latest) || CompareVersions(latest, currentVersion) <= 0)
        {
            return new OwnUpdateDecision(OwnUpdateStatus.UpToDate);
        }

        // Blocked entries are matched through CompareVersions, so "v1.2.0" or "1.2.0+build" in the
        // list blocks a latest of "1.2.0".
        if (feed.Blocked?.Any(b => CompareVersions(b, latest) == 0) == true)
        {
            return new OwnUpdateDecision(OwnUpdateStatus.UpToDate);
        }

        // An unmanaged feed, or one without rollout data, still reports the newer version, but
        // only for manual installation.
        if (!feed.IsManaged || feed.Rollout is null)
        {
            return new OwnUpdateDecision(OwnUpdateStatus.ManualOnly, Version: latest);
        }

        // Forced means the current version is below feed.Min. It skips the bucket check below, but
        // not a paused rollout, because the Percent check comes first.
        bool forced = !string.IsNullOrWhiteSpace(feed.Min) && CompareVersions(currentVersion, feed.Min) < 0;
        if (feed.Rollout.Percent <= 0)
        {
            return new OwnUpdateDecision(OwnUpdateStatus.Paused, Version: latest);
        }

        // The bucket depends only on the install id, so a given install gets the same answer for
        // the same percent on every call.
        if (!forced && !RolloutBucket.IsIn(installId, feed.Rollout.Percent))
        {
            return new OwnUpdateDecision(OwnUpdateStatus.NotInRollout, Version: latest);
        }

        // An unusable URL, a malformed hash or signature, or an installer file name that differs
        // from the expected one for latest downgrades the result to ManualOnly instead of
        // Available.
        Uri? url = AllowedUrl(feed.Url, serverOrigin);
        string? sha = NormalizedSha256(feed.Sha256);
        if (url is null || sha is null || !UpdateSignature.IsWellFormed(feed.Signature)
            || !InstallerNameMatches(url, latest))
        {
            return new OwnUpdateDecision(OwnUpdateStatus.ManualOnly, Version: latest);
        }

        // Whitespace-only notes become null.
        string? notes = feed.Notes?.Trim();
        return new OwnUpdateDecision(
            OwnUpdateStatus.Available, latest, url, sha, forced,
            string.IsNullOrEmpty(notes) ? null : notes, feed.Signature);
    }

    /// <summary>
    /// Метод: EvaluateRollback. Безопасный откат на предыдущую версию ТОЛЬКО из явного помеченного manifest-rollback.
    /// </summary>
    /// <param name="feed">Подписанный текущий feed.</param>
    /// <param name="currentVersion">Текущая установленная версия.</param>
    /// <param name="serverOrigin">Необязательный проверяемый origin.</param>
    /// <returns>Решение: RollbackAvailable либо ManualOnly.</returns>
    public static OwnUpdateDecision EvaluateRollback(Server.VersionFeedResponse feed, string currentVersion, Uri? serverOrigin = null)
    {
        // Откат идёт только с явной маркировки плохой версии. Обычное снижение
        // latest не вызывает автоматическое переключение клиента на предыдущий SFX
        // и не создает даунгрейд в flow стабильного обновления.
        if (feed.Blocked is null || feed.Blocked.All(b => CompareVersions(b, currentVersion) != 0))
        {
            // Nothing is rolled back unless the installed version itself appears in the blocked
            // list.
            return new OwnUpdateDecision(OwnUpdateStatus.UpToDate);
        }

        // The target must be strictly older than the current version and not blocked itself. If
        // Rollback is null, target is empty and this branch returns, so feed.Rollback is non-null
        // below.
        string? target = feed.Rollback?.Version?.Trim();
        if (!feed.IsManaged || string.IsNullOrEmpty(target)
            || CompareVersions(target, currentVersion) >= 0
            || feed.Blocked.Any(b => CompareVersions(b, target) == 0))
        {
            return new OwnUpdateDecision(OwnUpdateStatus.ManualOnly, Version: currentVersion);
        }

        Uri? url = AllowedUrl(feed.Rollback.Url, serverOrigin);
        string? sha = NormalizedSha256(feed.Rollback.Sha256);
        if (url is null || sha is null || !UpdateSignature.IsWellFormed(feed.Rollback.Signature)
            || !InstallerNameMatches(url, target))
        {
            return new OwnUpdateDecision(OwnUpdateStatus.ManualOnly, Version: target);
        }

        return new OwnUpdateDecision(
            OwnUpdateStatus.RollbackAvailable, target, url, sha, SignedManifest: feed.Rollback.Signature);
    }

    /// <summary>
    /// Возвращает абсолютный HTTPS-URL без учётных данных (http:// — только на локальный хост, как
    /// и адрес сервера); если origin задан (или требуется профилем сборки), URL должен принадлежать
    /// тому же origin. Иначе возвращает null.
    /// </summary>
    public static Uri? AllowedUrl(string? raw, Uri? serverOrigin = null)
    {
        if (string.IsNullOrWhiteSpace(raw) || !Uri.TryCreate(raw.Trim(), UriKind.Absolute, out Uri url)
            || (url.Scheme != Uri.UriSchemeHttps && !App.ServerUrlPolicy.IsAcceptable(url.GetLeftPart(UriPartial.Authority)))
            || string.IsNullOrEmpty(url.Host)
            || !string.IsNullOrEmpty(url.UserInfo))
        {
            return null;
        }
        // With no origin given, a custom-server build uses its DefaultServerUrl as the origin; an
        // unparsable default rejects every URL.
        if (serverOrigin is null && App.AppConstants.Profile.IsCustomServerBuild
            && !Uri.TryCreate(App.AppConstants.DefaultServerUrl, UriKind.Absolute, out serverOrigin))
        {
            return null;
        }
        // With no origin at all, any URL that passed the checks above is accepted.
        return serverOrigin is null || SameOrigin(url, serverOrigin) ? url : null;
    }

    public static bool SameOrigin(Uri a, Uri b)
        => a.Scheme == b.Scheme && string.Equals(a.IdnHost, b.IdnHost, StringComparison.OrdinalIgnoreCase)
            && a.Port == b.Port;

    public static bool InstallerNameMatches(Uri url, string version)
    {
        // The last path segment is unescaped, so "%20" matches a space. The comparison is exact
        // and case-sensitive.
        string name = Uri.UnescapeDataString(Path.GetFileName(url.AbsolutePath));
        return name == InstallerFileName(version);
    }

    /// <summary>
    /// For example, a non-custom build with version "1.2.0" expects
    /// "RalsavexContour-1.2.0-Setup.exe".
    /// </summary>
    public static string InstallerFileName(string version)
        => InstallerFileNameFor(App.AppConstants.Profile, version);

    /// <summary>
    /// Каноническое имя SFX-установщика для профиля сборки.
    /// </summary>
    /// <param name="profile">Профиль сборки.</param>
    /// <param name="version">Версия обновления.</param>
    public static string InstallerFileNameFor(App.BuildProfile profile, string version)
        => (profile.IsCustomServerBuild ? profile.VelopackPackId : "RalsavexContour")
           + "-" + version + "-Setup.exe";

    public static string? NormalizedSha256(string? raw)
    {
        // Only 64 hex characters pass, returned in lowercase; any other input yields null.
        string? value = raw?.Trim().ToLowerInvariant();
        return value is { Length: 64 } && value.All(Uri.IsHexDigit) ? value : null;
    }

    /// <summary>
    /// Сравнение версий в стиле semver: сначала ядро 1.2.3, затем prerelease; build-метаданные
    /// игнорируются. Версия без prerelease старше той же версии с prerelease: 1.0.0 > 1.0.0-rc1,
    /// 1.0.0-rc2 > 1.0.0-rc1.
    /// </summary>
    public static int CompareVersions(string a, string b)
    {
        (int[] av, string? apre) = Split(a);
        (int[] bv, string? bpre) = Split(b);
        // Missing core parts count as 0, so "1.2" equals "1.2.0".
        for (int i = 0; i < Math.Max(av.Length, bv.Length); i++)
        {
            int x = i < av.Length ? av[i] : 0;
            int y = i < bv.Length ? bv[i] : 0;
            if (x != y)
            {
                return x < y ? -1 : 1;
            }
        }

        if (apre is null || bpre is null)
        {
            // A version with no prerelease tag ranks above the same core with one.
            return apre is null ? (bpre is null ? 0 : 1) : -1;
        }

        return ComparePreRelease(apre, bpre);
    }

    private static (int[] core, string? pre) Split(string v)
    {
        // The first '-' starts the prerelease, so "1.0.0-rc-1" has the tag "rc-1"; an empty tag
        // after '-' counts as none.
        string s = v.Trim().TrimStart('v', 'V');
        int plus = s.IndexOf('+');
        if (plus >= 0)
        {
            s = s[..plus];
        }

        string? pre = null;
        int dash = s.IndexOf('-');
        if (dash >= 0)
        {
            pre = s[(dash + 1)..];
            s = s[..dash];
            if (pre.Length == 0)
            {
                pre = null;
            }
        }

        // Only the first four dot parts are kept, and non-numeric parts parse as 0, so "1.x.3"
        // compares as 1.0.3.
        int[] core = s.Split('.').Take(4).Select(p => int.TryParse(p, out int n) ? n : 0).ToArray();
        return (core, pre);
    }

    private static int ComparePreRelease(string a, string b)
    {
        string[] pa = a.Split('.');
        string[] pb = b.Split('.');
        for (int i = 0; i < Math.Min(pa.Length, pb.Length); i++)
        {
            bool aNum = int.TryParse(pa[i], out int na);
            bool bNum = int.TryParse(pb[i], out int nb);
            // Numeric identifiers rank below alphanumeric ones, and two alphanumeric identifiers
            // compare ordinally, ignoring case.
            int c = aNum && bNum ? na.CompareTo(nb)
                : aNum ? -1
                : bNum ? 1
                : string.Compare(pa[i], pb[i], StringComparison.OrdinalIgnoreCase);
            if (c != 0)
            {
                return c < 0 ? -1 : 1;
            }
        }

        // When all shared identifiers are equal, more identifiers ranks higher, e.g. "rc.1" >
        // "rc".
        return pa.Length.CompareTo(pb.Length) switch
        {
            < 0 => -1,
            > 0 => 1,
            _ => 0
        };
    }
}
