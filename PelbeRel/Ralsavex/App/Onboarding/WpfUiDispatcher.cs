using System.Windows.Threading;

namespace Ralsavex.App.Onboarding;

/// <summary><see cref="IUiDispatcher"/> over a WPF <see cref="Dispatcher"/>: offloaded work posts its UI
/// effects through this and resumes with the result once they have been applied.</summary>
public sealed class WpfUiDispatcher : IUiDispatcher
{
    /// <summary>
    /// Lazy so the factory overload can defer resolving the dispatcher until the first post; the
    /// direct overload just wraps the given instance.
    /// </summary>
    private readonly Lazy<Dispatcher> _dispatcher;

    public WpfUiDispatcher(Dispatcher dispatcher) => _dispatcher = new Lazy<Dispatcher>(() => dispatcher);

    /// <param name="dispatcherFactory">Resolved on first use, then cached.</param>
    public WpfUiDispatcher(Func<Dispatcher> dispatcherFactory)
        => _dispatcher = new Lazy<Dispatcher>(dispatcherFactory);

    /// <summary>
    /// Awaiting the dispatcher operation means the caller resumes only after the action has run on
    /// the UI thread.
    /// </summary>
    public async Task InvokeAsync(Action action) => await _dispatcher.Value.InvokeAsync(action);
}
