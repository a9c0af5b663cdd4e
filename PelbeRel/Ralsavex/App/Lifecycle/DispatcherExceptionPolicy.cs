using System.Net.Http;
using Serilog;

namespace Ralsavex.App.Lifecycle;

/// <summary>
/// Decides which unhandled dispatcher exceptions are tolerable — logged and suppressed instead
/// of tearing the process down: cancellations and transient network failures. Everything else
/// is treated as fatal.
/// </summary>
public sealed class DispatcherExceptionPolicy : IDispatcherExceptionPolicy
{
    public bool IsRecoverable(Exception ex)
    {
        ArgumentNullException.ThrowIfNull(ex);

        if (ex is OperationCanceledException oce)
        {
            // Cancellation is suppressed even when its token was never cancelled; that case is
            // only logged.
            if (!oce.CancellationToken.IsCancellationRequested)
            {
                Log.Warning(oce,
                    "DispatcherExceptionPolicy: suppressed an OperationCanceledException whose CancellationToken.IsCancellationRequested=false. " +
                    "This usually indicates a stale CTS, a 0-ms timeout race, or a Task.WhenAny with a pre-cancelled token.");
            }
            return true;
        }

        if (ex is HttpRequestException httpEx)
        {
            var kind = httpEx.HttpRequestError;
            // Name resolution, connection, secure connection, protocol and proxy tunnel failures
            // are treated as transient; anything else is fatal.
            var recoverable = kind is HttpRequestError.NameResolutionError
                or HttpRequestError.ConnectionError
                or HttpRequestError.SecureConnectionError
                or HttpRequestError.HttpProtocolError
                or HttpRequestError.ProxyTunnelError;
            // Other HttpRequestError kinds, including unknown, are fatal.
            return recoverable;
        }

        // Everything not matched above, including wrapped or aggregate exceptions, is fatal.
        return false;
    }
}
