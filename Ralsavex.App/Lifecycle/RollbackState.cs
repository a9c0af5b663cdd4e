/*
 * Holds what the own server says about the running version: withdrawn with a version to roll back
 * to, withdrawn with none, or nothing (null). OwnServerRollbackService keeps it current; the tray
 * shows its rollback item and the General settings tab its warning line from it.
 */
using Ralsavex.Core.Updates;

namespace Ralsavex.App.Lifecycle;

/// <summary>Whether the running version is withdrawn, and the way back if there is one.</summary>
public interface IRollbackState
{
    /// <summary>
    /// Null while the running version is not withdrawn; otherwise a decision with the status
    /// <see cref="OwnUpdateStatus.RollbackAvailable"/> (Version is the target) or
    /// <see cref="OwnUpdateStatus.Withdrawn"/> (no target).
    /// </summary>
    OwnUpdateDecision? Current { get; }

    /// <summary>Raised after <see cref="Current"/> changed.</summary>
    event EventHandler? Changed;
}

/// <summary>Состояние отзыва текущей версии.</summary>
public sealed class RollbackState : OwnUpdateDecisionState, IRollbackState
{
}
