/*
 * Dispatches a poll task to the first registered handler whose CanHandle accepts its type. The
 * handler is called with or without a server address, depending on which public overload was used.
 * A task that no handler claims is only logged.
 */
using Ralsavex.Core.Server;
using Microsoft.Extensions.Logging;

namespace Ralsavex.Core.Polling;

/// <summary>
/// Routes each task to the first handler that claims its type. The
/// registration order determines precedence — register the specialised
/// handlers before any future catch-all.
/// </summary>
public sealed class PollTaskHandlerRegistry : IPollTaskHandlerRegistry
{
    /// <summary>
    /// Enumerated in the order the container yields the handlers, which for
    /// Microsoft.Extensions.DependencyInjection is registration order.
    /// </summary>
    private readonly IEnumerable<IPollTaskHandler> _handlers;
    private readonly ILogger<PollTaskHandlerRegistry> _log;

    public PollTaskHandlerRegistry(IEnumerable<IPollTaskHandler> handlers, ILogger<PollTaskHandlerRegistry> log)
    {
        _handlers = handlers;
        _log = log;
    }

    public Task HandleAsync(PollTask task, CancellationToken cancellationToken)
        => DispatchAsync(task, serverUrl: null, cancellationToken);

    public Task HandleAsync(PollTask task, string serverUrl, CancellationToken cancellationToken)
        => DispatchAsync(task, serverUrl, cancellationToken);

    private async Task DispatchAsync(PollTask task, string? serverUrl, CancellationToken cancellationToken)
    {
        foreach (var handler in _handlers)
        {
            if (!handler.CanHandle(task.Type))
            {
                continue;
            }

            // A null address, from the overload without one, selects the handler's own overload
            // without an address.
            if (serverUrl is null)
            {
                await handler.HandleAsync(task, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await handler.HandleAsync(task, serverUrl, cancellationToken).ConfigureAwait(false);
            }

            // Only the first matching handler runs; later handlers that also claim the type are
            // never called.
            return;
        }

        // An unclaimed task ends in a warning only; nothing is thrown to the caller.
        _log.LogWarning("PollTaskHandlerRegistry: no handler for task type '{Type}' (id={Id})", task.Type, task.Id);
    }
}
