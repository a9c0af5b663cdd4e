/*
 * The Recording settings tab. The host sets the DataContext to RecordingTabViewModel. Key capture
 * happens here: while a new record or pause combo is captured, a pressed key with its modifiers
 * becomes text for SetPendingHotkey (Esc cancels); while a dictation key is recorded and the
 * keyboard hook does not answer that recording (CaptureViaHook is false), every key down and up
 * goes to Dictation.HandleCaptureKey as a virtual-key code. Captured keys go no further.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;
using Ralsavex.App.Settings.ViewModels;

namespace Ralsavex.App.Settings;

public partial class RecordingTabView : UserControl
{
    public RecordingTabView()
    {
        InitializeComponent();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e) => HandleKey(e, isDown: true);

    private void OnPreviewKeyUp(object sender, KeyEventArgs e) => HandleKey(e, isDown: false);

    private void HandleKey(KeyEventArgs e, bool isDown)
    {
        if (DataContext is not RecordingTabViewModel vm) return;
        // Alt and F10 arrive as Key.System, a key typed through an IME as Key.ImeProcessed.
        var key = e.Key switch
        {
            Key.System => e.SystemKey,
            Key.ImeProcessed => e.ImeProcessedKey,
            _ => e.Key,
        };

        if (vm.IsCapturingHotkey)
        {
            e.Handled = true;
            if (!isDown || IsModifier(key)) return;
            if (key == Key.Escape)
            {
                vm.CancelCaptureCommand.Execute(null);
                return;
            }
            vm.SetPendingHotkey(ComboText(Keyboard.Modifiers, key));
            return;
        }

        if (vm.Dictation.IsCapturingKey && !vm.Dictation.CaptureViaHook)
        {
            e.Handled = true;
            vm.Dictation.HandleCaptureKey(KeyInterop.VirtualKeyFromKey(key), isDown, e.IsRepeat);
        }
    }

    private static bool IsModifier(Key key) => key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt
        or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin;

    /// <summary>Modifiers in Ctrl, Alt, Shift, Win order, then the key: "Ctrl+Alt+R", "Ctrl+Shift+5", "F9".</summary>
    private static string ComboText(ModifierKeys modifiers, Key key)
    {
        var parts = new List<string>();
        if (modifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        if (modifiers.HasFlag(ModifierKeys.Windows)) parts.Add("Win");
        parts.Add(key switch
        {
            >= Key.D0 and <= Key.D9 => ((char)('0' + (key - Key.D0))).ToString(),
            >= Key.NumPad0 and <= Key.NumPad9 => "Num" + (key - Key.NumPad0),
            _ => key.ToString(),
        });
        return string.Join("+", parts);
    }
}
