/*
 * A hosted service that ties the tray view to the dictation history. Starting it subscribes to
 * tray item clicks and to history changes, then pushes a snapshot of the history into the view.
 * Each change event pushes a fresh snapshot. A click runs the copy delegate on a thread-pool task
 * and logs success, a failed write or an exception. Stopping detaches both handlers once, guarded
 * by the started flag.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Ralsavex.Core.Dictation;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Ralsavex.App.Tray;

/// <summary>
/// Keeps the "Recent dictations" tray submenu in sync with the in-memory
/// <see cref="DictationHistory"/>, and copies a clicked entry back to the
/// clipboard.
///
/// <para>Uses primary DI injection and a lazy <see cref="ITrayIconView"/>.
/// A direct view reference would re-create the icon and loop Build ↔ Show.
/// The history hook is attached in <see cref="StartAsync"/>. The current
/// history is applied immediately, so existing entries are shown at
/// startup.</para>
///
/// <para>Item clicks arrive on the UI thread. The copy hops to a background
/// task, so the WPF message loop is free before the copy runs.</para>
/// </summary>
public sealed class DictationHistoryMenuBinder : IHostedService
{
    /// <summary>
    /// Value is first read in StartAsync, so the view is created there and not at construction.
    /// </summary>
    private readonly Lazy<ITrayIconView> _view;
    private readonly DictationHistory _history;
    private readonly ILogger<DictationHistoryMenuBinder> _log;
    /// <summary>
    /// Returns true when the clipboard was written and false when it was not; both outcomes and any
    /// exception are logged by OnItemInvoked.
    /// </summary>
    private readonly Func<string, bool> _copy;
    /// <summary>
    /// Set by StartAsync and cleared by StopAsync, so a stop without a prior start detaches
    /// nothing.
    /// </summary>
    private bool _started;

    /// <summary>Resolved through Microsoft DI. The copy delegate is the
    /// clipboard-only inserter.</summary>
    public DictationHistoryMenuBinder(
        Lazy<ITrayIconView> view,
        DictationController dictation,
        ILogger<DictationHistoryMenuBinder> log)
        : this(view, dictation.History, log, DictationTextInserter.CopyOnly)
    {
    }

    /// <summary>Seam-injecting constructor (tests): explicit history and copy
    /// delegate.</summary>
    internal DictationHistoryMenuBinder(
        Lazy<ITrayIconView> view,
        DictationHistory history,
        ILogger<DictationHistoryMenuBinder> log,
        Func<string, bool> copy)
    {
        _view = view;
        _history = history;
        _log = log;
        _copy = copy;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Subscribing before taking the first snapshot means no change is missed: earlier changes
        // are in the snapshot, and later ones raise OnHistoryChanged.
        _view.Value.DictationHistoryItemInvoked += OnItemInvoked;
        _history.Changed += OnHistoryChanged;
        _started = true;
        _view.Value.ApplyDictationHistory(_history.Snapshot());
        return Task.CompletedTask;
    }

    private void OnHistoryChanged(object? sender, EventArgs e)
    {
        // Never throws out of the handler.
        try
        {
            // The whole snapshot is re-applied instead of a delta, so the event args are ignored
            // and repeated events only redraw the same list.
            _view.Value.ApplyDictationHistory(_history.Snapshot());
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Dictation history menu could not be updated");
        }
    }

    // UI thread: the copy and its log line (the length only, never the text) run on the pool,
    // as Mini's tray does it.
    private void OnItemInvoked(object? sender, string text)
        => DictationHistoryCopy.CopyInBackground(text, _log, _copy);

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Idempotent: a repeated StopAsync must not detach the history hook
        // twice or throw on an already-disposed tray view.
        if (!_started)
            return Task.CompletedTask;
        // Cleared before unhooking, so a repeated call returns early even if the view unhook below
        // fails.
        _started = false;

        _history.Changed -= OnHistoryChanged;
        try
        {
            // The view was already created in StartAsync, so this reads the cached instance.
            _view.Value.DictationHistoryItemInvoked -= OnItemInvoked;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Dictation history: tray view already gone");
        }

        return Task.CompletedTask;
    }
}
