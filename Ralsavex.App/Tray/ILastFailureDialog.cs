/*
 * Shows the full text of the last failure from the tray's "last failure" item, with the retry and
 * reveal actions the coordinator chose for that failure.
 */
namespace Ralsavex.App.Tray;

/// <summary>The last-failure dialog.</summary>
public interface ILastFailureDialog
{
    /// <summary>
    /// Shows <paramref name="text"/>. <paramref name="retry"/> and <paramref name="reveal"/> add
    /// their buttons only when not null.
    /// </summary>
    void Show(string text, Action? retry, Action? reveal);
}
