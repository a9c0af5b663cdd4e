/*
 * Timing for polling: the normal interval, the backoff interval, and how many consecutive failures
 * switch to backoff.
 */
namespace Ralsavex.Core.Polling;

public sealed class PollWorkerOptions
{
    public TimeSpan NormalInterval { get; set; } = TimeSpan.FromMinutes(5);
    public TimeSpan BackoffInterval { get; set; } = TimeSpan.FromMinutes(15);
    public int FailuresBeforeBackoff { get; set; } = 3;
}
