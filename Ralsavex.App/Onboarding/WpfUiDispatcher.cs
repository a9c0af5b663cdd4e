/*
 * Runs actions on a WPF Dispatcher for IUiDispatcher callers; the dispatcher is resolved lazily,
 * so the factory constructor defers lookup until the first InvokeAsync call.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Ralsavex.App.Onboarding;

public sealed class WpfUiDispatcher : IUiDispatcher
{
    private readonly Lazy<Dispatcher> _dispatcher;

    public WpfUiDispatcher(Dispatcher dispatcher) =>
        _dispatcher = new Lazy<Dispatcher>(() => dispatcher);

    public WpfUiDispatcher(Func<Dispatcher> dispatcherFactory) =>
        _dispatcher = new Lazy<Dispatcher>(dispatcherFactory);

    public async Task InvokeAsync(Action action) =>
        await _dispatcher.Value.InvokeAsync(action);
}
