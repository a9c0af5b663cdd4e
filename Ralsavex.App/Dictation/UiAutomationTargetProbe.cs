/*
 * Finds the field dictated text is meant for. The window and the focused control come from Win32
 * (Win32DictationTargetProbe); UI Automation adds the focused element's runtime id, which tells two
 * fields of one window apart (a browser page has one window handle for all its fields), and its
 * password flag, which any toolkit reports, not only the standard edit control. UI Automation
 * waits on the target program, so its answer is taken only if it comes within QueryTimeout; the
 * Win32 answer stands otherwise.
 */
using System.Windows.Automation;
using Ralsavex.Core.Dictation;

namespace Ralsavex.App.Dictation;

/// <summary>The dictation target through Win32 and UI Automation.</summary>
public sealed class UiAutomationTargetProbe : IDictationTargetProbe
{
    private static readonly TimeSpan QueryTimeout = TimeSpan.FromMilliseconds(500);

    private readonly Win32DictationTargetProbe _window = new();

    public DictationTarget CaptureTarget()
    {
        var target = _window.CaptureTarget();
        if (target.Window == 0) return target;
        var focused = FocusedElement();
        if (focused is not { } element) return target;
        return target with
        {
            RuntimeId = element.RuntimeId,
            IsPassword = element.IsPassword ?? target.IsPassword,
        };
    }

    private static (string RuntimeId, bool? IsPassword)? FocusedElement()
    {
        var query = Task.Run<(string, bool?)?>(() =>
        {
            var element = AutomationElement.FocusedElement;
            if (element is null) return null;
            var runtimeId = string.Join(".", element.GetRuntimeId());
            var isPassword = element.GetCurrentPropertyValue(AutomationElement.IsPasswordProperty, true) is bool flag
                ? flag
                : (bool?)null;
            return (runtimeId, isPassword);
        });
        try
        {
            if (query.Wait(QueryTimeout)) return query.Result;
            Serilog.Log.Debug("Dictation: UI Automation did not answer in time — the window handles alone name the target");
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "Dictation: the focused element could not be read");
        }
        return null;
    }
}
