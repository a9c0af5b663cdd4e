using System.Globalization;

namespace Ralsavex.Core.Storage;

// Thresholds and the gigabyte wording live here, next to the policy, not in
// the ViewModel: the ViewModel binds them, it never owns numeric rules.
public static class DiskSpacePolicy
{
    /// <summary>
    /// 2 GiB = 2,147,483,648 bytes. Below this a warning is shown before recording starts.
    /// </summary>
    public const long WarningBytes = 2L * 1024 * 1024 * 1024;
    /// <summary>
    /// 500 MiB = 524,288,000 bytes. Below this recording stops.
    /// </summary>
    public const long CriticalBytes = 500L * 1024 * 1024;
    public static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(1);

    /// <summary>
    /// An unknown (null) free space never warns or stops.
    /// </summary>
    public static bool ShouldWarnBeforeStart(long? availableBytes)
        => availableBytes is { } free && free < WarningBytes;

    public static bool ShouldStopRecording(long? availableBytes)
        => availableBytes is { } free && free < CriticalBytes;

    /// <summary>
    /// Binary gigabytes with one decimal place. For example, 1,610,612,736 bytes gives "1.5", with
    /// a dot whatever the user's culture.
    /// </summary>
    public static string FormatGigabytes(long bytes)
        => (bytes / 1_073_741_824.0).ToString("0.0", CultureInfo.InvariantCulture);
}
