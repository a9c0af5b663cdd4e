/*
 * Holds the own-server release that is currently offered to the user (downloaded and verified),
 * or null when there is none. The update checker and the update service publish it; the tray and
 * the General settings tab show it and repaint on Changed.
 */
using Ralsavex.Core.Updates;

namespace Ralsavex.App.Lifecycle;

/// <summary>Текущее предложение обновления со своего сервера.</summary>
public sealed class UpdateOfferState : OwnUpdateDecisionState
{
}

/// <summary>
/// One own-server decision, or null, shared by the threads that publish it and the views that show
/// it; <see cref="RollbackState"/> holds its decision the same way.
/// </summary>
public abstract class OwnUpdateDecisionState
{
    private readonly object _gate = new();
    private OwnUpdateDecision? _current;

    /// <summary>Raised after <see cref="Current"/> changed, on the thread that changed it.</summary>
    public event EventHandler? Changed;

    /// <summary>The decision held now, or null when there is none.</summary>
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

    /// <summary>Publishes <paramref name="decision"/> (null withdraws it); an equal value raises nothing.</summary>
    public void Set(OwnUpdateDecision? decision)
    {
        lock (_gate)
        {
            if (Equals(_current, decision))
            {
                return;
            }

            _current = decision;
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }
}
