using System;
using System.Globalization;

namespace Ralsavex.Core.App;

/// <summary>Тексты пунктов контекстного меню трея, которые собираются из условий: уведомления и последний сбой.</summary>
public static class TrayMenuTexts
{
    public const int FailurePreviewLength = 60;
    public const string LastFailureDialogTitle = "Последний сбой";
    public const string LastFailureDialogButton = "Понятно";
    public const string NotificationsDisabled = "🔕 Уведомления выключены — включить";
    public const string NotificationsDisabledByPolicy = "🔕 Уведомления запрещены политикой организации";
    public const string NotificationSettingsUri = "ms-settings:notifications";

    /// <summary>Заголовок пункта меню о последнем сбое, или null, когда сбоев не было.</summary>
    public static string? LastFailureHeader(string? failure) =>
        string.IsNullOrEmpty(failure) ? null : "⚠ Последний сбой: " + Preview(failure) + " — Показать";

    /// <summary>Одна строка не длиннее <see cref="FailurePreviewLength"/> текстовых элементов.</summary>
    public static string Preview(string failure)
    {
        // "\r\n" is replaced before the single characters so that a Windows line break becomes one
        // space, not two.
        var line = failure.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
        // Counting text elements avoids cutting an emoji or a combining mark in half.
        var info = new StringInfo(line);
        return info.LengthInTextElements <= FailurePreviewLength
            ? line
            : info.SubstringByTextElements(0, FailurePreviewLength) + "…";
    }
}
