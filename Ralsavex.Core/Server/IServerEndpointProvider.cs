/*
 * Where the server is: the address from the serverUrl setting (through the build profile when the
 * build pins its server). It is read on every call, so a changed setting takes effect at once.
 */
using Ralsavex.Core.App;
using Ralsavex.Core.Storage;

namespace Ralsavex.Core.Server;

/// <summary>Адрес сервера, с которым работает приложение.</summary>
public interface IServerEndpointProvider
{
    /// <summary>The configured server address; throws when the setting is not an absolute URI.</summary>
    Uri BaseUri { get; }
}

/// <summary>Адрес сервера из настройки serverUrl.</summary>
public sealed class SettingsServerEndpointProvider : IServerEndpointProvider
{
    private readonly ISettingsStore _settings;
    private readonly BuildProfile _profile;

    public SettingsServerEndpointProvider(ISettingsStore settings) : this(settings, AppConstants.Profile)
    {
    }

    internal SettingsServerEndpointProvider(ISettingsStore settings, BuildProfile profile)
    {
        _settings = settings;
        _profile = profile;
    }

    public Uri BaseUri
    {
        get
        {
            var url = _settings.Current.ServerUrl;
            if (_profile.PinsServerUrl)
                url = _profile.ResolveServerUrl(url);
            return new Uri((url ?? "").Trim(), UriKind.Absolute);
        }
    }
}
