/*
 * Turns the pending install and rollback markers in the guard state into one-time health records
 * and diagnostics counts. The check and the clearing both run inside one UpdateGuardStore.Update,
 * so they happen under the store lock.
 */
using Ralsavex.Core.Polling;

namespace Ralsavex.Core.Updates;

/// <summary>
/// Отметки об успешно подтверждённом обновлении или откате.
///</summary>
public static class UpdateHealthMarkers
{
    /// <summary>Один раз фиксирует подтверждённый переход на текущую версию и снимает отметку.</summary>
    public static void RecordConfirmed(UpdateGuardStore store, string current, IUpdateHealthSignalStore health, Diagnostics.IDiagnosticsReporter? diagnostics = null)
        => store.Update(state =>
        {
            // An install is counted only when the running version equals its target and differs
            // from its source; otherwise the markers stay for a later start.
            if (state.PendingInstalledFrom is { } fromInstalled && state.PendingInstalledTo is { } toInstalled
                && OwnServerUpdatePolicy.CompareVersions(current, toInstalled) == 0
                && OwnServerUpdatePolicy.CompareVersions(current, fromInstalled) != 0)
            {
                health.RecordUpdatedFrom(fromInstalled);
                // A failing diagnostics reporter is ignored, so the markers are still cleared.
                try { diagnostics?.Increment("updates", 1L); } catch { }
                state = state with { PendingInstalledFrom = null, PendingInstalledTo = null };
            }
            if (state.PendingRolledBackFrom is { } fromRolledBack && state.PendingRolledBackTo is { } toRolledBack
                && OwnServerUpdatePolicy.CompareVersions(current, toRolledBack) == 0)
            {
                health.RecordRolledBackFrom(fromRolledBack);
                try { diagnostics?.Increment("rollbacks", 1L); } catch { }
                state = state with { PendingRolledBackFrom = null, PendingRolledBackTo = null };
            }
            return state;
        });
}
