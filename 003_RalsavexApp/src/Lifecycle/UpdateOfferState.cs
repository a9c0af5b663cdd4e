/*
 * Holds the own-server release that is currently offered to the user (downloaded and verified),
 * or null when there is none. The update checker and the update service publish it; the tray and
 * the General settings tab show it and repaint on Changed.
 */
using Ralsavex.Core.Updates;

namespace Ralsavex.App.Lifecycle;

/// <summary>Текущее предложение обновления со своего сервера.</summary>
public sealed class UpdateOfferState
{
    private readonly object _gate = new();
    private OwnUpdateDecision? _current;

    /// <summary>Raised after <see cref="Current"/> changed, on the thread that changed it.</summary>
    public event EventHandler? Changed;

    /// <summary>The offered release, or null when nothing is offered.</summary>
    public OwnUpdateDecision? Current
    {
        get
        {
            lock (_gate)
            {
                return _current;
            }
        }
    }

    /// <summary>Publishes <paramref name="offer"/> (null withdraws the offer); an equal value raises nothing.</summary>
    public void Set(OwnUpdateDecision? offer)
    {
        lock (_gate)
        {
            if (Equals(_current, offer))
            {
                return;
            }

            _current = offer;
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }
}
