using Ralsavex.Core.Server;

namespace Ralsavex.Core.Polling;

/// <summary>
/// One kind of work the app performs on the server's request, chosen by the task's type string. A new kind of
/// task adds a handler registration rather than a case in shared code.
/// </summary>
public interface IPollTaskHandler
{
    /// <summary>
    /// Selects the handler for a task type string; the registry routes a task to a handler that
    /// returns true.
    /// </summary>
    bool CanHandle(string taskType);

    /// <summary>
    /// Performs the request. Throwing marks the task failed.
    /// </summary>
    Task HandleAsync(PollTask task, CancellationToken cancellationToken);

    /// <summary>
    /// Receives the host's configured server alongside the task. Handlers that make no request keep the default,
    /// which ignores the server and calls <see cref="HandleAsync(PollTask,CancellationToken)"/>.
    /// </summary>
    Task HandleAsync(PollTask task, string serverUrl, CancellationToken cancellationToken)
        => HandleAsync(task, cancellationToken);
}

/// <summary>Dispatches one fetched task to the registered handler.</summary>
public interface IPollTaskHandlerRegistry
{
    /// <summary>
    /// Sends the task to a registered handler; a handler's exception marks the task failed.
    /// </summary>
    Task HandleAsync(PollTask task, CancellationToken cancellationToken);

    /// <summary>The host's configured server, supplied for every task - see <see cref="IPollTaskHandler.HandleAsync(PollTask,string,CancellationToken)"/>.</summary>
    Task HandleAsync(PollTask task, string serverUrl, CancellationToken cancellationToken)
        => HandleAsync(task, cancellationToken);
}
