/*
 * Builds the notification-area icon and its context menu, and keeps the menu in step with
 * settings, autostart, models and dictation history. Menu state is pulled, not pushed: RefreshMenu
 * re-reads every value each time the menu opens and whenever the models or the history raise
 * Changed, which is routed onto the WPF dispatcher. Clicks write settings through
 * ISettingsStore.QueueUpdate, and the dictation toggle also switches the DictationController at
 * once. Notify and HideNotification wrap the balloon calls so that a shell error is only logged.
 * Dispose detaches the event handlers before it removes the icon.
 */
using System.Drawing;
using System.Windows.Controls;
using Ralsavex.Core.App;
using Ralsavex.Core.Dictation;
using Ralsavex.Core.Storage;
using H.NotifyIcon;
using H.NotifyIcon.Core;
using Microsoft.Extensions.Logging;
using Serilog;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace PelbeRel;

public sealed class MiniTrayIcon : IDisposable
{
    private readonly TaskbarIcon _taskbar;
    private readonly ISettingsStore _settings;
    private readonly DictationController _dictation;
    private readonly MiniModels _models;
    /// <summary>
    /// True when another build owns the dictation hotkeys. It is fixed for the icon's lifetime,
    /// picks the tooltip and keeps the dictation item disabled and unchecked.
    /// </summary>
    private readonly bool _otherBuildHoldsInteraction;
    private readonly ILogger _log;
    private readonly MenuItem _dictationItem;
    private readonly MenuItem _keepClipboardItem;
    private readonly MenuItem _historyItem;
    private readonly MenuItem _modelItem;
    private readonly MenuItem _autostartItem;

    public MiniTrayIcon(
        ISettingsStore settings,
        DictationController dictation,
        MiniModels models,
        Action openModels,
        ILogger log,
        bool otherBuildHoldsInteraction = false)
    {
        _otherBuildHoldsInteraction = otherBuildHoldsInteraction;
        _settings = settings;
        _dictation = dictation;
        _models = models;
        _log = log;

        var about = new MenuItem
        {
            Header = "PelbeRel " + typeof(MiniTrayIcon).Assembly.GetName().Version?.ToString(3),
            IsEnabled = false,
        };

        // This header is replaced in RefreshMenu by one that names the configured key.
        _dictationItem = new MenuItem
        {
            Header = "Диктовка (зажать правый Alt)",
            IsCheckable = true,
        };
        // For a checkable item, WPF flips IsChecked before Click fires, so the handler receives
        // the state the user just chose.
        _dictationItem.Click += (_, _) => ToggleDictation(_dictationItem.IsChecked);

        _keepClipboardItem = new MenuItem
        {
            Header = "Оставлять продиктованное в буфере обмена",
            IsCheckable = true,
        };
        _keepClipboardItem.Click += (_, _) =>
        {
            // Read on the UI thread and captured, so the queued update works on a plain bool and
            // does not touch the control.
            var keep = _keepClipboardItem.IsChecked;
            _settings.QueueUpdate(s => s with { DictationKeepsClipboard = keep });
        };

        _historyItem = new MenuItem { Header = "История диктовок" };

        // RefreshMenu fills in the header and enabled state from the models.
        _modelItem = new MenuItem();
        _modelItem.Click += (_, _) => openModels();

        _autostartItem = new MenuItem
        {
            Header = "Автозапуск при входе в Windows",
            IsCheckable = true,
        };
        _autostartItem.Click += (_, _) => MiniAutostart.SetEnabled(_autostartItem.IsChecked);

        var openLogs = new MenuItem { Header = "Открыть журнал" };
        openLogs.Click += (_, _) => OpenLogFolder();

        var exitItem = new MenuItem { Header = "Выход" };
        exitItem.Click += (_, _) => System.Windows.Application.Current.Shutdown();

        var menu = new ContextMenu();
        menu.Items.Add(about);
        // TrayLineFor yields null when there is nothing to report, and then no disabled line is
        // added under the version.
        var holdLine = OtherBuildNotice.TrayLineFor(otherBuildHoldsInteraction, true);
        if (holdLine is not null)
        {
            menu.Items.Add(new MenuItem { Header = holdLine, IsEnabled = false });
        }

        menu.Items.Add(new Separator());
        menu.Items.Add(_dictationItem);
        menu.Items.Add(_keepClipboardItem);
        menu.Items.Add(_historyItem);
        menu.Items.Add(_modelItem);
        menu.Items.Add(new Separator());
        menu.Items.Add(_autostartItem);
        menu.Items.Add(openLogs);
        menu.Items.Add(new Separator());
        menu.Items.Add(exitItem);
        // Refreshing on every opening picks up changes made outside this menu, such as to the
        // autostart entry or the dictation key.
        menu.Opened += (_, _) => RefreshMenu();

        _taskbar = new TaskbarIcon
        {
            ContextMenu = menu,
            ToolTipText = otherBuildHoldsInteraction
                ? "PelbeRel — диктовка выключена: работает другая сборка Ralsavex"
                : "PelbeRel — диктовка (правый Alt)",
            Visibility = System.Windows.Visibility.Visible,
            Icon = LoadIcon(),
        };
        // The icon is built in code, not placed in a visual tree, so its shell icon is created
        // explicitly here.
        _taskbar.ForceCreate(false);

        // The subscriptions come after every item exists, because a Changed event schedules
        // RefreshMenu. The direct call fills in the initial state.
        _models.Changed += OnModelsChanged;
        _dictation.History.Changed += OnHistoryChanged;
        RefreshMenu();
    }

