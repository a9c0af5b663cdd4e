namespace Ralsavex.Core.App;

/// <summary>
/// Controls whether the app starts with Windows.
/// </summary>
public interface IAutostartService
{
    AutostartStatus GetStatus();

    void SetEnabled(bool enabled);
}

// Итог переноса данных приложения в новую папку.
public enum DataMigrationStatus
{
    /// <summary>Переносить было нечего.</summary>
    NothingToMove,

    /// <summary>
    /// Everything was moved and nothing was left in the old folder.
    /// </summary>
    Moved,

    /// <summary>Перенесено, но в прежней папке что-то осталось.</summary>
    MovedWithLeftovers,

    /// <summary>Настройки и очередь не перенесены.</summary>
    SettingsAndQueueNotMoved,

    // The names the app's start-up log uses for the same outcomes.
    Completed = Moved,
    Partial = MovedWithLeftovers,
    Failed = SettingsAndQueueNotMoved,
}
