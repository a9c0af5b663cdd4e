/*
 * Remembers, per server origin, whether that server accepts diagnostics, as each poll answers
 * (and as a "disabled" reply to a report says). The answers are kept in settings, so a report
 * queued before a restart is still judged by its own server's last answer. A server that has not
 * answered yet gets nothing.
 */
using Ralsavex.Core.Diagnostics;
using Ralsavex.Core.Server;
using Ralsavex.Core.Storage;

namespace Ralsavex.App.Lifecycle;

/// <summary>Разрешение серверов на диагностику, по адресу сервера.</summary>
public sealed class ServerDiagnosticsPolicy : IServerDiagnosticsPolicy
{
    private readonly ISettingsStore _settings;
    private readonly IServerEndpointProvider _endpoint;
    private readonly object _gate = new();

    public ServerDiagnosticsPolicy(ISettingsStore settings, IServerEndpointProvider endpoint)
    {
        _settings = settings;
        _endpoint = endpoint;
    }

    public event EventHandler? Changed;

    public bool Enabled => ServerOrigin.Current(_endpoint) is { } origin && EnabledFor(origin);

    public bool EnabledFor(string origin) =>
        ServerOrigin.Normalize(origin) is { } key
        && _settings.Current.DiagnosticsEnabledByServer?.GetValueOrDefault(key) == true;

    public void Remember(bool enabled, string origin)
    {
        if (ServerOrigin.Normalize(origin) is not { } key)
        {
            return;
        }

        lock (_gate)
        {
            var known = _settings.Current.DiagnosticsEnabledByServer;
            if (known is not null && known.TryGetValue(key, out var was) && was == enabled)
            {
                return;
            }

            _settings.QueueUpdate(current => current with
            {
                DiagnosticsEnabledByServer = new Dictionary<string, bool>(
                    current.DiagnosticsEnabledByServer ?? new Dictionary<string, bool>())
                {
                    [key] = enabled,
                },
            });
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }
}
