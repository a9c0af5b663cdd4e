namespace Ralsavex.Core.Recognition;

using App;
using Storage;

/// <summary>
/// The per-server remembered server recognition answer, kept in the settings so the
/// next session knows it.
/// </summary>
public sealed class ServerRecognitionState : IServerRecognitionState
{
    private readonly ISettingsStore _settings;
    private readonly BuildProfile _profile;

    public ServerRecognitionState(ISettingsStore settings)
        : this(settings, AppConstants.Profile)
    {
    }

    internal ServerRecognitionState(ISettingsStore settings, BuildProfile profile)
    {
        _settings = settings;
        _profile = profile;
    }

    public bool? ServerAsrEnabled =>
        _settings.Current.ServerAsrByServer is { } map && map.TryGetValue(Key(CurrentServerUrl), out var enabled)
            ? enabled
            : null;

    public string CurrentServerUrl
    {
        get
        {
            var current = _settings.Current;
            return _profile.PinsServerUrl
                ? _profile.ResolveServerUrl(current.ServerUrl)
                : current.ServerUrl;
        }
    }

    public void Remember(bool? serverAsrEnabled, string serverUrl)
    {
        // An unknown answer never overwrites a remembered one, so a failed check keeps the last
        // known state.
        if (!serverAsrEnabled.HasValue)
        {
            return;
        }

        var key = Key(serverUrl);
        // Through the queue, read afresh: a slow validation answer must not persist
        // the snapshot this client was constructed with over the current settings.
        _settings.QueueUpdate(s =>
        {
            // Skipping an identical value avoids rewriting settings on every validation.
            if (s.ServerAsrByServer is { } existing &&
                existing.TryGetValue(key, out var known) &&
                known == serverAsrEnabled.Value)
            {
                return s;
            }

            var map = new Dictionary<string, bool>(s.ServerAsrByServer ?? new Dictionary<string, bool>(),
                StringComparer.OrdinalIgnoreCase)
            {
                [key] = serverAsrEnabled.Value,
            };
            return s with { ServerAsrByServer = map };
        });
    }

    /// <summary>
    /// Same normalization as InstanceModeSource, so both maps share keys for one server.
    /// </summary>
    private static string Key(string url) => (url ?? string.Empty).Trim().TrimEnd('/');
}
