using System.Text.Json.Serialization;

namespace Ralsavex.Core.Updates;

/// <summary>The guard's persisted bookkeeping.</summary>
public sealed record UpdateGuardState
{
    /// <summary>Content hash of the adopted release the quiet window was last seen for.</summary>
    public string? QuietIdentity { get; init; }

    /// <summary>Whether the adopted release in the quiet window is a rollback.</summary>
    public bool QuietIsRollback { get; init; }

    /// <summary>Announcement time of the currently waiting release.</summary>
    public DateTimeOffset? QuietFirstSeenAt { get; init; }

    /// <summary>Content hash the user has accepted into a running recording.</summary>
    public string? ConsentedIdentity { get; init; }

    /// <summary>Source version of the update just applied.</summary>
    public string? PendingInstalledFrom { get; init; }

    /// <summary>Version just applied.</summary>
    public string? PendingInstalledTo { get; init; }

    /// <summary>Source version of the rollback just applied.</summary>
    public string? PendingRolledBackFrom { get; init; }

    /// <summary>Version the rollback returned to.</summary>
    public string? PendingRolledBackTo { get; init; }

    /// <summary>Version a consented rollback is waiting to apply.</summary>
    public string? ConsentedRollbackVersion { get; init; }

    /// <summary>Content hash of a release that could not be prepared.</summary>
    public string? RejectedRelease { get; init; }
    /// <summary>Content hash of a release already announced — shown once, not on every check.</summary>
    public string? PausedDownloadIdentity { get; init; }
    /// <summary>Release version last seen on the install's own slot.</summary>
    [JsonPropertyName("trackedVersion")]
    public string? TrackedVersion { get; init; }

    /// <summary>Unhealthy starts in a row, counted at launch.</summary>
    [JsonPropertyName("unhealthyLaunches")]
    public int UnhealthyLaunches { get; init; }

    /// <summary>A start reported its state while its shutdown did not yet confirm its close.</summary>
    [JsonPropertyName("launchPending")]
    public bool LaunchPending { get; init; }

    /// <summary>Verified version of the live slot that a rollback can return to.</summary>
    [JsonPropertyName("rollbackVersion")]
    public string? RollbackVersion { get; init; }
    /// <summary>Exact Update-file path of the verified rollback version.</summary>
    [JsonPropertyName("rollbackInstaller")]
    public string? RollbackInstaller { get; init; }
    /// <summary>Release version to which the user chose to go back explicitly.</summary>
    [JsonPropertyName("rolledBackTo")]
    public string? RolledBackTo { get; init; }
    /// <summary>Release version the user declined.</summary>
    [JsonPropertyName("declinedVersion")]
    public string? DeclinedVersion { get; init; }
    /// <summary>Content hash of the update download already reported — not a second entry after a restart.</summary>
    [JsonPropertyName("announcedKey")]
    public string? AnnouncedKey { get; init; }
    /// <summary>When the download was reported to the user.</summary>
    [JsonPropertyName("announcedAt")]
    public DateTimeOffset? AnnouncedAt { get; init; }
}
