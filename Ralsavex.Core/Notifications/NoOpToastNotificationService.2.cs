/*
 * Stands in for a real toast service by writing each request to the log and returning an
 * already-completed task, so callers can await it without anything being shown or withdrawn.
 * Batching hands back one shared disposable that does nothing.
 */
using Ralsavex.Core.Logging;
using Microsoft.Extensions.Logging;

namespace Ralsavex.Core.Notifications;

/// <summary>Fallback when toasts cannot run (e.g., headless test runs).</summary>
public sealed class NoOpToastNotificationService : IToastNotificationService
{
    private readonly ILogger<NoOpToastNotificationService> _log;

    public NoOpToastNotificationService(ILogger<NoOpToastNotificationService> log)
    {
        _log = log;
    }

    public Task ShowAsync(ToastMessage message, CancellationToken cancellationToken = default)
    {
        // The body is also shortened with TruncateTitle, so long bodies are cut the same way as
        // titles.
        _log.LogInformation("[Toast NoOp] {Title}: {Body}",
            LoggingConventions.TruncateTitle(message.Title),
            LoggingConventions.TruncateTitle(message.Body));
        return Task.CompletedTask;
    }

    public Task ShowInteractiveAsync(InteractiveToastMessage message, CancellationToken cancellationToken = default)
    {
        // Only the button count is logged, not the buttons' contents.
        _log.LogInformation("[Toast NoOp Interactive] {Title}: {Body} (buttons={Count})",
            LoggingConventions.TruncateTitle(message.Title),
            LoggingConventions.TruncateTitle(message.Body),
            message.Buttons.Count);
        return Task.CompletedTask;
    }

    public Task WithdrawAsync(string tag, string reason, string? causePrefix = null)
    {
        // The cause prefix is ignored.
        _log.LogDebug("[Toast NoOp] withdraw tag={Tag} reason={Reason}", tag, reason);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Every call returns the same instance, so disposing it more than once is harmless.
    /// </summary>
    public IDisposable BeginBatch() => NullBatch.Instance;

    private sealed class NullBatch : IDisposable
    {
        public static readonly NullBatch Instance = new();

        public void Dispose()
        {
        }
    }
}
