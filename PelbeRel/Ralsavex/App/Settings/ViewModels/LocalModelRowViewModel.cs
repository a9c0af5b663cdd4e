/*
 * Mirrors one local model's install state for the Settings list and routes download, cancel and
 * delete to the shared LocalModelInstaller. The constructor subscribes to the installer's Changed
 * and ProgressChanged events and pulls the current state through Refresh; the handlers post their
 * updates through IUiDispatcher instead of setting properties directly. Changes to IsInstalled or
 * IsDownloading fan out to StatusText, CanOfferDownload and every command's CanExecute through
 * StateChanged. Dispose must be called to unsubscribe, otherwise the installer keeps the row alive
 * and keeps refreshing it.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ralsavex.App.Onboarding;
using Ralsavex.Core.Errors;
using Ralsavex.Core.Settings;
using Ralsavex.Core.Transcription;
using Microsoft.Extensions.Logging;
namespace Ralsavex.App.Settings.ViewModels;

/// <summary>
/// One installable local model in Settings: GigaAM and each Parakeet tier. The row drives that
/// engine's download, progress, cancel and delete.
/// </summary>
public sealed partial class LocalModelRowViewModel : ObservableObject, IDisposable
{
    private readonly LocalModelInstaller _installer;
    private readonly IUiDispatcher _dispatcher;
    private readonly IConfirmationDialog _dialog;
    private readonly Func<bool> _downloadsDisabled;
    private readonly Action<LocalEngine> _deleted;
    private readonly ILogger _log;

    /// <param name="downloadsDisabled">True while a new download must not be offered for this row.</param>
    /// <param name="deleted">Called with this row's engine after a successful delete.</param>
    public LocalModelRowViewModel(LocalEngine engine, LocalModelInstaller installer, IUiDispatcher dispatcher,
        IConfirmationDialog dialog, Func<bool> downloadsDisabled, Action<LocalEngine> deleted, ILogger log)
    {
        Engine = engine;
        _installer = installer;
        _dispatcher = dispatcher;
        _dialog = dialog;
        _downloadsDisabled = downloadsDisabled;
        _deleted = deleted;
        _log = log;
        // The Download rule matches CanOfferDownload; _downloadsDisabled is read on every query,
        // but the commands only re-query when StateChanged runs.
        DownloadCommand = new AsyncRelayCommand(DownloadAsync, () => !IsInstalled && !IsDownloading && !_downloadsDisabled());
        CancelCommand = new RelayCommand(() => _installer.Cancel(Engine), () => IsDownloading);
        DeleteCommand = new RelayCommand(Delete, () => IsInstalled && !IsDownloading);
        _installer.Changed += OnInstallerChanged;
        _installer.ProgressChanged += OnInstallerProgress;
        // Seeds the properties, and through their change hooks the commands, from the installer's
        // current state.
        Refresh();
    }

    public LocalEngine Engine { get; }

    /// <summary>Stable key for this engine.</summary>
    public string Key => GigaAmEnginePolicy.KeyOf(Engine);

    /// <summary>
    /// Any engine other than GigaAm must map to a Parakeet variant; .Value throws if
    /// ParakeetVariantOf returns null.
    /// </summary>
    public string Title => Engine == LocalEngine.GigaAm
        ? "GigaAM v3"
        : ParakeetModel.DisplayName(GigaAmEnginePolicy.ParakeetVariantOf(Engine)!.Value);

    /// <summary>
    /// Engines other than GigaAm and Parakeet3 share the default description.
    /// </summary>
    public string Details => Engine switch
    {
        LocalEngine.GigaAm => "Русский язык · ~310 МБ · с пунктуацией · скачивается отдельно",
        LocalEngine.Parakeet3 => "25 языков · ~0,67 ГБ · точнее v3 · скачивается отдельно",
        _ => "25 языков · ~0,67 ГБ · скачивается отдельно"
    };

    /// <summary>
    /// P0 multiplies by 100, so a Progress of 0.42 shows as 42 percent.
    /// </summary>
    public string StatusText => IsDownloading
        ? $"Скачивание… {Progress:P0}"
        : IsInstalled ? "✓ скачана — работает на этом компьютере, без интернета" : "Не скачана";

    public bool CanOfferDownload => !IsInstalled && !IsDownloading && !_downloadsDisabled();

    /// <summary>
    /// The generated setters raise PropertyChanged and the On...Changed hooks below only when the
    /// value actually changes.
    /// </summary>
    [ObservableProperty] private bool _isInstalled;
    [ObservableProperty] private bool _isDownloading;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _isMeetingChoice;
    [ObservableProperty] private bool _isDictationChoice;

    public IAsyncRelayCommand DownloadCommand { get; }
    public IRelayCommand CancelCommand { get; }
    public IRelayCommand DeleteCommand { get; }

    /// <summary>
    /// The installer is the source of truth; Progress is read only while downloading, so it keeps
    /// its last value otherwise.
    /// </summary>
    internal void Refresh()
    {
        IsInstalled = _installer.IsInstalled(Engine);
        IsDownloading = _installer.IsDownloading(Engine);
        if (IsDownloading)
            Progress = _installer.ProgressOf(Engine);
    }

    private void StateChanged()
    {
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(CanOfferDownload));
        DownloadCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsInstalledChanged(bool value) => StateChanged();
    partial void OnIsDownloadingChanged(bool value) => StateChanged();
    partial void OnProgressChanged(double value) => OnPropertyChanged(nameof(StatusText));

    /// <summary>
    /// IsDownloading is set before the await so Download disables at once; the finally Refresh then
    /// replaces these optimistic values with the installer's real state after success, cancellation
    /// or failure.
    /// </summary>
    private async Task DownloadAsync()
    {
        Error = null;
        Progress = 0;
        IsDownloading = true;
        try
        {
            await _installer.InstallAsync(Engine);
        }
        catch (OperationCanceledException)
        {
            // Cancelled by the user. Not an error.
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Model download failed for {Engine}", Engine);
            // The full exception goes to the log, while the user sees the model's title and a
            // UserFacing description.
            Error = "Ошибка скачивания " + Title + ": " + UserFacing.Describe(ex);
        }
        finally
        {
            Refresh();
        }
    }

    /// <summary>
    /// Runs only after the user confirms; only ModelDownloadException is caught here, so other
    /// failures leave the method before Refresh.
    /// </summary>
    private void Delete()
    {
        if (!_dialog.Confirm("Удалить модель", $"Удалить модель {Title}? Её можно скачать заново позже."))
            return;
        try
        {
            _installer.Delete(Engine);
            Error = null;
        }
        catch (ModelDownloadException ex)
        {
            _log.LogWarning(ex, "Model delete failed for {Engine}", Engine);
            Error = ex.Message;
        }

        // The deleted callback fires only when the installer reports the model gone, so a failed
        // delete notifies no one.
        Refresh();
        if (!IsInstalled)
            _deleted(Engine);
    }

    /// <summary>
    /// The posted Refresh is not awaited; the event handler returns at once.
    /// </summary>
    private void OnInstallerChanged(object? sender, EventArgs e)
        => _ = _dispatcher.InvokeAsync(Refresh);

    private void OnInstallerProgress(LocalEngine engine, double value)
    {
        // ProgressChanged is shared by every row, so reports for other engines are ignored.
        if (engine != Engine) return;
        _ = _dispatcher.InvokeAsync(() => Progress = value);
    }

    /// <summary>
    /// Unsubscribes both handlers added in the constructor; both events must be detached for the
    /// installer to stop updating this row.
    /// </summary>
    public void Dispose()
    {
        _installer.Changed -= OnInstallerChanged;
        _installer.ProgressChanged -= OnInstallerProgress;
    }
}
