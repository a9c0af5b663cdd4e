/*
 * Tracks one notification balloon through TryBegin, Shown, then either Clicked or Closed, under a
 * single lock so callbacks from any thread see consistent flags. Hide keeps the balloon
 * outstanding, so a new TryBegin still fails until Closed or a click retires it.
 */
using System;

namespace Ralsavex.App.Notifications;

/// <summary>
/// Click-routing state for the single outstanding balloon (Windows shows one at a time).
/// A click is only admitted between Shown and Closed.
/// </summary>
internal sealed class BalloonDeliveryState
{
    private readonly object _gate = new();
    /// <summary>
    /// Set from TryBegin until Reset, and blocks new requests meanwhile.
    /// </summary>
    private bool _outstanding;
    private bool _shown;
    /// <summary>
    /// Lets a click after Hide still retire the balloon while returning no callback.
    /// </summary>
    private bool _canceled;
    private Action? _callback;

    /// <summary>
    /// A request. False while an earlier balloon is still outstanding — winning the race then
    /// would let a stale click be routed as if it belonged to this balloon.
    /// </summary>
    internal bool TryBegin(Action? clicked)
    {
        lock (_gate)
        {
            if (_outstanding)
                return false;
            _outstanding = true;
            _shown = false;
            _canceled = false;
            _callback = clicked;
            return true;
        }
    }

    /// <summary>The outstanding balloon is now shown.</summary>
    internal void Shown()
    {
        lock (_gate)
        {
            // Shown with nothing outstanding is ignored, so a late event cannot arm clicks for a
            // retired balloon.
            if (_outstanding)
                _shown = true;
        }
    }

    /// <summary>
    /// Supersession: drops the callback of the outstanding balloon. True if a current balloon exists.
    /// </summary>
    internal bool Hide()
    {
        lock (_gate)
        {
            if (!_outstanding)
                return false;
            _canceled = true;
            _callback = null;
            return true;
        }
    }

    /// <summary>Hide lifecycle reached BalloonClosed.</summary>
    internal void Closed()
    {
        lock (_gate)
            Reset();
    }

    /// <summary>
    /// The matched click. Returns the callback to run, or null to suppress (not shown or
    /// canceled). Retires the balloon either way: a clicked balloon cannot receive another.
    /// </summary>
    internal Action? Clicked()
    {
        lock (_gate)
        {
            if (!_outstanding || !_shown)
                return null;
            // For example, TryBegin(a), Shown, Hide, Clicked returns null but still resets, so the
            // next TryBegin succeeds.
            var fire = _canceled ? null : _callback;
            Reset();
            return fire;
        }
    }

    private void Reset()
    {
        _outstanding = false;
        _shown = false;
        _canceled = false;
        _callback = null;
    }
}
