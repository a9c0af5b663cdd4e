/*
 * Holds the latest download progress and raises Changed only when a reported value differs.
 * IsWorthReporting throttles reports, by whole percent when the size is known and by 5 MiB steps
 * otherwise.
 */
namespace Ralsavex.Core.Updates;

/// <summary>Что фоновая загрузка сейчас делает для версии.</summary>
public sealed record OwnDownloadProgress(OwnDownloadKind Kind, string Version, OwnDownloadPhase Phase, long Received, long? Total)
{
    /// <summary>
    /// Null unless Total is positive. For example, 3 MiB received of 12 MiB gives 25, and the clamp
    /// caps the value at 100 if Received exceeds Total.
    /// </summary>
    public int? Percent => Total is > 0 ? (int)Math.Clamp(Received * 100L / Total.Value, 0, 100) : null;
}

/// <summary>
/// Текущее состояние фоновой загрузки и уведомление о его смене.
/// </summary>
public sealed class UpdateDownloadProgress
{
    /// <summary>Шаг в байтах, с которым сообщается о загрузке, когда размер неизвестен.</summary>
    public const long UnknownSizeStep = 5L * 1024 * 1024;

    private readonly object _gate = new();
    private OwnDownloadProgress? _current;

    public event EventHandler? Changed;

    public OwnDownloadProgress? Current
    {
        get
        {
            lock (_gate)
            {
                return _current;
            }
        }
    }

    /// <summary>Stores what the download does now; null when it has ended.</summary>
    public void Report(OwnDownloadProgress? progress)
    {
        lock (_gate)
        {
            if (Equals(_current, progress))
            {
                return;
            }
            _current = progress;
        }
        // Raised after the lock is released, so handlers run without holding it.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public static bool IsWorthReporting(OwnDownloadProgress? last, OwnDownloadProgress next)
    {
        if (last is null || last.Phase != next.Phase || last.Kind != next.Kind || last.Version != next.Version)
        {
            return true;
        }
        if (next.Percent is { } percent)
        {
            return percent != last.Percent;
        }
        // With an unknown size, a last value of 3 MiB and a next value of 8 MiB differ by exactly
        // the step, so the new value is reported.
        return next.Received - last.Received >= UnknownSizeStep;
    }
}
