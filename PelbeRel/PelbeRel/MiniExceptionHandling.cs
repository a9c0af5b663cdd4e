using Ralsavex.App.Lifecycle;

namespace PelbeRel;

/// <summary>
/// Shell policy for Mini. Recoverable notifications stay alive; startup and fatal crashes
/// stop the process. Host callbacks are injected so the decision remains unit-testable.
/// </summary>
internal sealed class MiniExceptionHandling
{
    private readonly IDispatcherExceptionPolicy _policy;
    private readonly Action<Exception, string?> _fatal;
    private readonly Action<Exception> _recoverable;

    public MiniExceptionHandling(
        IDispatcherExceptionPolicy policy,
        Action<Exception, string?> fatal,
        Action<Exception> recoverable)
    {
        _policy = policy;
        _fatal = fatal;
        _recoverable = recoverable;
    }

    /// <returns>True when the UI dispatcher may keep running.</returns>
    public bool HandleDispatcher(Exception error)
    {
        // Recoverable errors are reported and the dispatcher keeps running; anything else goes to
        // the fatal callback with its source tag.
        if (_policy.IsRecoverable(error))
        {
            _recoverable(error);
            return true;
        }

        _fatal(error, "dispatcher");
        return false;
    }

    /// <summary>
    /// AppDomain errors are always fatal, with no recoverable path.
    /// </summary>
    public void HandleAppDomain(Exception error) => _fatal(error, "appdomain");
}
