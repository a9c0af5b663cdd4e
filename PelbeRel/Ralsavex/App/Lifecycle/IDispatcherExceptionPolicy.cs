namespace Ralsavex.App.Lifecycle;

/// <summary>Classifies a fault the WPF dispatcher raised.</summary>
public interface IDispatcherExceptionPolicy
{
    /// <summary>True when the dispatcher may keep this instance running.</summary>
    bool IsRecoverable(Exception ex);
}
