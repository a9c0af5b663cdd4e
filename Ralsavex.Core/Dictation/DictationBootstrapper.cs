/*
 * Starts and stops dictation with the host, in both programs. At start it applies the saved
 * switch, takes up the clips a previous run left behind (recognized into history when dictation
 * runs in this program, expired ones removed) and follows sleep, wake and session changes. At stop
 * it lets the clips already recorded finish before the host goes down.
 */
using Ralsavex.Core.Power;
using Ralsavex.Core.Storage;
using Microsoft.Extensions.Hosting;

namespace Ralsavex.Core.Dictation;

/// <summary>Hosted start and stop of the <see cref="DictationController"/>.</summary>
public sealed class DictationBootstrapper : IHostedService
{
    /// <summary>How long the stop waits for clips still being recognized and typed.</summary>
    public static readonly TimeSpan PendingWait = TimeSpan.FromSeconds(5);

    private readonly DictationController _dictation;
    private readonly ISettingsStore _settings;
    private readonly IPowerEvents? _power;
    private bool _subscribed;

    public DictationBootstrapper(DictationController dictation, ISettingsStore settings, IPowerEvents? power = null)
    {
        _dictation = dictation;
        _settings = settings;
        _power = power;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Dictation runs here only when it is on and this program holds the keys: a sibling started
        // while the other build owns them leaves the shared clips to that build.
        var enabled = _settings.Current.DictationEnabled && App.InteractiveInstancePolicy.AllowBackgroundCapture;
        try { _dictation.ApplyEnabled(enabled); }
        catch (Exception ex) { Serilog.Log.Error(ex, "Dictation: could not be started"); }

        if (_power is not null)
        {
            _power.Suspending += OnSuspending;
            _power.Resuming += OnResuming;
            _power.SessionSwitched += OnSessionSwitched;
            _subscribed = true;
        }

        // Off the start path: the sweep lists files and, for young clips, processes.
        _ = Task.Run(() =>
        {
            try
            {
                // Expired clips are removed whether or not dictation is on.
                _dictation.RecoverLeftoverClips(DictationRecorder.ClipsDir, DateTime.UtcNow, recognise: enabled);
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Dictation: clips left from the previous run could not be taken up");
            }
        }, CancellationToken.None);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_subscribed && _power is not null)
        {
            _power.Suspending -= OnSuspending;
            _power.Resuming -= OnResuming;
            _power.SessionSwitched -= OnSessionSwitched;
            _subscribed = false;
        }
        if (!await _dictation.WaitForPendingDictationsAsync(PendingWait, cancellationToken).ConfigureAwait(false))
            Serilog.Log.Warning("Dictation: clips still being recognized at exit — kept for the next start");
    }

    private void OnSuspending(object? sender, EventArgs e) => Change(DictationEnvironmentChange.Suspending);

    private void OnResuming(object? sender, EventArgs e) => Change(DictationEnvironmentChange.Resumed);

    private void OnSessionSwitched(object? sender, SessionSwitchedEventArgs e)
    {
        switch (e.Kind)
        {
            case SessionSwitchKind.SessionUnlock:
                Change(DictationEnvironmentChange.SessionUnlocked);
                break;
            case SessionSwitchKind.ConsoleConnect:
            case SessionSwitchKind.RemoteConnect:
                Change(DictationEnvironmentChange.SessionConnected);
                break;
        }
    }

    private void Change(DictationEnvironmentChange change)
    {
        try { _dictation.OnEnvironmentChanged(change); }
        catch (Exception ex) { Serilog.Log.Warning(ex, "Dictation: handling {Change} failed", change); }
    }
}
