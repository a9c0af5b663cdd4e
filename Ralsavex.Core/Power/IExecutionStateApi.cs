namespace Ralsavex.Core.Power;

/// <summary>SetThreadExecutionState, behind an interface so the holder can be tested without Windows.</summary>
public interface IExecutionStateApi
{
    /// <summary>Sets the thread's execution state flags; returns the previous flags, or 0 on failure.</summary>
    uint SetThreadExecutionState(uint flags);
}

/// <summary>The kind of a user-session switch, with the values of Windows' WTS_SESSION_* notifications.</summary>
public enum SessionSwitchKind
{
    ConsoleConnect = 1,
    ConsoleDisconnect = 2,
    RemoteConnect = 3,
    RemoteDisconnect = 4,
    SessionLogon = 5,
    SessionLogoff = 6,
    SessionLock = 7,
    SessionUnlock = 8,
    SessionRemoteControl = 9,
}
