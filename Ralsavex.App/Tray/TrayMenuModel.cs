/*
 * Keeps the tray menu's bindable state in observable fields. The MVVM toolkit's source generator
 * turns each [ObservableProperty] field into a public property, such as _pauseHeader into
 * PauseHeader, that raises PropertyChanged when it is given a different value. This generation is
 * why the class must stay partial. Every optional entry starts Collapsed, so a fresh model shows
 * only the status, action, tooltip and icon until other code sets these properties.
 */
using System.Windows;
using Ralsavex.Core.App;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ralsavex.App.Tray;

internal sealed partial class TrayMenuModel : ObservableObject
{
    /// <summary>
    /// Unlike the other headers, this one starts from a shared constant rather than a literal.
    /// </summary>
    [ObservableProperty]
    private string _statusHeader = AppConstants.Profile.MenuHeader;

    [ObservableProperty]
    private string _actionHeader = "Начать запись";

    [ObservableProperty]
    private bool _actionEnabled = true;

    [ObservableProperty]
    private string _pauseHeader = "Пауза";

    /// <summary>
    /// Collapsed, not Hidden, so an entry that is not shown takes no space in the menu.
    /// </summary>
    [ObservableProperty]
    private Visibility _pauseVisibility = Visibility.Collapsed;

    [ObservableProperty]
    private string _pauseGesture = string.Empty;

    [ObservableProperty]
    private string _notificationsDisabledHeader = "🔕 Уведомления выключены — включить";

    [ObservableProperty]
    private string _actionGesture = string.Empty;

    /// <summary>
    /// Typed as object so the tooltip can be plain text or other WPF content. Null leaves the
    /// action entry without a tooltip.
    /// </summary>
    [ObservableProperty]
    private object? _actionTooltip = null;

    [ObservableProperty]
    private string _rollbackHeader = string.Empty;

    [ObservableProperty]
    private Visibility _rollbackVisibility = Visibility.Collapsed;

    [ObservableProperty]
    private Visibility _pairingVisibility = Visibility.Collapsed;

    [ObservableProperty]
    private string _lastFailureHeader = string.Empty;

    [ObservableProperty]
    private Visibility _lastFailureVisibility = Visibility.Collapsed;

    [ObservableProperty]
    private Visibility _notificationsDisabledVisibility = Visibility.Collapsed;

    [ObservableProperty]
    private string _updateHeader = string.Empty;

    [ObservableProperty]
    private Visibility _updateVisibility = Visibility.Collapsed;

    [ObservableProperty]
    private string _stagedUpdateHeader = string.Empty;

    [ObservableProperty]
    private Visibility _stagedUpdateVisibility = Visibility.Collapsed;

    [ObservableProperty]
    private string _otherBuildHeader = string.Empty;

    [ObservableProperty]
    private Visibility _otherBuildVisibility = Visibility.Collapsed;

    [ObservableProperty]
    private Visibility _dictationHistoryVisibility = Visibility.Collapsed;

    [ObservableProperty]
    private string _callItemHeader = string.Empty;

    [ObservableProperty]
    private Visibility _callItemVisibility = Visibility.Collapsed;

    [ObservableProperty]
    private string _retrySendHeader = string.Empty;

    [ObservableProperty]
    private Visibility _retrySendVisibility = Visibility.Collapsed;

    [ObservableProperty]
    private string _toolTipText = "Ralsavex";

    [ObservableProperty]
    private string _iconKey = "idle";
}
