/*
 * Decides when a newly installed version has failed to start often enough to roll back. The
 * methods expect BeginTracking after an install, OnLaunch at every start, and OnHealthy or
 * OnCleanExit once a start ends well; OnRollbackStarted and TakeRollbackNotice cover the rollback
 * itself. Each method takes an UpdateGuardState and returns a new one, leaving persistence to the
 * caller. AttemptRollback is the only method that writes to UpdateGuardStore itself.
 */
namespace Ralsavex.Core.Updates;

/// <summary>
/// Защита от цикла падений после обновления: следит за запусками новой версии и после повторных неудачных пусков решает откатиться.
/// </summary>
public static class UpdateCrashLoopGuard
{
    /// <summary>
    /// With 2, a tracked version gets two unhealthy starts, and the third OnLaunch call returns
    /// Rollback.
    /// </summary>
    public const int UnhealthyLaunchesBeforeRollback = 2;

    public static readonly TimeSpan HealthyAfter = TimeSpan.FromSeconds(60);

    /// <summary>Пробует откат; если проверка или запуск не удались, возвращает состояние к прежнему.</summary>
    public static bool AttemptRollback(UpdateGuardStore store, UpdateGuardState before, Func<bool> verifyAndStart)
    {
        try
        {
            // A false result and an exception from verifyAndStart both count as failure and fall
            // through to the restore.
            if (verifyAndStart())
            {
                return true;
            }
        }
        catch
        {
        }
        // Overwrites the stored state with the snapshot, discarding every change written since it
        // was taken.
        store.Update(_ => before);
        return false;
    }

    public static CrashLoopDecision Decide(int consecutiveUnhealthyLaunches) =>
        consecutiveUnhealthyLaunches >= UnhealthyLaunchesBeforeRollback
            ? CrashLoopDecision.Rollback
            : CrashLoopDecision.Proceed;

    public static UpdateGuardState BeginTracking(UpdateGuardState s, string newVersion, string? rollbackVersion, string? rollbackInstaller) =>
        s with
        {
            TrackedVersion = newVersion,
            PendingInstalledTo = newVersion,
            UnhealthyLaunches = 0,
            LaunchPending = false,
            RollbackVersion = rollbackVersion,
            RollbackInstaller = rollbackInstaller
        };

    public static (UpdateGuardState, CrashLoopDecision) OnLaunch(UpdateGuardState s, string current)
    {
        if (!IsTracked(s, current))
        {
            return (s, CrashLoopDecision.Proceed);
        }
        // A LaunchPending that is still set means the previous start never reached OnHealthy or
        // OnCleanExit, so that start counts as unhealthy. Trace: after BeginTracking, 0+0 gives
        // Proceed, then 0+1=1 gives Proceed, then 1+1=2 gives Rollback.
        var launches = s.UnhealthyLaunches + (s.LaunchPending ? 1 : 0);
        if (Decide(launches) == CrashLoopDecision.Rollback)
        {
            return (StopTracking(s), CrashLoopDecision.Rollback);
        }
        return (s with { UnhealthyLaunches = launches, LaunchPending = true }, CrashLoopDecision.Proceed);
    }

    public static UpdateGuardState OnHealthy(UpdateGuardState s, string current) =>
        IsTracked(s, current) ? StopTracking(s) : s;

    public static UpdateGuardState OnCleanExit(UpdateGuardState s, string current)
    {
        // Resets the count but keeps tracking, unlike OnHealthy, so the next start is still
        // watched.
        if (!IsTracked(s, current) || (!s.LaunchPending && s.UnhealthyLaunches <= 0))
        {
            return s;
        }
        return s with { LaunchPending = false, UnhealthyLaunches = 0 };
    }

    /// <summary>
    /// Clears the pending-install pair so the abandoned version is never recorded as installed, and
    /// sets the pending-rollback pair that RecordConfirmed consumes.
    /// </summary>
    public static UpdateGuardState OnRollbackStarted(UpdateGuardState s, string from, string to) =>
        StopTracking(s) with
        {
            RolledBackTo = to,
            DeclinedVersion = from,
            PendingRolledBackFrom = from,
            PendingRolledBackTo = to,
            PendingInstalledFrom = null,
            PendingInstalledTo = null,
            ConsentedRollbackVersion = null,
            ConsentedIdentity = null
        };

    /// <summary>Забирает записку об откате: версия возвращается, только если откат действительно привёл к текущей.</summary>
    public static (UpdateGuardState, string?) TakeRollbackNotice(UpdateGuardState s, string current)
    {
        if (s.RolledBackTo is not { } rolledBackTo)
        {
            return (s, null);
        }
        // RolledBackTo is cleared even on a mismatch, so a notice is given at most once.
        var notice = OwnServerUpdatePolicy.CompareVersions(rolledBackTo, current) == 0 ? rolledBackTo : null;
        return (s with { RolledBackTo = null }, notice);
    }

    private static bool IsTracked(UpdateGuardState s, string current) =>
        s.TrackedVersion is { } tracked && OwnServerUpdatePolicy.CompareVersions(tracked, current) == 0;

    private static UpdateGuardState StopTracking(UpdateGuardState s) =>
        s with
        {
            TrackedVersion = null,
            UnhealthyLaunches = 0,
            LaunchPending = false,
            RollbackVersion = null,
            RollbackInstaller = null
        };
}
