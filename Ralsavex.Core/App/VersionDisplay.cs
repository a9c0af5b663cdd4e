using System;
using System.Threading;

namespace Ralsavex.Core.App;

/// <summary>
/// Отображение версии приложения и загруженного обновления.
/// </summary>
public static class VersionDisplay
{
    private static string? _stagedUpdate;

    /// <summary>
    /// The limit is 127 characters, not 128, presumably to leave room for a terminating null in the
    /// system tooltip buffer.
    /// </summary>
    public const int TooltipMaxLength = 127;

    /// <summary>
    /// Версия загруженного обновления, которое ждёт установки.
    /// </summary>
    public static string? StagedUpdate
    {
        get => Volatile.Read(ref _stagedUpdate);
        set => Volatile.Write(ref _stagedUpdate, value);
    }

    public static string Short(string version)
    {
        var parts = version.Split('.');
        return parts.Length != 4 || parts[3] is not "0" ? version : string.Join('.', parts[..3]);
    }

    /// <summary>
    /// Имя приложения в трее для профиля.
    /// </summary>
    public static string TrayAppName(BuildProfile profile) => Notifications.ToastAppIdentity.DisplayNameFor(profile);

    /// <summary>
    /// Подсказка значка трея с именем и версией, не длиннее <see cref="TooltipMaxLength"/> символов.
    /// </summary>
    public static string Tooltip(string stateTooltip, string version, string appName = "Ralsavex")
    {
        var v = Short(version);
        // A state text that starts with "Ralsavex" has that word replaced by "appName version", so
        // the name does not appear twice.
        if (stateTooltip.StartsWith("Ralsavex", StringComparison.Ordinal))
        {
            var headline = appName + " " + v;
            // Example: "Ralsavex: запись" with "Ralsavex 1.2.3" gives "Ralsavex 1.2.3: запись".
            return headline + Fit(stateTooltip["Ralsavex".Length..], TooltipMaxLength - headline.Length);
        }
        // Otherwise the name and version go at the end in brackets, and the state text is cut to
        // make room for them.
        var suffix = $" ({appName} {v})";
        return Fit(stateTooltip, TooltipMaxLength - suffix.Length) + suffix;
    }

    /// <summary>
    /// Строка меню трея о загруженном обновлении или <c>null</c>, если ничего не загружено
    /// или загруженная версия совпадает с предлагаемой.
    /// </summary>
    public static string? StagedUpdateTrayItem(string? stagedUpdate, string? offeredVersion)
    {
        if (string.IsNullOrWhiteSpace(stagedUpdate)) return null;
        var staged = Short(stagedUpdate.Trim());
        if (!string.IsNullOrWhiteSpace(offeredVersion)
            && string.Equals(Short(offeredVersion.Trim()), staged, StringComparison.OrdinalIgnoreCase))
            return null;
        return "Обновление " + staged + " — установится при следующем запуске";
    }

    private static string Fit(string text, int max) =>
        max <= 0 ? string.Empty : text.Length <= max ? text : text[..(max - 1)] + "…";
}
