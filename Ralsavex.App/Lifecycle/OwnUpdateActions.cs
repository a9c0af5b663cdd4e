/*
 * What the tray, the toasts and the General settings tab do when the user asks for the offered
 * own-server update or for a rollback. The user confirms in a dialog; the consent is stored in the
 * guard state under the release's identity (or the rollback target), and OwnServerUpdateService's
 * install pass is run at once: it fetches the feed again, downloads and checks the installer and
 * starts it, or, while a recording or its processing runs, waits for the next quiet minute. The
 * returned text, when there is one, is what the user should be told.
 */
using Ralsavex.Core.App;
using Ralsavex.Core.Settings;
using Ralsavex.Core.Updates;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Ralsavex.App.Lifecycle;

/// <summary>Действия пользователя с обновлением со своего сервера.</summary>
public interface IUpdateActions
{
    /// <summary>Installs the offered update once the user confirms; the text to tell, or null.</summary>
    Task<string?> InstallAsync(CancellationToken ct = default);

    /// <summary>Rolls back to <see cref="RollbackOption"/> once the user confirms; the text to tell, or null.</summary>
    Task<string?> RollbackAsync(CancellationToken ct = default);

    /// <summary>Tells the user <paramref name="message"/>.</summary>
    void Tell(string message);

    /// <summary>The version a rollback would go back to now (Version null when there is none).</summary>
    OwnRollbackOption RollbackOption();
}

/// <summary>Ставит согласие в состояние защиты и запускает установку службой обновлений.</summary>
public sealed class OwnUpdateActions : IUpdateActions
{
    private readonly OwnServerUpdater _updater;
    private readonly UpdateGuardStore _guard;
    private readonly UpdateOfferState _offers;
    private readonly IRollbackState _rollback;
    private readonly IConfirmationDialog _dialog;
    private readonly IUpdateNotice _notice;
    private readonly IBusyState _busy;
    private readonly IServiceProvider _services;
    private readonly ILogger<OwnUpdateActions> _log;
    private readonly Func<string> _currentVersion = () => new VelopackUpdateChecker(null).CurrentVersion;

    public OwnUpdateActions(
        OwnServerUpdater updater,
        UpdateGuardStore guard,
        UpdateOfferState offers,
        IRollbackState rollback,
        IConfirmationDialog dialog,
        IUpdateNotice notice,
        IServiceProvider services,
        ILogger<OwnUpdateActions> log,
        IBusyState? busy = null)
    {
        _updater = updater;
        _guard = guard;
        _offers = offers;
        _rollback = rollback;
        _dialog = dialog;
        _notice = notice;
        _services = services;
        _log = log;
        _busy = busy ?? IdleBusyState.Instance;
    }

    public async Task<string?> InstallAsync(CancellationToken ct = default)
    {
        if (_offers.Current is not { } offer)
        {
            return null;
        }

        if (!_dialog.Confirm(OwnUpdateTexts.DialogTitle(offer), OwnUpdateTexts.DialogText(offer)))
        {
            return null;
        }

        // Consent is bound to this release's identity: a changed manifest is not covered by it.
        _guard.Update(state => state with { ConsentedIdentity = QuietWindowPolicy.Identity(offer) });
        _log.LogInformation("Update {Version} agreed to", offer.Version);
        if (QuietWindowPolicy.IsBusy(_busy))
        {
            return OwnUpdateTexts.UpdateBusy;
        }

        await InstallNowAsync(ct).ConfigureAwait(true);
        return null;
    }

    public async Task<string?> RollbackAsync(CancellationToken ct = default)
    {
        var withdrawn = _rollback.Current is { Status: OwnUpdateStatus.Withdrawn or OwnUpdateStatus.RollbackAvailable };
        if (RollbackOption().Version is not { } target)
        {
            return withdrawn ? OwnUpdateTexts.WithdrawnNoTarget : OwnUpdateTexts.NoKeptCopy;
        }

        if (!_dialog.Confirm(OwnUpdateTexts.RollbackConfirmTitle(target), OwnUpdateTexts.RollbackConfirmText(target, withdrawn)))
        {
            return null;
        }

        _guard.Update(state => state with { ConsentedRollbackVersion = target });
        _log.LogWarning("Rollback to {Version} agreed to", target);
        if (QuietWindowPolicy.IsBusy(_busy))
        {
            return OwnUpdateTexts.RollbackBusy;
        }

        await InstallNowAsync(ct).ConfigureAwait(true);
        return null;
    }

    public void Tell(string message) => _notice.Show(message);

    public OwnRollbackOption RollbackOption()
    {
        var current = _currentVersion();
        var feed = _updater.LastFeed;
        var remote = _rollback.Current is { Status: OwnUpdateStatus.RollbackAvailable, Url: not null } withdrawn
            ? withdrawn
            : feed is null ? null : OwnServerUpdatePolicy.EvaluateRollback(feed, current, _updater.UpdateOrigin);
        return OwnRollbackPolicy.Choose(current, _updater.LocalCopies(), feed?.Blocked, remote);
    }

    /// <summary>Runs the update service's install pass now instead of at its next minute tick.</summary>
    private async Task InstallNowAsync(CancellationToken ct)
    {
        var service = _services.GetServices<IHostedService>().OfType<OwnServerUpdateService>().FirstOrDefault();
        if (service is not null)
        {
            await service.TryInstallAsync(ct).ConfigureAwait(true);
        }
    }
}
