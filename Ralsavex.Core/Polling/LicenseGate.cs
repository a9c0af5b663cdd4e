/*
 * The client side of the server's licence check. When the server refuses a delivery because its
 * licence is inactive, uploads are held until the server's Retry-After (or the default wait) has
 * passed, without spending attempts, and only the first refusal of a stretch asks for the notice.
 * The first accepted delivery ends the stretch.
 */
namespace Ralsavex.Core.Polling;

/// <summary>Holds uploads while the paired server reports its licence inactive.</summary>
public interface ILicenseGate
{
    /// <summary>True while the last licence refusal's wait has not passed yet.</summary>
    bool IsHolding { get; }

    /// <summary>When uploads may be tried again; null when the server never refused.</summary>
    DateTimeOffset? RetryNotBefore { get; }

    /// <summary>A delivery was accepted: the licence is active again.</summary>
    void ReportActive();

    /// <summary>
    /// The server refused with an inactive licence. Returns true only for the first refusal of a
    /// stretch, so the caller shows its notice once.
    /// </summary>
    bool ReportInactive(TimeSpan? retryAfter);
}

/// <summary>Defaults of the licence hold.</summary>
public static class LicenseInactive
{
    /// <summary>The hold when the server names no Retry-After.</summary>
    public static readonly TimeSpan DefaultWait = TimeSpan.FromHours(1);
}

/// <summary>The one <see cref="ILicenseGate"/>, shared by the transcript drain and the audio uploader.</summary>
public sealed class LicenseGate : ILicenseGate
{
    private readonly IClock _clock;
    private readonly object _gate = new();
    // Set from a refusal until an accepted delivery: the stretch of an inactive licence.
    private DateTimeOffset? _retryNotBefore;

    public LicenseGate(IClock? clock = null) => _clock = clock ?? SystemClock.Instance;

    public bool IsHolding
    {
        get
        {
            lock (_gate) return _retryNotBefore is { } until && _clock.UtcNow < until;
        }
    }

    public DateTimeOffset? RetryNotBefore
    {
        get
        {
            lock (_gate) return _retryNotBefore;
        }
    }

    public void ReportActive()
    {
        lock (_gate) _retryNotBefore = null;
    }

    public bool ReportInactive(TimeSpan? retryAfter)
    {
        lock (_gate)
        {
            var first = _retryNotBefore is null;
            _retryNotBefore = _clock.UtcNow + (retryAfter ?? LicenseInactive.DefaultWait);
            return first;
        }
    }
}
