/*
 * Returns a per-install id for update checks, creating a GUID the first time and storing it in
 * settings. The read and the possible write happen inside one queued update, so two first-time
 * callers cannot store different ids.
 */
using Ralsavex.Core.Storage;

namespace Ralsavex.App.Lifecycle;

/// <summary>The install identity sent with own-server update checks: generated once and kept in settings.</summary>
public static class OwnServerUpdateIdentity
{
    /// <summary>The stable install id, generating and persisting one on first use.</summary>
    public static string InstallId(ISettingsStore settings)
    {
        // Decided inside the queue: persisted settings win over an in-memory copy.
        var updated = settings.QueueUpdate(cur => string.IsNullOrEmpty(cur.UpdateInstallId)
            ? cur with { UpdateInstallId = Guid.NewGuid().ToString("D") }
            : cur);
        // The queued change always leaves a non-empty id in the settings it returns, which the !
        // relies on.
        return updated.UpdateInstallId!;
    }
}
