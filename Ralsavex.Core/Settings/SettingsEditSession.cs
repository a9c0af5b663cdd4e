/*
 * Gives several settings tabs one shared edit path. Each Update is queued into the store under a
 * lock, and Updated carries the new settings only when the mutation returned a value not equal to
 * its input.
 */
using Ralsavex.Core.Storage;

namespace Ralsavex.Core.Settings;

/// <summary>
/// Общая правка настроек для нескольких вкладок: изменения ставятся в очередь хранилища,
/// а при реальном изменении подписчики получают новое состояние.
/// </summary>
public sealed class SettingsEditSession
{
    private readonly ISettingsStore _store;
    private readonly object _gate = new();

    public SettingsEditSession(ISettingsStore store) => _store = store;

    public RalsavexSettings Current => _store.Current;

    public event EventHandler<RalsavexSettings>? Updated;

    public void Update(Func<RalsavexSettings, RalsavexSettings> mutate)
    {
        RalsavexSettings? updated = null;
        lock (_gate)
        {
            _store.QueueUpdate(current =>
            {
                var next = mutate(current);
                if (!Equals(next, current))
                    updated = next;
                return next;
            });
        }

        // updated stays null when the mutation changed nothing or had not run by the time
        // QueueUpdate returned; the event is raised after the lock is released.
        if (updated is null) return;
        Updated?.Invoke(this, updated);
    }

    public Task FlushAsync(CancellationToken ct) => _store.FlushAsync(ct);
}
