/*
 * Contract for loading, saving and queuing saves of the current settings.
 */
namespace Ralsavex.Core.Storage;

public interface ISettingsStore
{
    RalsavexSettings Current { get; }
    Task<RalsavexSettings> LoadAsync(CancellationToken cancellationToken);
    Task SaveAsync(RalsavexSettings settings, CancellationToken cancellationToken);
    void QueueSave(RalsavexSettings settings);
    Task FlushAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Applies mutate to Current and queues a save only when Equals reports a change; the mutated
    /// value is returned either way.
    /// </summary>
    RalsavexSettings QueueUpdate(Func<RalsavexSettings, RalsavexSettings> mutate)
    {
        var current = Current;
        var next = mutate(current);
        if (!Equals(next, current))
            QueueSave(next);
        return next;
    }
}
