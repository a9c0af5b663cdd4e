/*
 * The clock every time-dependent service reads, so tests can supply their own time. In the root
 * namespace, as its callers in Polling, Notifications, Detection and AutoRecord reach it without
 * importing a sub-namespace.
 */
namespace Ralsavex.Core;

/// <summary>Current UTC time, behind an interface so tests can move it.</summary>
public interface IClock
{
    DateTimeOffset UtcNow { get; }
}

/// <summary>The system clock.</summary>
public sealed class SystemClock : IClock
{
    /// <summary>Shared instance for callers constructed without a container.</summary>
    public static readonly SystemClock Instance = new();

    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
