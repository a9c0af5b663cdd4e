/*
 * Stands in for the platform toast service where no desktop notifications exist. Every show,
 * withdraw or batch call completes at once, and its only effect is a log entry. Titles and bodies
 * go through the truncation helper before they are logged, and the returned task is always already
 * completed.
 */
using Ralsavex.Core.Logging;
using Microsoft.Extensions.Logging;

namespace Ralsavex.Core.Notifications;

/// <summary>
/// Reference no-op implementation that simply logs.
/// </summary>
public sealed class NoOpToastNotificationService : IToastNotificationService
{
    private readonly ILogger<NoOpToastNotificationService> _log;

    public NoOpToastNotificationService(ILogger<NoOpToastNotificationService> log)
    {
        _log = log;
    }

    public Task ShowAsync(ToastMessage message, CancellationToken cancellationToken = default)
    {
        // a notification title may carry path/log content — truncate before writing.
        _log.LogInformation("[Toast NoOp] {Title}: {Body}", LoggingConventions.TruncateTitle(message.Title),
            LoggingConventions.TruncateTitle(message.Body));
        return Task.CompletedTask;
    }

    public Task ShowInteractiveAsync(
        InteractiveToastMessage message,
        CancellationToken cancellationToken = default)
    {
        // Only the number of buttons is logged, not their labels or the primary action.
        _log.LogInformation(
            "[Toast NoOp Interactive] {Title}: {Body} (buttons={Count})",
            LoggingConventions.TruncateTitle(message.Title),
            LoggingConventions.TruncateTitle(message.Body),
            message.Buttons.Count);
        return Task.CompletedTask;
    }

    /// <summary>No OS notification exists here, so a withdrawal is a quiet debug note.</summary>
    public Task WithdrawAsync(string tag, string reason, string? causePrefix = null)
    {
        // Tag and reason are logged as given, and causePrefix is ignored.
        _log.LogDebug("[Toast NoOp] withdraw tag={Tag} reason={Reason}", tag, reason);
        return Task.CompletedTask;
    }

    /// <summary>Nothing to batch without an OS notification service; returns one shared instance.</summary>
    public IDisposable BeginBatch() => NullBatch.Instance;

    /// <summary>Batch handle whose disposal does nothing.</summary>
    private sealed class NullBatch : IDisposable
    {
        /// <summary>
        /// One instance serves every BeginBatch call. Since disposing it does nothing, callers may
        /// dispose it any number of times.
        /// </summary>
        internal static readonly NullBatch Instance = new();
        public void Dispose() { }
    }
}
