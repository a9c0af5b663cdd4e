/*
 * The key held for dictation: right Alt, right Ctrl or one of F1-F24. Two keys are equal when they
 * are the same key. The settings keep the key as its raw value ("rightAlt", "rightCtrl", "F13");
 * an unknown value reads as the default, right Alt. Every text the settings page and the tray show
 * about the key is built here, so they name the key the same way.
 */
namespace Ralsavex.Core.Dictation;

/// <summary>The dictation key.</summary>
public sealed record DictationKey
{
    private DictationKey(int vk, string rawValue, string title, string inSentence)
    {
        Vk = vk;
        RawValue = rawValue;
        Title = title;
        InSentence = inSentence;
    }

    public static DictationKey RightAlt { get; } =
        new(DictationKeyCodes.RightAlt, "rightAlt", "Правый Alt", "правый Alt");

    public static DictationKey RightControl { get; } =
        new(DictationKeyCodes.RightControl, "rightCtrl", "Правый Ctrl", "правый Ctrl");

    public static DictationKey Default => RightAlt;

    /// <summary>The keys offered in the picker without a capture.</summary>
    public static IReadOnlyList<DictationKey> Presets { get; } = [RightAlt, RightControl];

    /// <summary>Virtual-key code (side-specific for the modifiers).</summary>
    public int Vk { get; }

    /// <summary>The value kept in the settings.</summary>
    public string RawValue { get; }

    /// <summary>The key's name; for an F-key exactly "F13", as shortcut combos name it.</summary>
    public string Title { get; }

    /// <summary>The key's name inside a sentence ("правый Alt").</summary>
    public string InSentence { get; }

    public bool IsModifier => Vk is DictationKeyCodes.RightAlt or DictationKeyCodes.RightControl;

    public bool IsFunctionKey => Vk is >= DictationKeyCodes.F1 and <= DictationKeyCodes.F24;

    /// <summary>
    /// Whether the hook swallows the key, so the window under it never sees it: an F-key, and
    /// right Alt, whose lone press would otherwise open the window's menu. Right Ctrl passes
    /// through, so its shortcuts keep working.
    /// </summary>
    public bool IsConsumed => Vk != DictationKeyCodes.RightControl;

    public bool IsPreset => Presets.Contains(this);

    /// <summary>The key plus Space: starts a long session without holding.</summary>
    public string ComboTitle => Title + " + Пробел";

    public string ToggleTitle => "Диктовка: зажмите " + InSentence + " и говорите";

    public string UsageHint =>
        "Зажмите " + InSentence + " и говорите — когда отпустите, текст появится там, где стоит курсор. "
        + "Для длинной диктовки нажмите " + InSentence + " + Пробел и отпустите обе клавиши; закончить — ещё раз "
        + InSentence + ". Esc — отменить.";

    public string TradeOff => Vk switch
    {
        DictationKeyCodes.RightAlt =>
            "Пока диктовка включена, правый Alt не работает в сочетаниях клавиш и как AltGr.",
        DictationKeyCodes.RightControl =>
            "Сочетания с правым Ctrl по-прежнему работают: нажатие другой клавиши в первую секунду отменяет диктовку.",
        _ => "Пока диктовка включена, " + Title + " не доходит до других программ.",
    };

    public string ProbeWaitingText => "Нажмите " + InSentence + "…";

    public string ProbeFailureText =>
        "Нажатие " + InSentence + " не дошло до Ralsavex. Если вы нажимали — клавишу перехватывает другая программа: выберите другую клавишу.";

    /// <summary>The key named by a settings value; right Alt for an empty or unknown one.</summary>
    public static DictationKey Parse(string? raw)
    {
        var text = raw?.Trim();
        if (string.IsNullOrEmpty(text)) return Default;
        foreach (var preset in Presets)
        {
            if (string.Equals(preset.RawValue, text, StringComparison.OrdinalIgnoreCase)) return preset;
        }
        if (text.Length is 2 or 3 && text[0] is 'F' or 'f'
            && int.TryParse(text.AsSpan(1), out var n) && n is >= 1 and <= 24)
        {
            return Function(n);
        }
        return Default;
    }

    /// <summary>The key for a side-specific virtual-key code; null when it cannot be a dictation key.</summary>
    public static DictationKey? FromVk(int vk) => vk switch
    {
        DictationKeyCodes.RightAlt => RightAlt,
        DictationKeyCodes.RightControl => RightControl,
        >= DictationKeyCodes.F1 and <= DictationKeyCodes.F24 => Function(vk - DictationKeyCodes.F1 + 1),
        _ => null,
    };

    /// <summary>Why a key cannot be the dictation key; null when there is nothing specific to say.</summary>
    public static string? Refusal(int vk) => vk switch
    {
        DictationKeyCodes.LeftAlt or DictationKeyCodes.LeftControl or DictationKeyCodes.Alt or DictationKeyCodes.Control =>
            "Левые Alt и Ctrl нужны программам для сочетаний — выберите правый Alt, правый Ctrl или F-клавишу.",
        DictationKeyCodes.Shift or DictationKeyCodes.LeftShift or DictationKeyCodes.RightShift =>
            "Shift нужен для набора заглавных букв — выберите правый Alt, правый Ctrl или F-клавишу.",
        DictationKeyCodes.LeftWindows or DictationKeyCodes.RightWindows =>
            "Клавиша Windows занята системой — выберите правый Alt, правый Ctrl или F-клавишу.",
        DictationKeyCodes.Space =>
            "Пробел нужен для набора текста — выберите правый Alt, правый Ctrl или F-клавишу.",
        >= 0x30 and <= 0x5A =>
            "Буквы и цифры нужны для набора текста — выберите правый Alt, правый Ctrl или F-клавишу.",
        _ => null,
    };

    /// <summary>The warning shown when dictation is on but does not work.</summary>
    public static string NotWorkingText(string reason) =>
        "Диктовка сейчас не работает. " + reason.Trim().TrimEnd('.') + ".";

    private static DictationKey Function(int number) =>
        new(DictationKeyCodes.F1 + number - 1, "F" + number, "F" + number, "F" + number);

    public override string ToString() => Title;
}
