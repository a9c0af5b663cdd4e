/*
 * The verdict of one look at the own server's version feed. The policy speaks of UpToDate,
 * ManualOnly, Paused, NotInRollout, Available and RollbackAvailable; the app's update screens use
 * their own names for the same verdicts, kept here as aliases, plus the states only the app
 * reaches (Applied, Withdrawn, RolledBack).
 */
namespace Ralsavex.Core.Updates;

/// <summary>Итог проверки обновления на своём сервере.</summary>
public enum OwnUpdateStatus
{
    /// <summary>Нет версии новее.</summary>
    UpToDate,

    /// <summary>Новая версия есть, но ставится только вручную.</summary>
    ManualOnly,

    /// <summary>Администратор приостановил раскатку.</summary>
    Paused,

    /// <summary>Эта установка ещё не попала в раскатку.</summary>
    NotInRollout,

    /// <summary>Можно скачать, проверить и установить.</summary>
    Available,

    /// <summary>Текущая версия отозвана, есть версия для отката.</summary>
    RollbackAvailable,

    /// <summary>Обновление уже установлено.</summary>
    Applied,

    /// <summary>Текущая версия отозвана.</summary>
    Withdrawn,

    /// <summary>Откат выполнен.</summary>
    RolledBack,

    NoUpdates = UpToDate,
    Latest = ManualOnly,
    RollbackActive = Paused,
    Skipped = NotInRollout,
    DownloadAndInstall = Available,
    Rollback = RollbackAvailable,
    RollbackRequired = RollbackAvailable,
}

/// <summary>
/// Решение по версии из ленты: статус и, для установки, адрес, SHA-256 и подпись установщика.
/// </summary>
public sealed record OwnUpdateDecision(
    OwnUpdateStatus Status,
    string? Version = null,
    Uri? Url = null,
    string? Sha256 = null,
    bool Mandatory = false,
    string? Notes = null,
    string? SignedManifest = null)
{
    /// <summary>The Ed25519 signature over the version and SHA-256 (see <see cref="UpdateSignature"/>).</summary>
    public string? Signature => SignedManifest;
}

/// <summary>Whether a start after an update goes on or rolls back (see <see cref="UpdateCrashLoopGuard"/>).</summary>
public enum CrashLoopDecision
{
    Proceed,
    Rollback,
}

/// <summary>What a background download fetches.</summary>
public enum OwnDownloadKind
{
    /// <summary>A new version.</summary>
    Update,

    /// <summary>A copy of the running version, kept for a later rollback.</summary>
    KeptCopy,

    /// <summary>The version to roll back to.</summary>
    Rollback,
}

/// <summary>Where a background download stands.</summary>
public enum OwnDownloadPhase
{
    Downloading,
    Verifying,
}

/// <summary>How long the user has been away, for the quiet install window.</summary>
public interface IQuietWindowProbe
{
    /// <summary>Time since the last keyboard or mouse input.</summary>
    TimeSpan IdleFor { get; }

    /// <summary>Whether the session is locked.</summary>
    bool IsLocked { get; }
}

/// <summary>The file and process operations of <see cref="SilentSetupRunner"/>.</summary>
public interface ISilentSetupHost
{
    /// <summary>Prepares the app's own relaunch watcher in <paramref name="helperDir"/>; null when there is none.</summary>
    string? PrepareManagedWatcher(string processPath, string helperDir);

    bool FileExists(string path);

    void CopyFile(string from, string to);

    /// <summary>Starts a process detached from this one.</summary>
    IStartedProcess Start(string fileName, string arguments);
}

/// <summary>A process <see cref="ISilentSetupHost.Start"/> started; disposing releases its handle.</summary>
public interface IStartedProcess : IDisposable
{
    int Id { get; }

    bool WaitForExit(TimeSpan timeout);

    int ExitCode { get; }

    /// <summary>The start time, or <see cref="DateTime.MinValue"/> when it cannot be read.</summary>
    DateTime StartTimeUtc { get; }

    void Kill();
}
