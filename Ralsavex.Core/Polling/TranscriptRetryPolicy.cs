using System.Net;
using Ralsavex.Core.Server;

namespace Ralsavex.Core.Polling;

/// <summary>
/// Retry timing and final-rejection rules for sending transcripts, kept in one
/// place so every caller gets the same answer.
/// </summary>
public static class TranscriptRetryPolicy
{
    /// <summary>
    /// The attempt count after which a transcript send is deferred.
    /// </summary>
    public const int AttemptsBeforeDeferral = 10;

    public static readonly TimeSpan FirstRetryDelay = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan MaxRetryDelay = TimeSpan.FromHours(2);

    /// <summary>
    /// Delay before the next attempt after <paramref name="retryCount"/>
    /// recorded failures: doubling from <see cref="FirstRetryDelay"/>, capped
    /// at <see cref="MaxRetryDelay"/>.
    /// </summary>
    public static TimeSpan BackoffFor(int retryCount)
    {
        // Retry counts 0 and 1 both give 5 minutes. Count 2 gives 10 minutes and count 3 gives 20.
        // From count 6 on, 160 minutes is capped to 120. Math.Pow in double avoids overflow for
        // large counts.
        var multiplier = Math.Pow(2, Math.Max(0, retryCount - 1));
        var ticks = FirstRetryDelay.Ticks * multiplier;
        // The min is taken in double before the cast, so the long conversion is always at most the
        // cap.
        return TimeSpan.FromTicks((long)Math.Min(ticks, MaxRetryDelay.Ticks));
    }

    /// <summary>
    /// 4xx answers are client mistakes that a retry would only repeat, except
    /// the codes that may be answered differently later (401, 404, 405, 408,
    /// 425, 429).
    /// </summary>
    public static bool IsFinalRejection(HttpStatusCode status)
    {
        var code = (int)status;
        if (code is 401 or 404 or 405 or 408 or 425 or 429) return false;
        // Statuses outside 4xx, such as 5xx, are never final rejections.
        return code is >= 400 and < 500;
    }

    /// <summary>
    /// Only when the reply carried a server body; without one the status is not
    /// taken as the server's final answer.
    /// </summary>
    public static bool IsFinalRejection(ServerHttpException ex) =>
        ex.HasServerBody && IsFinalRejection(ex.StatusCode);
}
