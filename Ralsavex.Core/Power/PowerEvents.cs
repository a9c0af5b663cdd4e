namespace Ralsavex.Core.Power;

/// <summary>
/// Power-state transitions, normalized across the platform's power and session notifications, so the meeting
/// coordinator can take them through an abstraction that tests can replace.
/// </summary>
public interface IPowerEvents
{
    /// <summary>The system is about to suspend.</summary>
    event EventHandler Suspending;
    /// <summary>The system has resumed.</summary>
    event EventHandler Resuming;
    /// <summary>The user session is ending.</summary>
    event EventHandler SessionEnding;
    /// <summary>The battery has reached a critical level.</summary>
    event EventHandler BatteryCritical;
    /// <summary>The user session was switched; sources that do not report it never raise this.</summary>
    event EventHandler<SessionSwitchedEventArgs> SessionSwitched { add { } remove { } }
}

/// <summary>
/// Carries which kind of session switch happened for SessionSwitched.
/// </summary>
public sealed class SessionSwitchedEventArgs : EventArgs
{
    public SessionSwitchedEventArgs(SessionSwitchKind kind) => Kind = kind;
    public SessionSwitchKind Kind { get; }
}