    /// <summary>
    /// History changes reuse the dispatcher hop of OnModelsChanged, so the rebuild runs on the UI
    /// thread whichever thread raised the event.
    /// </summary>
    private void OnHistoryChanged(object? sender, EventArgs e) => OnModelsChanged();

    private void RefreshHistory()
    {
        // The submenu is rebuilt from a snapshot on each refresh. With no entries it is collapsed,
        // not left empty.
        var entries = _dictation.History.Snapshot();
        _historyItem.Items.Clear();
        foreach (var text in entries)
        {
            var full = text;
            // A TextBlock header shows the preview literally. A string header would treat its
            // first underscore as an access key.
            var item = new MenuItem
            {
                Header = new System.Windows.Controls.TextBlock
                {
                    Text = DictationHistory.Preview(full),
                },
                ToolTip = "Скопировать в буфер обмена",
            };
            // A click copies the full dictated text, not the shortened preview.
            item.Click += (_, _) => DictationHistoryCopy.CopyInBackground(full, _log);

            _historyItem.Items.Add(item);
        }

        _historyItem.Visibility =
            entries.Count > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    /// <summary>
    /// Returns null when the resource is absent or fails to load, which leaves the icon unset. Only
    /// a thrown failure is logged.
    /// </summary>
    private static Icon? LoadIcon()
    {
        try
        {
            var info = System.Windows.Application.GetResourceStream(
                new Uri("pack://application:,,,/PelbeRel;component/Resources/Icons/tray-idle.ico"));
            using var stream = info?.Stream;
            return stream is null ? null : new Icon(stream);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Tray icon resource load failed — using default");
            return null;
        }
    }

    private void ToggleDictation(bool enabled)
    {
        // The setting is queued for storage and the controller is switched directly, so dictation
        // turns on or off at once.
        _settings.QueueUpdate(s => s with { DictationEnabled = enabled });
        _dictation.ApplyEnabled(enabled);
    }

    private void RefreshMenu()
    {
        _dictationItem.IsChecked = _settings.Current.DictationEnabled;
        _dictationItem.Header = "Диктовка (зажать "
            + DictationKey.Parse(_settings.Current.DictationKey).InSentence + ")";
        // While another build owns input, the item is disabled and shown unchecked whatever the
        // stored setting says. The setting itself is not changed.
        _dictationItem.IsEnabled = !_otherBuildHoldsInteraction;
        if (_otherBuildHoldsInteraction)
        {
            _dictationItem.IsChecked = false;
        }

        _autostartItem.IsChecked = MiniAutostart.IsEnabled;

        _keepClipboardItem.IsChecked = _settings.Current.DictationKeepsClipboard;
        RefreshHistory();
        _modelItem.Header = _models.MenuHeader;
        _modelItem.IsEnabled = _models.Downloadable;
    }

    private void OnModelsChanged()
    {
        // Application.Current is null once the application has gone, and then the refresh is
        // skipped. Otherwise it is queued asynchronously on the UI thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            return;
        }

        dispatcher.BeginInvoke(new Action(RefreshMenu));
    }

    /// <summary>
    /// Errors are logged and never reach the caller. The silent call uses the Info icon and passes
    /// false where the audible call passes true.
    /// </summary>
    public void Notify(string title, string message, bool silent = false)
    {
        try
        {
            if (silent)
            {
                _taskbar.ShowNotification(title, message, NotificationIcon.Info, null, false, false, true, false, null);
            }
            else
            {
                _taskbar.ShowNotification(title, message, NotificationIcon.None, null, false, true, true, false, null);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Tray notification failed");
        }
    }

    /// <summary>
    /// Removes any notification balloon the tray icon is currently showing.
    /// </summary>
    public void HideNotification()
    {
        try
        {
            _taskbar.ClearNotifications();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Tray notification removal failed");
        }
    }

    private static void OpenLogFolder()
    {
        try
        {
            // Nothing happens when the log folder does not exist yet.
            if (Directory.Exists(MiniPaths.LogDirectory))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", MiniPaths.LogDirectory)
                {
                    UseShellExecute = true,
                });
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Open log folder failed");
        }
    }

    public void Dispose()
    {
        // Detaching first stops a late Changed event from scheduling RefreshMenu against a
        // disposed icon.
        _models.Changed -= OnModelsChanged;
        _dictation.History.Changed -= OnHistoryChanged;
        _taskbar.Dispose();
    }

}
