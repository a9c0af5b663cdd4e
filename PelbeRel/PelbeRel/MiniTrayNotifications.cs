namespace PelbeRel;

using Ralsavex.Core.Notifications;

/// <summary>
/// Mini's tray balloons as an <see cref="IToastNotificationService"/>.
///
/// Before the tray icon exists, or after Mini shutdown, show/hide delegates are
/// unavailable and messages are only logged locally.
/// </summary>
public sealed class MiniTrayNotifications : IToastNotificationService
{
    internal const string NoModelTitle = "Модель распознавания не скачана";
    internal const string NoModelBody =
        "Скачайте модель в окне «Модель распознавания» и повторите диктовку. Голосовой клип сохранён.";

    /// <summary>
    /// Checked only when a dictation failure is shown, so it reflects the model state at that
    /// moment.
    /// </summary>
    private readonly Func<bool> _modelMissing;
    private Action<string, string, bool>? _show;
    private Action? _hide;
    // Tag of the last shown notice, so that a withdrawal can hide exactly it.
    private string? _shownTag;
    /// <summary>
    /// Guards the delegates and _shownTag together, so a withdraw cannot clear a tag that a
    /// concurrent show has just replaced.
    /// </summary>
    private readonly object _gate = new();

    public MiniTrayNotifications(Func<bool> modelMissing) => _modelMissing = modelMissing;

    /// <summary>Raised when a dictation failure is shown while no model is installed
    /// (never triggers a download; picking a model stays explicit).</summary>
    public event Action? ModelNeeded;

    /// <summary>Wire the balloon delegates once the tray has been created.</summary>
    public void Attach(Action<string, string, bool> show, Action hide)
    {
        lock (_gate)
        {
            _show = show;
            _hide = hide;
        }
    }

    public Task ShowAsync(ToastMessage message, CancellationToken cancellationToken = default)
    {
        Show(message.Title, message.Body, message.Silent, ToastTags.For(message), message.SuppressPopup);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The dictation-failed notice is replaced by the missing-model notice when no
    /// model is installed. Other interactive notices keep the ordinary message.
    /// </summary>
    public Task ShowInteractiveAsync(InteractiveToastMessage message, CancellationToken cancellationToken = default)
    {
        if (message.Topic == "dictation-failed" && _modelMissing())
        {
            // The missing-model notice always pops up, even if the original message asked to
            // suppress it, because the user has to act on it.
            Show(NoModelTitle, NoModelBody, message.Silent, ToastTags.For(message), false);
            // Raised after the notice is shown. Handlers only point the user to the model, and no
            // download starts here.
            ModelNeeded?.Invoke();
            return Task.CompletedTask;
        }

        Show(message.Title, message.Body, message.Silent, ToastTags.For(message), message.SuppressPopup);
        return Task.CompletedTask;
    }

    /// <summary>Hide the balloon only when it is the very notice being withdrawn.</summary>
    public Task WithdrawAsync(string tag, string reason, string? causePrefix = null)
    {
        lock (_gate)
        {
            // Tags are compared in normalized form. A withdraw for an older notice leaves a newer
            // balloon visible.
            if (_shownTag != ToastTags.Normalize(tag))
            {
                return Task.CompletedTask;
            }

            _shownTag = null;
            _hide?.Invoke();
        }

        return Task.CompletedTask;
    }

    // Mini shows every request eagerly, so there is nothing to batch: the returned
    // scope only keeps the caller's call shape unchanged.
    public IDisposable BeginBatch() => NoBatch.Instance;

    private void Show(string title, string body, bool silent, string tag, bool suppressPopup)
    {
        // Suppressed messages are dropped before the lock, and _shownTag keeps the previously
        // shown notice.
        if (suppressPopup)
        {
            return;
        }

        lock (_gate)
        {
            if (_show is null)
            {
                Serilog.Log.Information("Mini notice before the tray exists, not shown: {Title}", title);
                return;
            }

            _shownTag = tag;
            // The delegate is called inside the lock, so show and hide calls cannot interleave.
            _show(title, body, silent);
        }
    }

    private sealed class NoBatch : IDisposable
    {
        public static readonly NoBatch Instance = new();

        public void Dispose()
        {
        }
    }
}
