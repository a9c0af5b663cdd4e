/*
 * Builds the Russian status line for an OwnDownloadProgress. The verifying phase has its own text;
 * otherwise the kind selects the wording, with a fallback for any other kind, and the size detail
 * depends on what is known.
 */
namespace Ralsavex.Core.Updates;

/// <summary>Текст о ходе фоновой загрузки для пользователя.
///</summary>
public static class OwnDownloadTexts
{
    public static string Describe(OwnDownloadProgress p)
    {
        const string Version = "Скачиваем обновление {0}";
        const string CurrentVersionCopy = "Скачиваем копию текущей версии {0} для отката";
        const string RollbackVersion = "Скачиваем версию {0} для отката";
        if (p.Phase == OwnDownloadPhase.Verifying)
        {
            return "Проверяем скачанный файл версии " + p.Version + "…";
        }
        var action = p.Kind switch
        {
            OwnDownloadKind.KeptCopy => string.Format(System.Globalization.CultureInfo.InvariantCulture, CurrentVersionCopy, p.Version),
            OwnDownloadKind.Rollback => string.Format(System.Globalization.CultureInfo.InvariantCulture, RollbackVersion, p.Version),
            _ => string.Format(System.Globalization.CultureInfo.InvariantCulture, Version, p.Version),
        };
        // With a known size, the line shows the percent and the total; otherwise it shows the
        // megabytes received, or only the action before any bytes arrive. Non-breaking spaces keep
        // each number on the same line as its unit.
        if (p.Percent is { } percent && p.Total is { } total)
        {
            return $"{action}… {percent}\u00A0% из {Megabytes(total)}\u00A0МБ";
        }
        return p.Received > 0 ? $"{action}… {Megabytes(p.Received)}\u00A0МБ" : action + "…";
    }

    /// <summary>
    /// Rounds to whole mebibytes using Math.Round's default midpoint-to-even rule: 2,621,440 bytes
    /// is 2.5 and shows as 2.
    /// </summary>
    private static string Megabytes(long bytes) =>
        Math.Round(bytes / 1_048_576d).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
}
