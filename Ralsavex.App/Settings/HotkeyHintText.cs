/*
 * The idle main window's line about the recording hotkey: the combo to press, or, when another
 * program holds it, where to choose another one. Without a hotkey there is nothing to say.
 */
namespace Ralsavex.App.Settings;

public static class HotkeyHintText
{
    public static string For(string? hotkey, bool taken)
    {
        if (string.IsNullOrWhiteSpace(hotkey)) return "";
        return taken
            ? "Сочетание " + hotkey + " занято другой программой — выберите другое в Настройках → «Запись»."
            : "Или нажмите " + hotkey + " в любом окне.";
    }
}
