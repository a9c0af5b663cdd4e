namespace Ralsavex.App.Onboarding;

/// <summary>
/// Runs an action on the UI thread.
/// </summary>
public interface IUiDispatcher
{
    /// <summary>
    /// The task completes when the action has run on the UI thread.
    /// </summary>
    Task InvokeAsync(Action action);
}
