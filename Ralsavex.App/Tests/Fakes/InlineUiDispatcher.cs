/*
 * The UI dispatcher as the tests need it: runs each action at once, one at a time, as the one UI
 * thread would.
 */
using Ralsavex.App.Onboarding;

namespace Ralsavex.App.Tests.Fakes;

internal sealed class InlineUiDispatcher : IUiDispatcher
{
    private readonly object _ui = new();

    public Task InvokeAsync(Action action)
    {
        lock (_ui) action();
        return Task.CompletedTask;
    }
}
