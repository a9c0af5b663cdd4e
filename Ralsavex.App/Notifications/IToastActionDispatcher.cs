/*
 * Declares the one entry point through which an invoked toast action (a balloon click carrying
 * the toast's click action and arguments) reaches the app command it names.
 */
using Ralsavex.Core.Notifications;

namespace Ralsavex.App.Notifications;

/// <summary>Routes an invoked toast action to the command it names.</summary>
public interface IToastActionDispatcher
{
    /// <summary>Carries out <paramref name="invoked"/>; an unknown action is only logged.</summary>
    Task DispatchAsync(ToastActionInvoked invoked, CancellationToken cancellationToken);
}
