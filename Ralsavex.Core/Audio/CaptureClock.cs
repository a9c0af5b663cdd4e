/*
 * The monotonic clock every capture timing (stall watch, retries, packet ends) is measured on.
 */
using System.Diagnostics;

namespace Ralsavex.Core.Audio;

internal static class CaptureClock
{
    /// <summary>Time since an arbitrary fixed origin; never goes backwards.</summary>
    public static TimeSpan Now() => Stopwatch.GetElapsedTime(0);
}
