/*
 * Watches the own server's feed for a withdrawal of the running version. Once an hour it fetches
 * the feed; when the running version is on its blocked list, RollbackState gets the version to go
 * back to (a kept installer or the server's signed rollback target) or, with none, the plain
 * "withdrawn" state, and the user gets one toast for it. A version that is no longer blocked
 * clears the state. Installing the rollback is OwnUpdateActions' and OwnServerUpdateService's.
 */
using Ralsavex.Core.Notifications;
using Ralsavex.Core.Updates;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Ralsavex.App.Lifecycle;

/// <summary>Следит, не отозвана ли текущая версия, и предлагает откат.</summary>
public sealed class OwnServerRollbackService : BackgroundService
{
    private static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(1);

    private readonly OwnServerUpdater _updater;
    private readonly RollbackState _state;
    private readonly IToastNotificationService _toast;
    private readonly ILogger<OwnServerRollbackService> _log;
    private readonly Func<string> _currentVersion;
    /// <summary>Cause of the last withdrawal toast of this run, so each withdrawal is told once.</summary>
    private string? _announced;

    public OwnServerRollbackService(OwnServerUpdater updater, RollbackState state,
        IToastNotificationService toast, ILogger<OwnServerRollbackService> log)
        : this(updater, state, toast, log, () => new VelopackUpdateChecker(null).CurrentVersion) { }

    internal OwnServerRollbackService(OwnServerUpdater updater, RollbackState state,
        IToastNotificationService toast, ILogger<OwnServerRollbackService> log, Func<string> currentVersion)
    {
        _updater = updater;
        _state = state;
        _toast = toast;
        _log = log;
        _currentVersion = currentVersion;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try { await Task.Delay(StartupDelay, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        while (!ct.IsCancellationRequested)
        {
            try { await CheckOnceAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _log.LogInformation(ex, "Withdrawn-version check failed; next try in an hour");
            }
            try { await Task.Delay(CheckInterval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    internal async Task CheckOnceAsync(CancellationToken ct)
    {
        var current = _currentVersion();
        var feed = await _updater.GetFeedAsync(ct).ConfigureAwait(false);
        if (feed.Blocked?.Any(b => OwnServerUpdatePolicy.CompareVersions(b, current) == 0) != true)
        {
            _state.Set(null);
            return;
        }

        var remote = OwnServerUpdatePolicy.EvaluateRollback(feed, current, _updater.UpdateOrigin);
        var choice = OwnRollbackPolicy.Choose(current, _updater.LocalCopies(), feed.Blocked, remote);
        _state.Set(choice.Version is { } target
            ? choice.Remote ?? new OwnUpdateDecision(OwnUpdateStatus.RollbackAvailable, target)
            : new OwnUpdateDecision(OwnUpdateStatus.Withdrawn, current));

        var toast = OwnUpdateToasts.Blocked(current, choice.Version);
        if (toast.Cause == _announced)
        {
            return;
        }

        _announced = toast.Cause;
        _log.LogWarning("Version {Version} was withdrawn by the server; rollback target {Target}",
            current, choice.Version ?? "none");
        _ = _toast.ShowInteractiveAsync(toast, ct);
    }
}
