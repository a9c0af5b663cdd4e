using Ralsavex.Core.Server;
using Microsoft.Extensions.Logging;

namespace Ralsavex.Core.Polling;

/// <summary>Default <see cref="IPollTaskHandlerRegistry"/> — dispatches over the injected handler set, first-match.</summary>
public sealed class PollTaskHandlerRegistry : IPollTaskHandlerRegistry
{
    /// <summary>
    /// Enumeration order is registration order, which decides which handler wins when several
    /// accept a type.
    /// </summary>
    private readonly IEnumerable<IPollTaskHandler> _handlers;
    private readonly ILogger<PollTaskHandlerRegistry> _log;

    /// <summary>Binds the injected handler set.</summary>
    public PollTaskHandlerRegistry(IEnumerable<IPollTaskHandler> handlers, ILogger<PollTaskHandlerRegistry> log)
    {
        _handlers = handlers;
        _log = log;
    }

    /// <summary>Dispatches to the first handler whose CanHandle(task.Type) returns true; no handler → warns.</summary>
    public Task HandleAsync(PollTask task, CancellationToken cancellationToken) => DispatchAsync(task, null, cancellationToken);

    /// <summary>Dispatches with the server origin.</summary>
    public Task HandleAsync(PollTask task, string serverUrl, CancellationToken cancellationToken) => DispatchAsync(task, serverUrl, cancellationToken);

    /// <summary>
    /// A null serverUrl selects the overload without an origin, so handlers see the same call shape
    /// the caller used.
    /// </summary>
    private async Task DispatchAsync(PollTask task, string? serverUrl, CancellationToken cancellationToken)
    {
        foreach (var handler in _handlers)
        {
            if (!handler.CanHandle(task.Type)) continue;
            // Handler exceptions are not caught here; they propagate to the caller, and no later
            // handler is tried.
            if (serverUrl is null) await handler.HandleAsync(task, cancellationToken).ConfigureAwait(false);
            else await handler.HandleAsync(task, serverUrl, cancellationToken).ConfigureAwait(false);
            // Stops after the first accepting handler; later handlers are never consulted, even if
            // they also accept the type.
            return;
        }

        // No handler registered: the task is only logged.
        _log.LogWarning("PollTaskHandlerRegistry: no handler for task type '{Type}' (id={Id})", task.Type, task.Id);
    }
}
