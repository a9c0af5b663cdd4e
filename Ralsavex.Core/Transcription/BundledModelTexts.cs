/*
 * Holds the Russian user-facing texts shown when the GigaAM model is damaged or missing, and picks
 * which text applies from a model fault plus the build or download settings.
 */
namespace Ralsavex.Core.Transcription;
public static class BundledModelTexts
{
    public const string ModelTabDamaged = "Встроенная модель GigaAM повреждена — переустановите Ralsavex";

    public const string ModelTabMissing = "Встроенная модель GigaAM не найдена — переустановите Ralsavex";

    public const string EngineFailedToStart = "Встроенная модель GigaAM не запустилась — переустановите Ralsavex";

    public const string ModelRowDamaged = "Повреждена — переустановите Ralsavex";

    public const string RecognitionDamaged =
        "Модель распознавания GigaAM повреждена — скачайте её заново в Настройках → Модель.";

    public const string RecognitionMissing =
        "Модель распознавания не скачана, а загрузка моделей в этой установке отключена. "
        + "Обратитесь к администратору.";

    public const string AfterTheFix = "скачивания модели";

    public const string RecognitionDamagedTitle = "Модель распознавания повреждена";

    public const string RecognitionMissingTitle = "Модель распознавания не найдена";

    /// <summary>
    /// Returns null unless isCustomServerBuild is set; then only a Damaged fault gives the damaged
    /// text, while Missing or a null fault both give the missing text.
    /// </summary>
    public static string? ModelTabNote(GigaAmModelFault? fault, bool isCustomServerBuild) =>
        isCustomServerBuild
            ? fault == GigaAmModelFault.Damaged ? ModelTabDamaged : ModelTabMissing
            : null;

    /// <summary>
    /// A Damaged fault always yields a text, a Missing fault only when model downloads are
    /// disabled, and any other case, including a null fault, yields null.
    /// </summary>
    public static string? RecognitionProblem(GigaAmModelFault? fault, bool modelDownloadsDisabled) =>
        fault switch
        {
            GigaAmModelFault.Damaged => RecognitionDamaged,
            GigaAmModelFault.Missing when modelDownloadsDisabled => RecognitionMissing,
            _ => null,
        };

    public static string RecognitionProblemTitle(GigaAmModelFault fault) =>
        fault == GigaAmModelFault.Damaged ? RecognitionDamagedTitle : RecognitionMissingTitle;
}
