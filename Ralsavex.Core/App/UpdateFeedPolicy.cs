namespace Ralsavex.Core.App;

/// <summary>
/// Каналы обновлений для Windows: только у сборок рабочего сервера.
/// </summary>
public static class UpdateFeedPolicy
{
    public const string ProductionWindowsFeed = "https://distr.updates.example/win/";
    public const string MiniWindowsFeed = "https://distr.updates.example/mini/win/";

    /// <summary>
    /// Only the exact production server gets a feed; any other address gives null, so no updates.
    /// </summary>
    public static string? WindowsFeedFor(string defaultServerUrl) =>
        IsProductionServer(defaultServerUrl) ? ProductionWindowsFeed : null;

    /// <summary>
    /// Канал для профиля; у сборок со своим сервером канала нет.
    /// </summary>
    public static string? WindowsFeedForProfile(BuildProfile profile) => profile.IsCustomServerBuild
        ? null
        : WindowsFeedFor(profile.DefaultServerUrl);

    public static string? CurrentWindowsFeed => WindowsFeedForProfile(AppConstants.Profile);

    /// <summary>
    /// Канал Mini — только для профиля Production без своего сервера.
    /// </summary>
    public static string? MiniWindowsFeedForProfile(BuildProfile profile) =>
        MiniWindowsFeed.Length > 0 && !profile.IsCustomServerBuild && profile.Name == BuildProfile.Production.Name
            ? MiniWindowsFeed
            : null;

    public static string? CurrentMiniWindowsFeed => MiniWindowsFeedForProfile(AppConstants.Profile);

    /// <summary>
    /// Скачивать ли версию: да, если ничего не загружено или загружена другая версия
    /// (сравнение по <see cref="VersionDisplay.Short"/>).
    /// </summary>
    public static bool ShouldDownload(string target, string? alreadyStaged) =>
        alreadyStaged is null || !string.Equals(VersionDisplay.Short(target), VersionDisplay.Short(alreadyStaged), System.StringComparison.OrdinalIgnoreCase);

    private static bool IsProductionServer(string? url)
    {
        const string production = "https://api.server.example";
        return url is not null && production.Length > 0
            && string.Equals(url.Trim().TrimEnd('/'), production, System.StringComparison.OrdinalIgnoreCase);
    }
}
