/*
 * Remembers the server's instance_mode per server in the settings, keyed by the server URL after
 * trimming and dropping trailing slashes. Current looks up the entry for the current server, which
 * is resolved through the build profile when that profile pins the URL. ForeignDownloadsBlocked
 * combines that mode with the build profile. Remember queues a settings change and raises Changed
 * only when the blocked verdict flips. FixedInstanceModeSource works out its verdict once at
 * construction, ignores Remember and never keeps Changed handlers.
 */
namespace Ralsavex.Core.Recognition;

using App;
using Storage;

/// <summary>
/// The remembered <c>instance_mode</c>, kept per server in the settings, so the
/// policy is known without a network call.
/// </summary>
public sealed class InstanceModeSource : IInstanceModeSource
{
    private readonly ISettingsStore _settings;
    private readonly BuildProfile _profile;
    private readonly object _gate = new();

    public event EventHandler? Changed;

    public InstanceModeSource(ISettingsStore settings) : this(settings, AppConstants.Profile)
    {
    }

    internal InstanceModeSource(ISettingsStore settings, BuildProfile profile)
    {
        _settings = settings;
        _profile = profile;
    }

    public string? Current =>
        _settings.Current.InstanceModeByServer is { } map && map.TryGetValue(Key(CurrentServerUrl), out var mode)
            ? mode
            : null;

    public bool ForeignDownloadsBlocked =>
        !InstanceMode.ForeignDownloadsAllowed(_profile.IsCustomServerBuild, Current);

    public void Remember(string? instanceMode, string serverUrl)
    {
        bool blocked;
        bool nowBlocked;
        // The verdict is read before and after the queued update under one lock, so concurrent
        // Remember calls each compare their own before and after values. Changed is raised after
        // the lock is released.
        lock (_gate)
        {
            blocked = ForeignDownloadsBlocked;
            var key = Key(serverUrl);
            var mode = instanceMode?.Trim();
            _settings.QueueUpdate(s =>
            {
                // The copy always gets a case-insensitive comparer, whatever comparer the stored
                // map had.
                var map = new Dictionary<string, string>(s.InstanceModeByServer ?? new Dictionary<string, string>(),
                    StringComparer.OrdinalIgnoreCase);
                // A null, empty or whitespace-only mode trims to nothing and removes this server's
                // entry. If there was no entry, the settings are returned unchanged.
                if (!string.IsNullOrEmpty(mode))
                {
                    // A mode equal to the stored one, ignoring case, returns the settings
                    // unchanged, so nothing is written.
                    if (map.TryGetValue(key, out var known) &&
                        string.Equals(known, mode, StringComparison.OrdinalIgnoreCase))
                    {
                        return s;
                    }

                    map[key] = mode;
                }
                else if (!map.Remove(key))
                {
                    return s;
                }

                return s with { InstanceModeByServer = map };
            });
            nowBlocked = ForeignDownloadsBlocked;
        }

        if (nowBlocked != blocked)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    private string CurrentServerUrl
    {
        get
        {
            var current = _settings.Current;
            return _profile.PinsServerUrl
                ? _profile.ResolveServerUrl(current.ServerUrl)
                : current.ServerUrl;
        }
    }

    /// <summary>
    /// For example, "  srv//  " becomes "srv".
    /// </summary>
    private static string Key(string? url) => (url ?? string.Empty).Trim().TrimEnd('/');
}

/// <summary>Instance mode fixed for the whole process (in-process integration sessions).</summary>
public sealed class FixedInstanceModeSource : IInstanceModeSource
{
    public FixedInstanceModeSource(string? mode = null, bool isCustomServerBuild = false)
    {
        Current = mode;
        ForeignDownloadsBlocked = !InstanceMode.ForeignDownloadsAllowed(isCustomServerBuild, mode);
    }

    public string? Current { get; }

    public bool ForeignDownloadsBlocked { get; }

    public void Remember(string? instanceMode, string serverUrl)
    {
    }

    public event EventHandler? Changed
    {
        add { }
        remove { }
    }
}
