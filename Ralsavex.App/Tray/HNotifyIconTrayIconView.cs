/*
 * Wraps an H.NotifyIcon TaskbarIcon as the application's tray view. The constructor builds every
 * context-menu item once, binds most headers and visibilities to one TrayMenuModel, and turns each
 * click into a public event for the host. Callers push state through Apply, ApplyDictationHistory
 * and ApplyMyTranscripts, which move onto the UI thread and then rewrite the model or rebuild a
 * submenu. The glyph is the model's IconKey passed through a converter built over the _iconBytes
 * dictionary, which the theme handler refills and then re-triggers. Balloons go through one
 * BalloonDeliveryState, and Dispose must run to detach from the static SystemEvents.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using H.NotifyIcon;
using Microsoft.Win32;
using Serilog;

namespace Ralsavex.App.Tray;

/// <summary>
/// Production tray icon view. Builds a <see cref="TaskbarIcon"/> on
/// construction, exposes the tray glyph by binding <see cref="TaskbarIcon.Icon"/>
/// through an <see cref="IconKeyToDrawingIconConverter"/> to
/// <see cref="TrayMenuModel.IconKey"/>, and fires the corresponding
/// events from the right-click menu. The
/// click/double-click commands (bound natively by H.NotifyIcon) both raise
/// <see cref="OpenMainInvoked"/>.
/// </summary>
/// <remarks>
/// <para>
/// <b>Live theme observation.</b> The view subscribes to
/// <see cref="SystemEvents.UserPreferenceChanged"/> in the constructor and
/// reloads the per-theme .ico bytes on
/// <see cref="UserPreferenceCategory.Accessibility"/> /
/// <see cref="UserPreferenceCategory.Color"/> /
/// <see cref="UserPreferenceCategory.Desktop"/> /
/// <see cref="UserPreferenceCategory.General"/> /
/// <see cref="UserPreferenceCategory.Window"/> — flipping Windows light/dark
/// swaps the tray glyph without an app restart.
/// The handler re-targets <see cref="_model"/>.<see cref="TrayMenuModel.IconKey"/>
/// to a sentinel first then back to the previous key — that forces the binding
/// engine to re-run the converter against the new-theme bytes.
/// <see cref="DisposeCore"/> removes the handler so transient instances don't
/// leak onto the static <c>SystemEvents</c> registry.
/// </para>
/// </remarks>
public sealed class HNotifyIconTrayIconView : ITrayIconView, IDisposable
{
    /// <summary>
    /// Created at the end of the constructor, after the menu is assembled; every balloon and
    /// dispatcher call below goes through it, and DisposeCore disposes it exactly once.
    /// </summary>
    private readonly TaskbarIcon _taskbar;

    // Latches at dispose so a stale dispatcher callback that fires AFTER
    // DisposeCore cannot touch the disposed `_taskbar`. The flag is read by
    // Apply / OnSystemUserPreferenceChanged / DisposeCore on the UI thread
    // before touching any field.
    private bool _disposed;
    // Monotonic generation latch — bumped on every theme-changed event.
    // The dispatched UI-thread callback captures its bump value and refuses
    // to commit if a newer event has landed since (Windows can fire several
    // UserPreferenceChanged events in quick succession as a theme flips,
    // and out-of-order callbacks would otherwise leave the tray on the wrong
    // theme after the system has already settled on the correct one).
    private int _themeGeneration;

    /// <summary>
    /// Maps the four logical keys (idle, recording, processing, error) to raw .ico bytes. The field
    /// is readonly, so a theme change writes new bytes into this same instance, which is the one
    /// handed to the converter at construction.
    /// </summary>
    private readonly Dictionary<string, byte[]> _iconBytes;
    /// <summary>
    /// Records the theme last committed to the tray, set at construction and again by each theme
    /// callback that survives the generation check.
    /// </summary>
    private bool _isLightTheme;
    /// <summary>
    /// Kept in a field so DisposeCore can unsubscribe the exact delegate instance that was
    /// subscribed; a freshly created delegate from the method group would also match, but the
    /// stored one makes the pairing explicit.
    /// </summary>
    private readonly UserPreferenceChangedEventHandler _themeChangedHandler;

    // Menu items the state-to-view mapping toggles. All created once in the
    // constructor; Apply never allocates new menu items.
    private readonly System.Windows.Controls.MenuItem _statusItem;
    /// <summary>
    /// Main record/stop item; its header, enabled state, tooltip and gesture text all come from the
    /// model, and a click raises ActionInvoked.
    /// </summary>
    private readonly System.Windows.Controls.MenuItem _actionItem;
    private readonly System.Windows.Controls.MenuItem _pauseItem;
    private readonly System.Windows.Controls.MenuItem _rollbackItem;
    private readonly System.Windows.Controls.MenuItem _pairingItem;
    private readonly System.Windows.Controls.MenuItem _lastFailureItem;
    private readonly System.Windows.Controls.MenuItem _notificationsDisabledItem;
    private readonly System.Windows.Controls.MenuItem _updateItem;
    /// <summary>
    /// Disabled informational item that shows only when the state carries a staged-update header;
    /// it has no click handler.
    /// </summary>
    private readonly System.Windows.Controls.MenuItem _stagedUpdateItem;
    /// <summary>
    /// Disabled informational item, visible only when the state carries a header for it; like the
    /// staged-update item it never raises an event.
    /// </summary>
    private readonly System.Windows.Controls.MenuItem _otherBuildItem;
    private readonly System.Windows.Controls.MenuItem _openMainItem;
    private readonly System.Windows.Controls.MenuItem _callItem;
    /// <summary>
    /// Bound to the same visibility as the call item, so the separator under it disappears whenever
    /// the call entry is hidden.
    /// </summary>
    private readonly System.Windows.Controls.Separator _callSeparator;
    private readonly System.Windows.Controls.MenuItem _retrySendItem;
    private readonly System.Windows.Controls.MenuItem _dictationHistoryItem;

    // Single VM for the whole right-click menu.
    private readonly TrayMenuModel _model;

    /// <summary>
    /// Tracks whether a balloon is on screen and which click callback belongs to it; the
    /// TaskbarIcon's shown, closed and clicked events feed it, and ShowBalloon and
    /// DismissBalloonCore consult it before touching the shell.
    /// </summary>
    private readonly Ralsavex.App.Notifications.BalloonDeliveryState _balloonDelivery;
    /// <summary>
    /// Unlike most items this one is not bound to the model; ApplyCore sets its Visibility directly
    /// from MicrophoneDeniedVisible.
    /// </summary>
    private System.Windows.Controls.MenuItem _microphoneDeniedItem;
    private readonly System.Windows.Controls.MenuItem _myTranscriptsItem;

    /// <summary>
    /// Everything must be built on the UI thread, since WPF controls, bindings and the TaskbarIcon
    /// are all created here.
    /// </summary>
    public HNotifyIconTrayIconView()
    {
        // Created first because every SetBinding below uses it as its Source.
        _model = new TrayMenuModel();
        _balloonDelivery = new Ralsavex.App.Notifications.BalloonDeliveryState();
        _myTranscriptsItem = new System.Windows.Controls.MenuItem { Header = "Мои расшифровки" };
        // Detects the theme before loading icons, so the first glyph already matches the current
        // light or dark setting.
        _isLightTheme = IsSystemUsingLightTheme();
        // Throws InvalidOperationException out of the constructor if any of the four icon
        // resources is missing.
        _iconBytes = LoadIconsForCurrentTheme(_isLightTheme);

        _themeChangedHandler = OnSystemUserPreferenceChanged;
        // Subscribed before the icon exists; a theme event that arrives early only refills the
        // dictionary and flips IconKey on the model.
        SystemEvents.UserPreferenceChanged += _themeChangedHandler;

        // Disabled so the status line reads as a label rather than a clickable item.
        _statusItem = new System.Windows.Controls.MenuItem { IsEnabled = false };
        _actionItem = new System.Windows.Controls.MenuItem();
        _pauseItem = new System.Windows.Controls.MenuItem();
        _openMainItem = new System.Windows.Controls.MenuItem
        {
            Header = "Открыть Ralsavex",
            ToolTip = "Показать главное окно",
        };

        _rollbackItem = new System.Windows.Controls.MenuItem
        {
            ToolTip = "Эта версия отозвана администратором. Установить предыдущую.",
        };
        _pairingItem = new System.Windows.Controls.MenuItem
        {
            Header = "⚠ Требуется привязка — открыть мастер настройки",
            ToolTip = "Открыть мастер настройки и ввести новый код привязки",
        };
        _lastFailureItem = new System.Windows.Controls.MenuItem
        {
            ToolTip = "Показать текст ошибки полностью",
        };
        _notificationsDisabledItem = new System.Windows.Controls.MenuItem
        {
            Header = "🔕 Уведомления выключены — включить",
            ToolTip = "Открыть параметры уведомлений Windows",
        };
        _updateItem = new System.Windows.Controls.MenuItem
        {
            ToolTip = "Установить новую версию Ralsavex с сервера вашей организации",
        };

        _callItem = new System.Windows.Controls.MenuItem
        {
            ToolTip = "Начать запись этого звонка",
        };
        // Header and visibility both come from CallItemHeader: ApplyCore sets the visibility to
        // Collapsed whenever that header is null, so the item only appears while a call can be
        // recorded.
        _callItem.SetBinding(
            System.Windows.Controls.HeaderedItemsControl.HeaderProperty,
            new System.Windows.Data.Binding(nameof(TrayMenuModel.CallItemHeader))
            {
                Source = _model,
            });
        _callItem.SetBinding(
            System.Windows.UIElement.VisibilityProperty,
            new System.Windows.Data.Binding(nameof(TrayMenuModel.CallItemVisibility))
            {
                Source = _model,
            });
        _callItem.Click += (_, _) => CallRecordInvoked?.Invoke(this, EventArgs.Empty);
        _callSeparator = new System.Windows.Controls.Separator();
        _callSeparator.SetBinding(
            System.Windows.UIElement.VisibilityProperty,
            new System.Windows.Data.Binding(nameof(TrayMenuModel.CallItemVisibility))
            {
                Source = _model,
            });

        _retrySendItem = new System.Windows.Controls.MenuItem
        {
            ToolTip = "Снова отправить на сервер записи, которые он не принял",
        };
        // Retry-send visibility follows the same rule: Collapsed when the state's
        // RetrySendItemHeader is null, Visible otherwise.
        _retrySendItem.SetBinding(
            System.Windows.Controls.HeaderedItemsControl.HeaderProperty,
            new System.Windows.Data.Binding(nameof(TrayMenuModel.RetrySendHeader))
            {
                Source = _model,
            });
        _retrySendItem.SetBinding(
            System.Windows.UIElement.VisibilityProperty,
            new System.Windows.Data.Binding(nameof(TrayMenuModel.RetrySendVisibility))
            {
                Source = _model,
            });
        _retrySendItem.Click += (_, _) => RetrySendInvoked?.Invoke(this, EventArgs.Empty);

        // A local rather than a field because its header never changes and nothing outside the
        // constructor needs it.
        var settingsItem = new System.Windows.Controls.MenuItem
        {
            Header = "Настройки…",
            ToolTip = "Запись, модель, подключение, общие",
        };
        _dictationHistoryItem = new System.Windows.Controls.MenuItem { Header = "История диктовок" };
        // The submenu's children are filled by ApplyDictationHistoryCore, which also sets this
        // visibility to Collapsed for an empty history.
        _dictationHistoryItem.SetBinding(
            System.Windows.UIElement.VisibilityProperty,
            new System.Windows.Data.Binding(nameof(TrayMenuModel.DictationHistoryVisibility))
            {
                Source = _model,
            });
        // Exit only raises ExitInvoked; shutting down is left to whoever handles the event.
        var exitItem = new System.Windows.Controls.MenuItem
        {
            Header = "Выход",
            ToolTip = "Полностью завершить Ralsavex (сочетания клавиш и диктовка перестанут работать)",
        };

        // Each binding below uses the model as an explicit Source, because the menu items have no
        // DataContext of their own.
        _statusItem.SetBinding(
            System.Windows.Controls.HeaderedItemsControl.HeaderProperty,
            new System.Windows.Data.Binding(nameof(TrayMenuModel.StatusHeader))
            {
                Source = _model,
            });
        _actionItem.SetBinding(
            System.Windows.Controls.HeaderedItemsControl.HeaderProperty,
            new System.Windows.Data.Binding(nameof(TrayMenuModel.ActionHeader))
            {
                Source = _model,
            });
        _actionItem.SetBinding(
            System.Windows.UIElement.IsEnabledProperty,
            new System.Windows.Data.Binding(nameof(TrayMenuModel.ActionEnabled))
            {
                Source = _model,
            });
        _actionItem.SetBinding(
            System.Windows.FrameworkElement.ToolTipProperty,
            new System.Windows.Data.Binding(nameof(TrayMenuModel.ActionTooltip))
            {
                Source = _model,
            });
        _pauseItem.SetBinding(
            System.Windows.Controls.HeaderedItemsControl.HeaderProperty,
            new System.Windows.Data.Binding(nameof(TrayMenuModel.PauseHeader))
            {
                Source = _model,
            });
        _pauseItem.SetBinding(
            System.Windows.UIElement.VisibilityProperty,
            new System.Windows.Data.Binding(nameof(TrayMenuModel.PauseVisibility))
            {
                Source = _model,
            });
        // Gesture text only shows the shortcut beside the item; it registers no key binding.
        _pauseItem.SetBinding(
            System.Windows.Controls.MenuItem.InputGestureTextProperty,
            new System.Windows.Data.Binding(nameof(TrayMenuModel.PauseGesture))
            {
                Source = _model,
            });
        _actionItem.SetBinding(
            System.Windows.Controls.MenuItem.InputGestureTextProperty,
            new System.Windows.Data.Binding(nameof(TrayMenuModel.ActionGesture))
            {
                Source = _model,
            });
        _rollbackItem.SetBinding(
            System.Windows.Controls.HeaderedItemsControl.HeaderProperty,
            new System.Windows.Data.Binding(nameof(TrayMenuModel.RollbackHeader))
            {
                Source = _model,
            });
        _rollbackItem.SetBinding(
            System.Windows.UIElement.VisibilityProperty,
            new System.Windows.Data.Binding(nameof(TrayMenuModel.RollbackVisibility))
            {
                Source = _model,
            });
        _pairingItem.SetBinding(
            System.Windows.UIElement.VisibilityProperty,
            new System.Windows.Data.Binding(nameof(TrayMenuModel.PairingVisibility))
            {
                Source = _model,
            });

        // All click handlers use the null-conditional Invoke, so a click with no subscribers does
        // nothing.
        _actionItem.Click += (_, _) => ActionInvoked?.Invoke(this, EventArgs.Empty);
        _rollbackItem.Click += (_, _) => RollbackInvoked?.Invoke(this, EventArgs.Empty);
        _pairingItem.Click += (_, _) => PairingInvoked?.Invoke(this, EventArgs.Empty);
        _lastFailureItem.SetBinding(
            System.Windows.Controls.HeaderedItemsControl.HeaderProperty,
            new System.Windows.Data.Binding(nameof(TrayMenuModel.LastFailureHeader))
            {
                Source = _model,
            });
        _lastFailureItem.SetBinding(
            System.Windows.UIElement.VisibilityProperty,
            new System.Windows.Data.Binding(nameof(TrayMenuModel.LastFailureVisibility))
            {
                Source = _model,
            });
        _notificationsDisabledItem.SetBinding(
            System.Windows.UIElement.VisibilityProperty,
            new System.Windows.Data.Binding(nameof(TrayMenuModel.NotificationsDisabledVisibility))
            {
                Source = _model,
            });
        _notificationsDisabledItem.SetBinding(
            System.Windows.Controls.HeaderedItemsControl.HeaderProperty,
            new System.Windows.Data.Binding(nameof(TrayMenuModel.NotificationsDisabledHeader))
            {
                Source = _model,
            });
        _lastFailureItem.Click += (_, _) => LastFailureInvoked?.Invoke(this, EventArgs.Empty);
        _notificationsDisabledItem.Click += (_, _) => NotificationSettingsInvoked?.Invoke(this, EventArgs.Empty);
        _updateItem.SetBinding(
            System.Windows.Controls.HeaderedItemsControl.HeaderProperty,
            new System.Windows.Data.Binding(nameof(TrayMenuModel.UpdateHeader))
            {
                Source = _model,
            });
        _updateItem.SetBinding(
            System.Windows.UIElement.VisibilityProperty,
            new System.Windows.Data.Binding(nameof(TrayMenuModel.UpdateVisibility))
            {
                Source = _model,
            });
        _updateItem.Click += (_, _) => UpdateInvoked?.Invoke(this, EventArgs.Empty);

        _stagedUpdateItem = new System.Windows.Controls.MenuItem { IsEnabled = false };
        _stagedUpdateItem.SetBinding(
            System.Windows.Controls.HeaderedItemsControl.HeaderProperty,
            new System.Windows.Data.Binding(nameof(TrayMenuModel.StagedUpdateHeader))
            {
                Source = _model,
            });
        _stagedUpdateItem.SetBinding(
            System.Windows.UIElement.VisibilityProperty,
            new System.Windows.Data.Binding(nameof(TrayMenuModel.StagedUpdateVisibility))
            {
                Source = _model,
            });
        _otherBuildItem = new System.Windows.Controls.MenuItem { IsEnabled = false };
        _otherBuildItem.SetBinding(
            System.Windows.Controls.HeaderedItemsControl.HeaderProperty,
            new System.Windows.Data.Binding(nameof(TrayMenuModel.OtherBuildHeader))
            {
                Source = _model,
            });
        _otherBuildItem.SetBinding(
            System.Windows.UIElement.VisibilityProperty,
            new System.Windows.Data.Binding(nameof(TrayMenuModel.OtherBuildVisibility))
            {
                Source = _model,
            });
        _pauseItem.Click += (_, _) => PauseInvoked?.Invoke(this, EventArgs.Empty);
        _openMainItem.Click += (_, _) => OpenMainInvoked?.Invoke(this, EventArgs.Empty);
        settingsItem.Click += (_, _) => SettingsInvoked?.Invoke(this, EventArgs.Empty);
        exitItem.Click += (_, _) => ExitInvoked?.Invoke(this, EventArgs.Empty);

        // Fixed order from top to bottom: call item and its separator, status and warning lines,
        // update lines, optional server notice, record and pause, open, settings, transcripts,
        // history, exit. Items hide through Visibility rather than removal, so this order never
        // changes at run time.
        var menu = new System.Windows.Controls.ContextMenu();
        menu.Items.Add(_callItem);
        menu.Items.Add(_callSeparator);
        menu.Items.Add(_statusItem);
        menu.Items.Add(_otherBuildItem);
        menu.Items.Add(_pairingItem);
        menu.Items.Add(_rollbackItem);
        menu.Items.Add(_lastFailureItem);
        menu.Items.Add(_retrySendItem);
        menu.Items.Add(_notificationsDisabledItem);

        _microphoneDeniedItem = new System.Windows.Controls.MenuItem
        {
            Header = "⚠ Нет доступа к микрофону — открыть Параметры",
            Visibility = System.Windows.Visibility.Collapsed,
        };
        _microphoneDeniedItem.Click += (_, _) => MicrophoneSettingsInvoked?.Invoke(this, EventArgs.Empty);
        menu.Items.Add(_microphoneDeniedItem);

        menu.Items.Add(_updateItem);
        menu.Items.Add(_stagedUpdateItem);

        // The server notice is added only when the profile supplies a value, and it is disabled so
        // it cannot be clicked; when the value is null no item is added at all.
        if (Ralsavex.Core.App.AppConstants.Profile.ServerUrlMenuWarning is { } qaServerUrl)
        {
            menu.Items.Add(new System.Windows.Controls.MenuItem
            {
                Header = qaServerUrl.Replace("_", "__", StringComparison.Ordinal),
                IsEnabled = false,
            });
        }
        menu.Items.Add(new System.Windows.Controls.Separator());
        menu.Items.Add(_actionItem);
        menu.Items.Add(_pauseItem);
        menu.Items.Add(new System.Windows.Controls.Separator());
        menu.Items.Add(_openMainItem);
        menu.Items.Add(settingsItem);
        // Seeding with an empty list gives the transcripts submenu its folder entry before the
        // first poll result arrives; this call runs synchronously, unlike the public
        // ApplyMyTranscripts.
        ApplyMyTranscriptsCore(Array.Empty<Ralsavex.Core.Polling.MyTranscriptFile>());
        menu.Items.Add(_myTranscriptsItem);
        menu.Items.Add(_dictationHistoryItem);
        menu.Items.Add(new System.Windows.Controls.Separator());
        menu.Items.Add(exitItem);

        // Both a single left click and a double click raise OpenMainInvoked, so either gesture
        // opens the main window.
        var taskbar = new TaskbarIcon
        {
            ContextMenu = menu,
            LeftClickCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
                OpenMainInvoked?.Invoke(this, EventArgs.Empty)),
            DoubleClickCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
                OpenMainInvoked?.Invoke(this, EventArgs.Empty)),
        };
        taskbar.Visibility = System.Windows.Visibility.Visible;
        _taskbar = taskbar;
        // These three handlers keep BalloonDeliveryState in step with what the shell reports for
        // the balloon.
        _taskbar.TrayBalloonTipShown += (_, _) => _balloonDelivery.Shown();
        _taskbar.TrayBalloonTipClosed += (_, _) => _balloonDelivery.Closed();
        _taskbar.TrayBalloonTipClicked += (_, _) =>
        {
            var clicked = _balloonDelivery.Clicked();
            // The click callback runs only when Clicked returns one and CanShowDetails returns
            // true; otherwise the click is consumed and nothing else happens.
            if (Ralsavex.App.Notifications.WindowsSessionPrivacy.CanShowDetails() && clicked is not null)
            {
                clicked();
            }
        };
        _taskbar.SetBinding(
            TaskbarIcon.ToolTipTextProperty,
            new System.Windows.Data.Binding(nameof(TrayMenuModel.ToolTipText))
            {
                Source = _model,
            });

        // Setting a key before binding means the converter's first run gets "idle", which is one
        // of the keys loaded into _iconBytes.
        _model.IconKey = "idle";
        var converter = new IconKeyToDrawingIconConverter(_iconBytes);
        _taskbar.SetBinding(
            TaskbarIcon.IconProperty,
            new System.Windows.Data.Binding(nameof(TrayMenuModel.IconKey))
            {
                Source = _model,
                Converter = converter,
            });
        // Creates the icon right away, because this TaskbarIcon is not placed in any window's
        // visual tree and would not otherwise be created on load.
        _taskbar.ForceCreate(enablesEfficiencyMode: false);
    }

    /// <summary>
    /// Raised from the microphone-denied item, which Apply shows only while MicrophoneDeniedVisible
    /// is true.
    /// </summary>
    public event EventHandler? MicrophoneSettingsInvoked;

    /// <summary>
    /// Shows a tray balloon; <paramref name="clicked"/> runs when the user
    /// clicks it and the session allows showing details.
    /// </summary>
    public void ShowBalloon(string title, string body, bool silent, bool realtime, Action clicked)
        => Ralsavex.App.Notifications.BalloonUiDispatch.Show(
            title,
            body,
            clicked,
            action =>
            {
                // The delegate runs the action inline when already on the tray icon's dispatcher
                // thread, and otherwise queues it there without waiting.
                if (_taskbar.Dispatcher.CheckAccess())
                {
                    action();
                    return;
                }
                _taskbar.Dispatcher.BeginInvoke(action);
            },
            presentation =>
            {
                // When TryBegin returns false the presentation is dropped without calling the
                // shell; when it returns true the presentation's click callback is what a later
                // balloon click retrieves.
                if (!_balloonDelivery.TryBegin(presentation.Clicked)) return;
                try
                {
                    // Passes the presentation's title and body and the Info icon; silent is
                    // negated before being passed, and realtime is passed through unchanged.
                    _taskbar.ShowNotification(
                        presentation.Title,
                        presentation.Body,
                        H.NotifyIcon.Core.NotificationIcon.Info,
                        null,
                        false,
                        !silent,
                        true,
                        realtime,
                        null);
                }
                catch (Exception ex)
                {
                    // Resets the delivery state after a failed show so the next TryBegin is not
                    // blocked by a balloon that never appeared, then logs instead of throwing to
                    // the caller.
                    _balloonDelivery.Hide();
                    Serilog.Log.Warning(ex, "Tray balloon could not be shown");
                }
            },
            null);

    /// <summary>
    /// Clears any visible balloon, marshalled onto the tray icon's dispatcher.
    /// </summary>
    public void HideBalloon()
    {
        // Uses the tray icon's own dispatcher, not Application.Current, so this works even with no
        // current Application object.
        if (_taskbar.Dispatcher.CheckAccess())
        {
            DismissBalloonCore();
            return;
        }
        _taskbar.Dispatcher.BeginInvoke((Action)DismissBalloonCore);
    }

    private void DismissBalloonCore()
    {
        // Returns early when Hide reports false, so an empty notification is pushed only when the
        // delivery state was tracking a balloon.
        if (!_balloonDelivery.Hide()) return;
        try
        {
            // Dismisses by showing an empty title and body with no icon, which replaces whatever
            // balloon is currently displayed.
            _taskbar.ShowNotification(
                "",
                "",
                H.NotifyIcon.Core.NotificationIcon.None,
                null,
                false,
                false,
                true,
                true,
                null);
        }
        catch (Exception ex)
        {
            // A failure here is logged and swallowed, so HideBalloon never throws to its caller.
            Serilog.Log.Warning(ex, "Tray balloon could not be hidden");
        }
    }

    public void Apply(TrayIconState state)
    {
        // Callers may be on a worker thread; the model setters raise
        // PropertyChanged which the WPF binding engine consumes, so the
        // update is marshalled onto the UI thread. Calls already on the UI
        // thread run inline.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no current Application, the dispatcher is null and the update runs inline on the
        // calling thread.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke((Action)(() =>
            {
                // Checked again inside the queued callback because Dispose can run between queuing
                // and execution.
                if (_disposed) return;
                ApplyCore(state);
            }));
            return;
        }
        ApplyCore(state);
    }

    /// <summary>
    /// Copies one TrayIconState snapshot into the model field by field, so the bindings refresh the
    /// menu. A null optional header hides its item and leaves an empty header behind; for example
    /// LastFailureItemHeader = null gives the header "" and visibility Collapsed.
    /// </summary>
    private void ApplyCore(TrayIconState state)
    {
        if (_disposed) return;
        // Skips the item if it was never created, so ApplyCore cannot throw on it.
        if (_microphoneDeniedItem is not null)
        {
            _microphoneDeniedItem.Visibility = state.MicrophoneDeniedVisible
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
        }

        // ComposeKey turns the state into the IconKey that the bound converter maps to a glyph.
        _model.IconKey = IconKeyToDrawingIconConverter.ComposeKey(state);
        // The tooltip combines the state's text, the running app version and the tray name for the
        // active profile, all through VersionDisplay.Tooltip.
        _model.ToolTipText = Ralsavex.Core.App.VersionDisplay.Tooltip(
            state.ToolTip,
            Ralsavex.Core.RalsavexVersion.AppVersion,
            Ralsavex.Core.App.VersionDisplay.TrayAppName(Ralsavex.Core.App.AppConstants.Profile));
        // The underscore doubling applies to every caller-supplied header shown in a MenuItem, so
        // underscores in statuses or version strings display literally.
        _model.StatusHeader = state.StatusItemHeader.Replace("_", "__", StringComparison.Ordinal);
        _model.ActionHeader = state.ActionItemHeader.Replace("_", "__", StringComparison.Ordinal);
        _model.ActionEnabled = state.ActionEnabled;
        _model.ActionTooltip = state.ActionTooltip;
        _model.PauseHeader = state.PauseItemHeader.Replace("_", "__", StringComparison.Ordinal);
        _model.PauseVisibility = state.PauseVisible ? Visibility.Visible : Visibility.Collapsed;
        _model.PauseGesture = state.PauseGestureText;
        _model.ActionGesture = state.ActionGestureText;
        _model.RollbackHeader = state.RollbackItemHeader.Replace("_", "__", StringComparison.Ordinal);
        _model.RollbackVisibility = state.RollbackVisible ? Visibility.Visible : Visibility.Collapsed;
        _model.PairingVisibility = state.PairingItemVisible ? Visibility.Visible : Visibility.Collapsed;
        _model.LastFailureHeader = (state.LastFailureItemHeader ?? "")
            .Replace("_", "__", StringComparison.Ordinal);
        _model.LastFailureVisibility = state.LastFailureItemHeader is not null
            ? Visibility.Visible
            : Visibility.Collapsed;
        _model.NotificationsDisabledVisibility = state.NotificationsDisabledVisible
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Picks between two fixed headers; the policy flag only changes the wording, while
        // visibility comes from NotificationsDisabledVisible on the line above.
        _model.NotificationsDisabledHeader = state.NotificationsDisabledByPolicy
            ? "🔕 Уведомления запрещены политикой организации"
            : "🔕 Уведомления выключены — включить";
        _model.UpdateHeader = state.UpdateItemHeader.Replace("_", "__", StringComparison.Ordinal);
        _model.UpdateVisibility = state.UpdateVisible ? Visibility.Visible : Visibility.Collapsed;
        _model.StagedUpdateHeader = (state.StagedUpdateItemHeader ?? "")
            .Replace("_", "__", StringComparison.Ordinal);
        _model.StagedUpdateVisibility = state.StagedUpdateItemHeader is not null
            ? Visibility.Visible
            : Visibility.Collapsed;
        _model.OtherBuildHeader = (state.OtherBuildItemHeader ?? "")
            .Replace("_", "__", StringComparison.Ordinal);
        _model.OtherBuildVisibility = state.OtherBuildItemHeader is not null
            ? Visibility.Visible
            : Visibility.Collapsed;
        _model.CallItemHeader = (state.CallItemHeader ?? "")
            .Replace("_", "__", StringComparison.Ordinal);
        _model.CallItemVisibility = state.CallItemHeader is not null
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The retry header gets the same underscore doubling; visibility again depends only on
        // whether the state's header is null.
        _model.RetrySendHeader = (state.RetrySendItemHeader ?? "")
            .Replace("_", "__", StringComparison.Ordinal);
        _model.RetrySendVisibility = state.RetrySendItemHeader is not null
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Uses the same dispatcher rule as Apply: marshal when off the UI thread, run inline when on
    /// it or when there is no current Application.
    /// </summary>
    public void ApplyDictationHistory(IReadOnlyList<string> history)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke((Action)(() => ApplyDictationHistoryCore(history)));
            return;
        }
        ApplyDictationHistoryCore(history);
    }

    private void ApplyDictationHistoryCore(IReadOnlyList<string> history)
    {
        // Rebuilds the submenu from scratch on every call, so the entries always mirror the latest
        // list in its order.
        _dictationHistoryItem.Items.Clear();
        foreach (var text in history)
        {
            // The header is a TextBlock rather than a string, so the preview text shows as written
            // with no access-key handling of underscores.
            var entry = new System.Windows.Controls.MenuItem
            {
                Header = new System.Windows.Controls.TextBlock { Text = Ralsavex.Core.Dictation.DictationHistory.Preview(text) },
                ToolTip = "Скопировать в буфер",
            };
            // The click hands subscribers the full original text, while the menu shows only the
            // shortened Preview of it.
            var full = text;
            entry.Click += (_, _) => DictationHistoryItemInvoked?.Invoke(this, full);
            _dictationHistoryItem.Items.Add(entry);
        }
        // An empty list hides the whole history entry; for example three strings give three
        // entries and Visible, and zero give Collapsed.
        _model.DictationHistoryVisibility = history.Count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Carries the full dictation text of the clicked entry as its argument.
    /// </summary>
    public event EventHandler<string>? DictationHistoryItemInvoked;
    public event EventHandler? PauseInvoked;
    public event EventHandler? ActionInvoked;
    public event EventHandler? RollbackInvoked;
    public event EventHandler? PairingInvoked;
    public event EventHandler? UpdateInvoked;
    public event EventHandler? SettingsInvoked;
    public event EventHandler? ExitInvoked;
    public event EventHandler? OpenMainInvoked;
    public event EventHandler? LastFailureInvoked;
    public event EventHandler? NotificationSettingsInvoked;
    public event EventHandler? CallRecordInvoked;
    public event EventHandler? RetrySendInvoked;

    /// <summary>
    /// Reads a tray glyph .ico resource fully into memory. Decoding happens
    /// later inside <see cref="IconKeyToDrawingIconConverter"/>.
    /// </summary>
    private static byte[] LoadIconBytes(string packUri)
    {
        // Accepts a pack URI; a missing resource becomes an InvalidOperationException carrying
        // that URI, rather than a null stream.
        var resource = System.Windows.Application.GetResourceStream(
            new Uri(packUri, UriKind.RelativeOrAbsolute))
            ?? throw new InvalidOperationException($"Tray icon resource not found: {packUri}");
        // Copies the whole stream into a byte array, so decoding can happen later and repeatedly
        // from memory.
        using var source = resource.Stream;
        using var ms = new MemoryStream();
        source.CopyTo(ms);
        return ms.ToArray();
    }

    public event EventHandler? MyTranscriptsFolderInvoked;
    /// <summary>
    /// Carries the FilePath of the clicked transcript.
    /// </summary>
    public event EventHandler<string>? MyTranscriptInvoked;

    /// <summary>
    /// Always queues onto the tray icon's dispatcher, even when called on the UI thread, so the
    /// submenu updates after the caller returns.
    /// </summary>
    public void ApplyMyTranscripts(IReadOnlyList<Ralsavex.Core.Polling.MyTranscriptFile> files)
        => _taskbar.Dispatcher.BeginInvoke((Action)(() => ApplyMyTranscriptsCore(files)));

    private void ApplyMyTranscriptsCore(IReadOnlyList<Ralsavex.Core.Polling.MyTranscriptFile> files)
    {
        _myTranscriptsItem.Items.Clear();
        // Shows at most five files in the order given. For example, seven files give five entries,
        // a separator and the folder item; an empty list gives only the folder item.
        foreach (var file in files.Take(5))
        {
            var entry = new System.Windows.Controls.MenuItem
            {
                Header = file.Title.Replace("_", "__"),
                ToolTip = file.StartedAt.ToLocalTime().ToString("g"),
            };
            entry.Click += (_, _) => MyTranscriptInvoked?.Invoke(this, file.FilePath);
            _myTranscriptsItem.Items.Add(entry);
        }
        if (files.Count > 0)
        {
            _myTranscriptsItem.Items.Add(new System.Windows.Controls.Separator());
        }
        // A new folder item is created on every rebuild because Items.Clear removed the previous
        // one.
        var folderItem = new System.Windows.Controls.MenuItem { Header = "Открыть папку расшифровок" };
        folderItem.Click += (_, _) => MyTranscriptsFolderInvoked?.Invoke(this, EventArgs.Empty);
        _myTranscriptsItem.Items.Add(folderItem);
    }

    /// <summary>
    /// Only the idle and processing glyphs have light and dark variants; recording and error load
    /// one file each, whatever the theme.
    /// </summary>
    private static Dictionary<string, byte[]> LoadIconsForCurrentTheme(bool isLightTheme)
    {
        var theme = isLightTheme ? "light" : "dark";
        return new Dictionary<string, byte[]>
        {
            ["idle"] = LoadIconBytes($"pack://application:,,,/Resources/Icons/tray-idle-{theme}.ico"),
            ["recording"] = LoadIconBytes("pack://application:,,,/Resources/Icons/tray-recording.ico"),
            ["processing"] = LoadIconBytes($"pack://application:,,,/Resources/Icons/tray-processing-{theme}.ico"),
            ["error"] = LoadIconBytes("pack://application:,,,/Resources/Icons/tray-error.ico"),
        };
    }

    /// <summary>
    /// True when Windows' HKCU personalization registry value indicates the
    /// user is on the light system theme. Under high-contrast the registry
    /// value is ignored and the answer is taken from the luminance of the
    /// system <c>WindowColor</c>. A missing <c>SystemUsesLightTheme</c> value
    /// or a registry read failure falls back to <c>false</c> (dark glyphs) —
    /// no thrown exception reaches the caller.
    /// </summary>
    private static bool IsSystemUsingLightTheme()
    {
        // High-contrast overrides personalization.
        if (SystemParameters.HighContrast)
        {
            // Under high contrast the window background decides the theme; for example white (255,
            // 255, 255) gives luma 255 and light glyphs, while mid-grey 128 gives exactly 128,
            // which is not above 128, so dark.
            var bg = System.Windows.SystemColors.WindowColor;
            // Weights red, green and blue with the Rec. 709 luma coefficients, so green counts
            // most toward brightness.
            var luma = 0.2126 * bg.R + 0.7152 * bg.G + 0.0722 * bg.B;
            return luma > 128;
        }

        try
        {
            // A missing subkey makes key null, and the pattern below then falls through to the
            // dark default.
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                "Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize");
            // Only a DWORD read as int counts; a value stored as another type falls through to
            // false, like a missing one, and only exactly 1 means light.
            if (key?.GetValue("SystemUsesLightTheme") is int v)
            {
                return v == 1;
            }
        }
        catch (Exception ex)
        {
            // A corrupt registry hive or a stripped profile shouldn't crash
            // theme detection. Default to the dark glyphs.
            Log.Warning(ex, "Failed to read SystemUsesLightTheme — defaulting to dark theme");
        }
        return false;
    }

    /// <summary>
    /// Theme-change handler — loads the new per-theme glyph bytes, then
    /// swaps them into <see cref="_iconBytes"/> on the UI thread. The
    /// generation latch rejects superseded callbacks. The IconKey
    /// sentinel-swap (set to <c>__theme_swap__</c>, then back to the real key)
    /// forces a property-change event even when the state hasn't changed, so
    /// the converter re-runs and picks up the new glyph.
    /// </summary>
    private void OnSystemUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        // Category filter: any category outside these five, such as keyboard or mouse changes,
        // returns at once without rereading the theme or the icons.
        switch (e.Category)
        {
            case UserPreferenceCategory.Accessibility:
            case UserPreferenceCategory.Color:
            case UserPreferenceCategory.Desktop:
            case UserPreferenceCategory.General:
            case UserPreferenceCategory.Window:
                break;
            default:
                return;
        }

        // Reread on every matching event, even when the theme did not change, so settings changes
        // in these categories also reload the glyphs.
        var nowLight = IsSystemUsingLightTheme();
        Serilog.Log.Information("Tray: Windows theme changed → {Theme}", nowLight ? "light" : "dark");

        // Bump the generation latch BEFORE dispatch — the UI-thread callback
        // captures this value and bails if a newer event has bumped it since.
        var generation = Interlocked.Increment(ref _themeGeneration);

        // The bytes are read on the event's thread before dispatch; if a newer event supersedes
        // this one, these bytes are simply dropped.
        var newBytes = LoadIconsForCurrentTheme(nowLight);

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Without a current Application nothing is committed, although the generation was already
        // bumped.
        if (dispatcher is null) return;

        // Generation example: two quick events take generations 1 and 2; if callback 1 runs after
        // the second bump, 1 differs from 2 and it returns, so only the newest theme is committed.
        Action commit = () =>
        {
            // Dispose may have run while this callback was queued.
            if (_disposed) return;

            // Supersession gate — a newer theme event has landed since.
            if (generation != Volatile.Read(ref _themeGeneration)) return;

            _isLightTheme = nowLight;
            // Writes into the existing dictionary key by key instead of replacing it, since the
            // field is readonly and the converter was built with this instance.
            foreach (var (key, bytes) in newBytes)
            {
                _iconBytes[key] = bytes;
            }

            // Sentinel-swap forces a property-change event even when the
            // logical state key is unchanged, so the converter re-runs
            // against the newly-swapped bytes.
            var saved = _model.IconKey;
            // Setting the same value again would raise no change notification, so the detour
            // through a key that is not in the dictionary makes the binding run the converter
            // twice, the second time with the real key.
            _model.IconKey = "__theme_swap__";
            _model.IconKey = saved;
        };

        // If the event arrives on the UI thread the commit runs inline; otherwise it is queued
        // there, where it is checked against _disposed and the generation.
        if (dispatcher.CheckAccess())
        {
            commit();
            return;
        }
        dispatcher.BeginInvoke(commit);
    }

    /// <summary>
    /// Teardown — marshalled onto the UI thread, unsubscribes from the static
    /// SystemEvents and disposes the tray icon.
    /// </summary>
    public void Dispose()
    {
        // Off the UI thread, teardown is only queued and this call returns before it has happened.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke((Action)DisposeCore);
            return;
        }
        DisposeCore();
    }

    private void DisposeCore()
    {
        // The latch makes repeated Dispose calls no-ops and stops queued Apply and theme callbacks
        // from touching the disposed icon.
        if (_disposed) return;
        _disposed = true;
        try
        {
            // An exception here is logged at debug level and does not stop the tray icon from
            // being disposed below.
            SystemEvents.UserPreferenceChanged -= _themeChangedHandler;
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "Tray: unsubscribe from theme changes threw");
        }
        // Disposing the TaskbarIcon removes the glyph from the notification area; the menu items
        // and model are left to the garbage collector.
        _taskbar.Dispose();
    }
}
