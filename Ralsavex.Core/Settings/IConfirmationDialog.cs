/*
 * The yes/no question an action asks before it goes ahead (a data wipe, moving recordings to a
 * server, installing an update, deleting a model). The programs show it as a modal window; Core
 * and the view models only see this interface.
 */
namespace Ralsavex.Core.Settings;

/// <summary>Модальный вопрос «Да / Нет» перед действием.</summary>
public interface IConfirmationDialog
{
    /// <summary>True only when the user answered «Да».</summary>
    bool Confirm(string title, string message);
}
