/*
 * The refusals a new global shortcut meets before anything is registered: the dictation F-key, the
 * other action's combo; and the one action row the hotkey service and the settings page name two
 * ways (Pause / PauseResume). Pure rules of HotkeyRules and ShortcutCheckBoard, called as
 * HotKeyService and RecordingTabViewModel call them.
 */
using Ralsavex.Core.Dictation;
using Ralsavex.Core.Shortcuts;

namespace Ralsavex.Core.Tests.Shortcuts;

public class ShortcutConflictTests
{
    [Theory]
    [InlineData("Ctrl+Alt+F13", true, "F13", "F13 уже используется для диктовки. Выберите другое сочетание или клавишу диктовки.")]
    [InlineData("ctrl+shift+f13", true, "F13", "F13 уже используется для диктовки. Выберите другое сочетание или клавишу диктовки.")]
    // Dictation off, another F-key, or a modifier as the dictation key: no conflict.
    [InlineData("Ctrl+Alt+F13", false, "F13", null)]
    [InlineData("Ctrl+Alt+F14", true, "F13", null)]
    [InlineData("Ctrl+Alt+R", true, "rightAlt", null)]
    public void A_combo_on_the_dictation_key_is_refused(string combo, bool dictationOn, string dictationKey, string? refusal)
    {
        Assert.Equal(refusal, HotkeyRules.DictationConflict(combo, dictationOn, DictationKey.Parse(dictationKey)));
    }

    [Fact]
    public void The_other_actions_combo_is_refused_in_any_spelling()
    {
        Assert.Equal("shift+ctrl+p уже назначено другому действию Ralsavex.",
            HotkeyRules.Refusal("shift+ctrl+p", "Ctrl+Shift+P"));
        Assert.Null(HotkeyRules.Refusal("Ctrl+Shift+P", "Ctrl+Alt+R"));
    }

    [Fact]
    public void A_pause_press_the_hotkey_service_reports_counts_on_the_pause_row()
    {
        var board = new ShortcutCheckBoard();
        board.OnStart(started: true);

        board.OnHit(ShortcutAction.Pause);
        board.OnEnded(ShortcutCheckEnd.Aborted);

        Assert.Equal(1, board.HitsFor(ShortcutAction.PauseResume));
        Assert.Equal(ShortcutCheckEnd.UserFinished, board.LastEnd);
    }
}
