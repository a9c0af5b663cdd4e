namespace Ralsavex.Core.App;

/// <summary>
/// Пользовательские тексты вне форм.
/// </summary>
public static class UiTexts
{
    public const string SplittingSpeakers = "Разделение по говорящим…";

    public const string CheckForUpdatesButton = "Проверить обновления";

    public static string SetupDone(string hotkey)
    {
        var tail = "Автозапись звонков можно включить в Настройках.";
        // Without a hotkey the text points to the button in the main window instead.
        return string.IsNullOrWhiteSpace(hotkey)
            ? "Начните запись кнопкой «Начать запись» в главном окне. " + tail
            : "Начните запись сочетанием " + hotkey + ". " + tail;
    }

    // «В фоне: N задач» с формой слова по числу.
    public static string QueueDepth(int count) => "В фоне: "
        + RussianPlural.Format(count, "задача", "задачи", "задач");

    // Подпись про обновления зависит от того, обновляется ли эта сборка.
    public static string UpdatesCaption(bool isCustomServerBuild, bool hasUpdateFeed) =>
        !isCustomServerBuild
            ? !hasUpdateFeed
                ? "Это тестовая сборка — она обновляется только переустановкой."
                : "Обновления скачиваются в фоне и применяются при следующем запуске Ralsavex."
            : "Раз в час Ralsavex спрашивает о новой версии сервер вашей организации, скачивает её и проверяет. Устанавливается она только с вашего согласия — кнопкой «Проверить обновления».";

    /// <summary>Подпись про обновления для текущей сборки.</summary>
    public static string UpdatesCaptionForThisBuild =>
        UpdatesCaption(AppConstants.Profile.IsCustomServerBuild, UpdateFeedPolicy.CurrentWindowsFeed is not null);
}
