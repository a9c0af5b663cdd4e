/*
 * Backs the General settings tab. At construction Hydrate copies the edit session's current
 * settings into bindable properties while _isHydrating is set, so the partial change hooks skip
 * writing them back. After that, each hook writes a single field through _session.Update.
 * Microphone, update-offer, rollback and download events are handled through
 * _dispatcher.InvokeAsync before they touch bound state. Release info, check results, rollback
 * outcomes and download progress all share UpdateStatus, and _hasCheckResult and
 * _statusBeforeDownload decide which text wins. Folder moves, the data wipe and support requests
 * report failures in their own status strings, and Dispose detaches every handler the constructor
 * attached.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ralsavex.Core.Audio;
using Ralsavex.Core.Errors;
using Ralsavex.Core.Onboarding;
using Ralsavex.Core.Server;
using Ralsavex.Core.Settings;
using Ralsavex.Core.Storage;
using Ralsavex.App.Lifecycle;
using Ralsavex.App.Onboarding;
using Ralsavex.App.Tray;
using Ralsavex.Core;
using Ralsavex.Core.App;
using Ralsavex.Core.Notifications;
using Ralsavex.Core.Updates;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace Ralsavex.App.Settings.ViewModels;

/// <summary>
/// The "General" tab against the live editing session: microphone list from the OS (active captures only, the
/// saved id kept as a "disconnected" line), the retention choice mapped onto the storage
/// policy, update cadence, the what's-new body, and the support request. Every choice change writes
/// through the session so nothing is lost when the user goes to another tab and comes back.
/// </summary>
public partial class GeneralTabViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The session is the only settings source here: reads go through Current and every edit goes
    /// through Update.
    /// </summary>
    private readonly SettingsEditSession _session;
    private readonly IMicrophoneEnumerator _mics;
    private readonly IUiDispatcher _dispatcher;
    /// <summary>
    /// Services from here on may be null. A feature whose service is missing returns early, hides
    /// itself or shows an "unavailable" text.
    /// </summary>
    private readonly IUpdateChecker? _updates;
    private readonly IServerClient? _server;
    private readonly UpdateOfferState? _offers;
    private readonly IRollbackState? _withdrawn;
    private readonly IUpdateActions? _actions;
    private readonly UpdateDownloadProgress? _downloads;
    /// <summary>
    /// Becomes true after a manual check or a rollback that returned text. From then on
    /// RefreshReleaseInfo stops replacing UpdateStatus with the offer or withdrawn line, so the
    /// explicit result stays visible.
    /// </summary>
    private bool _hasCheckResult;
    private readonly IAutostartService? _autostart;
    private readonly IRecordingsRelocationService? _relocation;
    private readonly IDataWipeService? _wipe;
    private readonly IConfirmationDialog? _confirmation;
    private readonly IMicrophoneConsent? _consent;
    private readonly INotificationPermissionProbe? _notificationPermission;
    private readonly IUserNotificationStateProbe? _notificationState;
    /// <summary>
    /// True only inside Hydrate. Every change hook returns early while it is set, so loading values
    /// neither writes them to the session nor toggles autostart.
    /// </summary>
    private bool _isHydrating;

    [ObservableProperty] private bool _autostartEnabled;
    [ObservableProperty] private string _autostartStatus = "";
    [ObservableProperty] private string _recordingsFolder = "";
    [ObservableProperty] private string _recordingsFolderStatus = "";
    [ObservableProperty] private bool _relocatingRecordings;
    /// <summary>
    /// Kept current by OnRelocatingRecordingsChanged, which raises change notification for this
    /// computed property.
    /// </summary>
    public bool CanChooseRecordingsFolder => _relocation is not null && !RelocatingRecordings;

    /// <summary>
    /// Ignored while a move is already running. Pending session edits are flushed before the
    /// relocation starts.
    /// </summary>
    public async Task ChangeRecordingsFolderAsync(string selectedFolder)
    {
        if (_relocation is null || RelocatingRecordings) return;
        RelocatingRecordings = true;
        RecordingsFolderStatus = "Переносим записи…";
        try
        {
            await _session.FlushAsync(CancellationToken.None);
            var result = await _relocation.RelocateAsync(selectedFolder, CancellationToken.None);
            // The label is re-read from the session, not set from selectedFolder. If no folder is
            // stored, it shows the default recordings directory.
            RecordingsFolder = _session.Current.RecordingsFolder ?? RalsavexPaths.RecordingsDir;
            // Shows the moved-file count, and appends a cloud-sync warning when the result flags
            // one.
            RecordingsFolderStatus = "Перенесено файлов: " + result.FilesMoved + "." +
                                     (result.CloudFolderWarning
                                         ? " Папка синхронизируется с OneDrive: записи могут попасть в облако."
                                         : "");
        }
        catch (Exception ex)
        {
            // On failure the folder label keeps its previous value; only the status line reports
            // the error.
            Log.Warning(ex, "Recordings folder move failed");
            RecordingsFolderStatus = "Не удалось перенести записи: " + UserFacing.Describe(ex) + ".";
        }
        finally
        {
            // Runs on success and failure alike, so choosing a folder is re-enabled either way.
            RelocatingRecordings = false;
        }
    }
    public bool WipeAvailable => _wipe is not null && _confirmation is not null;

    [RelayCommand]
    private async Task WipeDataAsync()
    {
        if (_wipe is null || _confirmation is null) return;
        WipeStatus = "Считаем неотправленные записи…";
        try
        {
            var summary = await _wipe.PreviewAsync().ConfigureAwait(true);
            WipeStatus = "";
            var warning = "Неотправленных записей: " + summary.UnsentRecordings +
                          ". Расшифровок в очереди: " + summary.PendingTranscripts + ".\n" +
                          "Будут удалены настройки, привязка, журналы, аудио и расшифровки этой сборки, включая записи в выбранной папке. Ralsavex завершит работу. Продолжить?";
            // The first dialog shows the counts from PreviewAsync. The second one only restates
            // that deletion is irreversible.
            if (!_confirmation.Confirm("Удаление данных Ralsavex", warning)) return;
            if (!_confirmation.Confirm(
                    "Подтвердите удаление",
                    "Восстановить удалённые данные будет невозможно. Удалить все данные этой сборки Ralsavex?")) return;
            WipeStatus = "Завершаем Ralsavex и удаляем данные…";
            // If WipeAsync returns, the status keeps the "finishing and deleting" text.
            await _wipe.WipeAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Failures from both the preview and the wipe end up here and are shown in WipeStatus.
            Log.Warning(ex, "Profile data wipe could not be started");
            WipeStatus = "Не удалось начать удаление: " + UserFacing.Describe(ex) + ".";
        }
    }

    /// <summary>
    /// Only one language exists, and Hydrate falls back to it when the stored code does not match.
    /// </summary>
    public IReadOnlyList<LanguageOption> Languages { get; } =
        [new LanguageOption("ru", "Русский")];

    /// <summary>
    /// Days &gt; 0 keeps audio that many days, 0 is the indefinite choice, and -1 means delivered
    /// audio is not kept. ToString supplies the combo-box text.
    /// </summary>
    public sealed record RetentionOption(int Days, string Title)
    {
        public override string ToString() => Title;
    }

    /// <summary>
    /// Hydrate may append an extra entry when the stored retention matches none of these.
    /// </summary>
    public ObservableCollection<RetentionOption> RetentionOptions { get; } =
    [
        new(7, "7 дней"),
        new(30, "30 дней"),
        new(90, "90 дней"),
        new(0, "Бессрочно"),
        new(-1, "Не хранить доставленное аудио"),
    ];
    [ObservableProperty] private RetentionOption? _selectedRetention;

    [RelayCommand]
    private void RefreshPermissions()
    {
        var microphone = _consent?.Query();
        MicrophonePermissionText = microphone is null
            ? "Не удалось проверить"
            : microphone.IsAllowed
                ? "Микрофон: доступ разрешён"
                : microphone.Reason ?? "Микрофон: доступ запрещён";
        var notification = _notificationPermission?.Check();
        NotificationPermissionText = notification switch
        {
            NotificationPermission.Allowed => "Уведомления: доступны",
            NotificationPermission.DisabledByUser => "Уведомления выключены в Windows",
            NotificationPermission.DisabledByPolicy => "Уведомления запрещены политикой организации",
            _ => "Уведомления: не удалось проверить",
        };
        // A null result and Unknown both ask the user to check the setting. Any state other than
        // AcceptsNotifications reads as "notifications hidden".
        var quiet = _notificationState?.Query();
        QuietTimeText = quiet switch
        {
            UserNotificationState.AcceptsNotifications => "Windows разрешает показывать уведомления",
            null or UserNotificationState.Unknown => "Не беспокоить: проверьте настройку Windows",
            _ => "Windows сейчас скрывает уведомления",
        };
    }

    [RelayCommand]
    private void OpenRecordingsFolder()
    {
        try
        {
            var folder = RecordingsFolderPolicy.Resolve(_session.Current);
            Directory.CreateDirectory(folder);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folder) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Recordings folder could not be opened from Settings");
            RecordingsFolderStatus = "Не удалось открыть папку записей: " + UserFacing.Describe(ex) + ".";
        }
    }

    [RelayCommand]
    private void OpenMicrophoneSettings()
    {
        OpenWindowsSettings("ms-settings:privacy-microphone");
    }

    [RelayCommand]
    private void OpenNotificationSettings()
    {
        OpenWindowsSettings("ms-settings:notifications");
    }

    /// <summary>
    /// Opens a Windows settings page through the shell. A failure is only logged, and no status
    /// text changes.
    /// </summary>
    private static void OpenWindowsSettings(string uri)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri)
                { UseShellExecute = true });
        }
        catch (Exception ex) { Log.Warning(ex, "Windows settings could not be opened"); }
    }
    /// <summary>
    /// These start as "unknown" until RefreshPermissions replaces them.
    /// </summary>
    [ObservableProperty] private string _microphonePermissionText = "Состояние неизвестно";
    [ObservableProperty] private string _notificationPermissionText = "Состояние неизвестно";
    [ObservableProperty] private string _quietTimeText = "Состояние неизвестно";
    [ObservableProperty] private string _wipeStatus = "";
    /// <summary>
    /// The first entry is always the system default, with an empty Id.
    /// </summary>
    public ObservableCollection<MicrophoneDevice> Microphones { get; } = [];
    [ObservableProperty] private MicrophoneDevice? _selectedMicrophone;
    [ObservableProperty] private bool _keepAudioAfterProcessing;

    /// <summary>
    /// The text that download progress last wrote into UpdateStatus, or null when no download is
    /// shown.
    /// </summary>
    private string? _downloadStatus;

    /// <summary>
    /// Settings, permissions and release info are all loaded before any event is subscribed.
    /// ShowDownloadProgress runs right away so a download already in progress appears.
    /// </summary>
    public GeneralTabViewModel(
        SettingsEditSession session,
        IMicrophoneEnumerator mics,
        IUiDispatcher dispatcher,
        IUpdateChecker? updates = null,
        UpdateOfferState? offers = null,
        IRollbackState? withdrawn = null,
        IUpdateActions? actions = null,
        IServerClient? server = null,
        UpdateDownloadProgress? downloads = null,
        IMicrophoneConsent? consent = null,
        INotificationPermissionProbe? notificationPermission = null,
        IUserNotificationStateProbe? notificationState = null,
        IDataWipeService? wipe = null,
        IConfirmationDialog? confirmation = null,
        IAutostartService? autostart = null,
        IRecordingsRelocationService? relocation = null)
    {
        _autostart = autostart;
        _relocation = relocation;
        _wipe = wipe;
        _confirmation = confirmation;
        _consent = consent;
        _notificationPermission = notificationPermission;
        _notificationState = notificationState;
        _session = session;
        _mics = mics;
        _dispatcher = dispatcher;
        _updates = updates;
        _server = server;
        _offers = offers;
        _withdrawn = withdrawn;
        _actions = actions;
        AppVersion = updates?.CurrentVersion ?? "";
        Hydrate();
        RefreshPermissions();
        RefreshReleaseInfo();
        _mics.DevicesChanged += OnMicsChanged;
        _session.Updated += OnSessionChanged;
        if (_offers is not null) _offers.Changed += OnReleaseInfoChanged;
        if (_withdrawn is not null) _withdrawn.Changed += OnReleaseInfoChanged;
        _downloads = downloads;
        if (_downloads is not null)
        {
            _downloads.Changed += OnDownloadProgressChanged;
            ShowDownloadProgress();
        }
    }

    /// <summary>
    /// Progress events are marshalled through the dispatcher before they touch UpdateStatus.
    /// </summary>
    private void OnDownloadProgressChanged(object? sender, EventArgs e) =>
        _dispatcher.InvokeAsync(ShowDownloadProgress);

    /// <summary>
    /// Saves UpdateStatus when the first progress arrives, and restores it when the download ends,
    /// but only if nothing has replaced the progress text since. Example: "Up to date" is shown, a
    /// download starts and progress overwrites it; when Current becomes null and UpdateStatus still
    /// equals the progress text, "Up to date" comes back. A check result written in the meantime is
    /// left as is.
    /// </summary>
    private void ShowDownloadProgress()
    {
        var update = _downloads?.Current;
        if (update is not null)
        {
            if (_downloadStatus is null) _statusBeforeDownload = UpdateStatus;
            _downloadStatus = OwnDownloadTexts.Describe(update);
            UpdateStatus = _downloadStatus;
        }
        else if (_downloadStatus is not null)
        {
            if (UpdateStatus == _downloadStatus) UpdateStatus = _statusBeforeDownload ?? "";
            _downloadStatus = null;
            _statusBeforeDownload = null;
        }
    }

    private string? _statusBeforeDownload;

    private void Hydrate()
    {
        _isHydrating = true;
        try
        {
            var current = _session.Current;
            UserName = current.UserName ?? "";
            RecordingsFolder = current.RecordingsFolder ?? RalsavexPaths.RecordingsDir;
            try
            {
                var status = _autostart?.GetStatus();
                // The live autostart status wins over the stored flag, which is used only when
                // there is no service. If GetStatus throws, AutostartEnabled keeps its previous
                // value.
                AutostartEnabled = status?.Enabled ?? current.AutostartEnabled;
                AutostartStatus = status?.DisabledByWindows == true
                    ? "Автозапуск отключён в Диспетчере задач Windows."
                    : "";
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Autostart status unavailable");
                AutostartStatus = "Не удалось проверить автозапуск.";
            }
            SelectedLanguage = Languages.FirstOrDefault(l => l.Code == current.TranscriptionLanguage) ?? Languages[0];
            KeepAudioAfterProcessing = current.KeepAudioAfterProcessing;
            // Not keeping audio maps to the -1 option whatever AudioRetentionDays says. Example:
            // keep = true with 14 days matches no entry, so a "14 дней" option is appended and
            // selected. Keep = false with 30 days selects -1.
            var days = current.KeepAudioAfterProcessing ? current.AudioRetentionDays : -1;
            var option = RetentionOptions.FirstOrDefault(o => o.Days == days);
            if (option is null)
            {
                option = new RetentionOption(days, days + " дней");
                RetentionOptions.Add(option);
            }
            SelectedRetention = option;
            AutoCheckUpdates = current.UpdateAutoCheck;
            RefreshMicrophones(current.SelectedMicrophoneId);
        }
        finally
        {
            _isHydrating = false;
        }
    }

    private void RefreshMicrophones(string? savedId)
    {
        Microphones.Clear();
        var fallbackName = _mics.DefaultCaptureDeviceFriendlyName() ?? "система";
        Microphones.Add(new MicrophoneDevice("", "По умолчанию (" + fallbackName + ")", true));
        var active = _mics.EnumerateActiveCapture();
        foreach (var device in active) Microphones.Add(device);
        if (!string.IsNullOrEmpty(savedId) && active.All(d => d.Id != savedId))
            Microphones.Add(new MicrophoneDevice(savedId, "Микрофон отключён (был выбран ранее)", false));
        // Outside hydration this selection triggers OnSelectedMicrophoneChanged, which writes the
        // same id back.
        SelectedMicrophone = Microphones.FirstOrDefault(m => m.Id == (savedId ?? "")) ?? Microphones[0];
    }

    /// <summary>
    /// Uses the id saved in the session, so the choice survives unplugging and replugging a device.
    /// </summary>
    private void OnMicsChanged(object? sender, EventArgs e) =>
        _dispatcher.InvokeAsync(() => RefreshMicrophones(_session.Current.SelectedMicrophoneId));

    private void OnSessionChanged(object? sender, RalsavexSettings settings) { }

    /// <summary>
    /// Both Withdrawn and RollbackRequired count as withdrawn.
    /// </summary>
    private bool IsWithdrawn =>
        _withdrawn?.Current is { Status: OwnUpdateStatus.Withdrawn or OwnUpdateStatus.RollbackRequired };

    private void OnReleaseInfoChanged(object? sender, EventArgs e) =>
        _dispatcher.InvokeAsync(RefreshReleaseInfo);

    private void RefreshReleaseInfo()
    {
        var offer = _offers?.Current;
        var withdrawn = IsWithdrawn;
        WhatsNewTitle = offer is { Notes: { Length: > 0 } } ? OwnUpdateTexts.WhatsNewTitle(offer.Version) : "";
        WhatsNewText = offer?.Notes ?? "";
        if (!_hasCheckResult)
            UpdateStatus = withdrawn ? "Эта версия отозвана — рекомендуем откатить"
                : offer is not null ? OwnUpdateTexts.StatusLine(offer) : "";
        // The warning style applies only while the shown text is exactly the withdrawn line, so a
        // check result suppresses it.
        UpdateStatusIsWarning = withdrawn && UpdateStatus == "Эта версия отозвана — рекомендуем откатить";
        string? rollbackVersion = null;
        // If looking up the rollback option fails, or it has no version, the button text stays
        // empty and HasRollback is false.
        try { rollbackVersion = _actions?.RollbackOption().Version; } catch { }
        RollbackButtonText = rollbackVersion is null ? "" : OwnUpdateTexts.RollbackButton(rollbackVersion);
    }

    [RelayCommand]
    private async Task RollbackAsync()
    {
        if (_actions is null) return;
        var outcome = await _actions.RollbackAsync();
        if (outcome is not null) { _hasCheckResult = true; UpdateStatus = outcome; }
    }

    [RelayCommand]
    private async Task CheckForUpdateAsync()
    {
        if (_updates is null) { UpdateStatus = "Проверка обновлений недоступна в этой сборке"; return; }
        UpdateStatus = "Проверяем…";
        _hasCheckResult = true;
        var result = await _updates.CheckAndStageAsync();
        // An up-to-date result on a withdrawn version still shows the withdrawn line, and the
        // following RefreshReleaseInfo marks it as a warning.
        UpdateStatus = IsWithdrawn && result.Outcome == UpdateCheckOutcome.UpToDate
            ? "Эта версия отозвана — рекомендуем откатить"
            : UpdateCheckTexts.Describe(result);
        RefreshReleaseInfo();
        AppVersion = _updates.CurrentVersion;
    }

    /// <summary>
    /// Re-evaluated whenever SupportText or IsSendingTicket changes, through
    /// NotifyCanExecuteChangedFor.
    /// </summary>
    private bool CanSendSupportTicket() =>
        _server is not null && !IsSendingTicket && SupportTexts.CanSend(SupportText);

    [RelayCommand(CanExecute = nameof(CanSendSupportTicket))]
    private async Task SendSupportTicketAsync()
    {
        if (_server is null) return;
        IsSendingTicket = true;
        SupportStatus = null;
        try
        {
            var outcome = await SupportTicketFlow.SendAsync(_server, SupportText, RalsavexVersion.AppVersion, CancellationToken.None);
            if (outcome.Sent) SupportText = "";
            SupportStatus = outcome.Status;
        }
        finally
        {
            IsSendingTicket = false;
        }
    }

    [ObservableProperty] private string _userName = "";
    [ObservableProperty] private LanguageOption _selectedLanguage = new("ru", "Русский");
    [ObservableProperty] private string _appVersion = "";
    [ObservableProperty] private string _updateStatus = "";
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendSupportTicketCommand))]
    private string _supportText = "";
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendSupportTicketCommand))]
    [NotifyPropertyChangedFor(nameof(SupportButtonText))]
    private bool _isSendingTicket;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SupportStatusIsError))]
    private string? _supportStatus;
    [ObservableProperty] private bool _updateStatusIsWarning;
    [ObservableProperty] private bool _autoCheckUpdates = true;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasWhatsNew))]
    private string _whatsNewTitle = "";
    [ObservableProperty] private string _whatsNewText = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRollback))]
    private string _rollbackButtonText = "";
    public string SupportPlaceholder => "Опишите проблему или вопрос…";
    public int SupportMaxLength => SupportTexts.MaxLength;
    public string SupportButtonText => IsSendingTicket ? "Отправляем…" : "Написать в поддержку";
    /// <summary>
    /// A status counts as an error when it starts with the error prefix word, compared ordinally.
    /// </summary>
    public bool SupportStatusIsError => SupportStatus?.StartsWith("Ошибка", StringComparison.Ordinal) == true;
    public string SupportCaption => "Обращение получит администратор вашего сервера.";
    public bool HasWhatsNew => WhatsNewTitle.Length > 0;
    public bool HasRollback => RollbackButtonText.Length > 0;
    public bool HasOwnServerUpdates => _actions is not null;

    partial void OnAutostartEnabledChanged(bool value)
    {
        if (_isHydrating || _autostart is null) return;
        try
        {
            _autostart.SetEnabled(value);
            AutostartStatus = _autostart.GetStatus().DisabledByWindows
                ? "Автозапуск отключён в Windows. Включите Ralsavex в Диспетчере задач → Автозагрузка."
                : "";
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Autostart setting failed");
            AutostartStatus = "Не удалось изменить автозапуск.";
        }
    }

    /// <summary>
    /// CanChooseRecordingsFolder depends on this flag and has no notification of its own.
    /// </summary>
    partial void OnRelocatingRecordingsChanged(bool value) =>
        OnPropertyChanged(nameof(CanChooseRecordingsFolder));

    partial void OnSelectedRetentionChanged(RetentionOption? value)
    {
        if (_isHydrating || value is null) return;
        _session.Update(s => s with
        {
            AudioRetentionDays = value.Days < 0 ? 30 : value.Days,
            KeepAudioAfterProcessing = value.Days >= 0,
        });
    }

    partial void OnSelectedMicrophoneChanged(MicrophoneDevice? value)
    {
        if (_isHydrating || value is null) return;
        // The default entry's empty id is stored as null, so saved settings mean "system default".
        var id = string.IsNullOrEmpty(value.Id) ? null : value.Id;
        _session.Update(s => s with { SelectedMicrophoneId = id });
    }

    partial void OnUserNameChanged(string value)
    {
        if (_isHydrating) return;
        var trimmed = value?.Trim() ?? "";
        if (string.IsNullOrEmpty(trimmed)) return;
        _session.Update(s => s with { UserName = trimmed });
    }

    partial void OnSelectedLanguageChanged(LanguageOption? value)
    {
        if (_isHydrating || value is null) return;
        _session.Update(s => s with { TranscriptionLanguage = value.Code });
    }

    partial void OnKeepAudioAfterProcessingChanged(bool value)
    {
        if (_isHydrating) return;
        _session.Update(s => s with { KeepAudioAfterProcessing = value });
    }

    partial void OnAutoCheckUpdatesChanged(bool value)
    {
        if (_isHydrating) return;
        _session.Update(s => s with { UpdateAutoCheck = value });
    }

    public void Dispose()
    {
        _mics.DevicesChanged -= OnMicsChanged;
        _session.Updated -= OnSessionChanged;
        if (_offers is not null) _offers.Changed -= OnReleaseInfoChanged;
        if (_withdrawn is not null) _withdrawn.Changed -= OnReleaseInfoChanged;
        if (_downloads is not null) _downloads.Changed -= OnDownloadProgressChanged;
    }
}
