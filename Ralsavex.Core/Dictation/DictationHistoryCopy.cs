/*
 * Copies a history entry back to the clipboard from a menu click, in both trays: the copy runs on
 * a pool thread so the menu's message loop is free, and its outcome goes to the log (the length
 * only, never the text).
 */
using Microsoft.Extensions.Logging;

namespace Ralsavex.Core.Dictation;

/// <summary>Copying a dictation history entry to the clipboard.</summary>
public static class DictationHistoryCopy
{
    public static void CopyInBackground(string text, ILogger log) =>
        CopyInBackground(text, log, DictationTextInserter.CopyOnly);

    /// <summary>The same with the caller's copy: true when the clipboard was written.</summary>
    public static void CopyInBackground(string text, ILogger log, Func<string, bool> copy) =>
        _ = Task.Run(() =>
        {
            try
            {
                if (copy(text))
                    log.LogInformation("Dictation history: entry copied to the clipboard ({Chars} chars)", text.Length);
                else
                    log.LogWarning("Dictation history: the clipboard could not be written");
            }
            catch (Exception ex)
            {
                log.LogWarning(ex, "Dictation history: copy failed");
            }
        });
}
