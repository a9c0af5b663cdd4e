/*
 * The update check behind the "Check for updates" button of the General settings tab. The build
 * profile registers one implementation: the Velopack feed, or the organisation's own update server.
 * A check returns one UpdateCheckResult; UpdateCheckTexts turns it into the status line under the
 * button.
 */
using System.Threading;
using System.Threading.Tasks;
using Ralsavex.Core.Updates;

namespace Ralsavex.App.Lifecycle;

/// <summary>Проверка обновлений по кнопке в настройках.</summary>
public interface IUpdateChecker
{
    /// <summary>The running version.</summary>
    string CurrentVersion { get; }

    /// <summary>
    /// Checks for a newer version and takes it as far as the implementation goes (download, consent,
    /// install). Failures come back as <see cref="UpdateCheckOutcome.Failed"/>; only the caller's
    /// own cancellation is thrown.
    /// </summary>
    Task<UpdateCheckResult> CheckAndStageAsync(CancellationToken ct = default);
}

/// <summary>Чем закончилась проверка обновлений.</summary>
public enum UpdateCheckOutcome
{
    /// <summary>No newer version.</summary>
    UpToDate,
    /// <summary>A newer version is offered; nothing is downloaded or installed yet.</summary>
    Offered,
    /// <summary>The newer version is downloaded and verified, not installed.</summary>
    ReadyToInstall,
    /// <summary>The installer has been started.</summary>
    Installing,
    /// <summary>Consent is given; the install waits until the recording or processing ends.</summary>
    WaitingForRecording,
    /// <summary>A recording or its processing started and paused the download.</summary>
    PausedForWork,
    /// <summary>Another check or install is already running.</summary>
    InProgress,
    /// <summary>A newer version exists but is not offered to this install yet.</summary>
    NotYetOffered,
    /// <summary>A newer version exists but is installed only by hand.</summary>
    ManualOnly,
    /// <summary>The release or its installer changed after the download; nothing was started.</summary>
    InstallerChanged,
    /// <summary>The check, the download or the installer start failed; see Error.</summary>
    Failed,
}

/// <summary>
/// One check's result. Version is the version the outcome is about (the running one for
/// UpToDate), Error the user-facing reason of a failure, Notes the release notes when known.
/// </summary>
public sealed record UpdateCheckResult(
    UpdateCheckOutcome Outcome,
    string? Version = null,
    string? Error = null,
    bool Mandatory = false,
    string? Notes = null);

/// <summary>Строка состояния под кнопкой «Проверить обновления».</summary>
public static class UpdateCheckTexts
{
    public static string Describe(UpdateCheckResult result) => result.Outcome switch
    {
        UpdateCheckOutcome.UpToDate => result.Version is null
            ? "Установлена последняя версия"
            : "Установлена последняя версия — " + result.Version,
        // The same line the settings tab shows for an offer it already holds.
        UpdateCheckOutcome.Offered => OwnUpdateTexts.StatusLine(
            new OwnUpdateDecision(OwnUpdateStatus.Available, result.Version, Mandatory: result.Mandatory)),
        UpdateCheckOutcome.ReadyToInstall => "Версия " + result.Version + " скачана и готова к установке",
        UpdateCheckOutcome.Installing => "Устанавливаем версию " + result.Version + " — Ralsavex перезапустится",
        UpdateCheckOutcome.WaitingForRecording => OwnUpdateTexts.UpdateBusy,
        UpdateCheckOutcome.PausedForWork => OwnUpdateTexts.UpdateAskAfterWork,
        UpdateCheckOutcome.InProgress => OwnUpdateTexts.CheckInProgress,
        UpdateCheckOutcome.NotYetOffered => "Новая версия пока не предлагается этому компьютеру",
        UpdateCheckOutcome.ManualOnly => "Версия " + result.Version + " устанавливается только вручную — обратитесь к администратору",
        UpdateCheckOutcome.InstallerChanged => OwnUpdateTexts.DownloadChanged,
        // A failure with a version happened after the check found the release: the download or
        // the installer start.
        _ => result.Version is null
            ? OwnUpdateTexts.CheckFailed + (result.Error is null ? "" : ": " + result.Error)
            : OwnUpdateTexts.DownloadFailed(result.Error ?? "неизвестная ошибка"),
    };
}
