/*
 * Keeps the detector away from windows it has no business reading: only the processes of apps
 * the user watches (and browsers, when a watched service runs in one) have their window titles
 * listed. With every app switched off nothing is scanned at all.
 */
using Ralsavex.Core.Storage;

namespace Ralsavex.Core.Detection;

/// <summary>Which processes the detector may look at, by the watch switches in the settings.</summary>
public static class CallWindowPrivacy
{
    /// <summary>Whether any call app is watched.</summary>
    public static bool AnyWatched(RalsavexSettings settings) =>
        settings.WatchZoom || settings.WatchTeams || settings.WatchTelemost
        || settings.WatchMeet || settings.WatchDiscord;

    /// <summary>The ids of the processes whose windows may be listed: the watched native clients
    /// and, when a watched service is used in a browser, the browsers.</summary>
    public static IReadOnlySet<int> WatchedPids(RalsavexSettings settings, IReadOnlyList<ProcessSnapshot> processes)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var app in CallKeywordCatalog.Native)
        {
            if (ProcessCallDetector.IsWatched(app.Kind, settings)) names.UnionWith(app.ProcessNames);
        }
        if (CallKeywordCatalog.BrowserApps.Any(app => ProcessCallDetector.IsWatched(app.Kind, settings)))
        {
            names.UnionWith(CallKeywordCatalog.BrowserProcessNames);
        }

        var pids = new HashSet<int>();
        foreach (var process in processes)
        {
            if (names.Contains(process.Name)) pids.Add(process.Pid);
        }
        return pids;
    }
}
