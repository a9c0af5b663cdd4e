/*
 * Turns one decode result into transcript segments. Words groups sub-word tokens into words with
 * absolute times, and Build cuts those words into phrases. A phrase closes on a pause over 1 s, on
 * a span over 15 s, or on a word ending in a full stop, question mark or exclamation mark.
 * CleanText rewrites unknown tokens and collapses spaces. It cleans each phrase's text and also
 * decides whether a word is kept at all.
 */
using System.Text.RegularExpressions;

namespace Ralsavex.Core.Transcription;

/// <summary>
/// Turns one decode result (tokens + timestamps) into timestamped segments, so a phrase's time
/// starts where its first word actually starts instead of spanning a whole speech piece.
/// </summary>
public static class ParakeetPhrases
{
    public const string UnknownToken = "<unk>";
    private const double MaxPauseSeconds = 1.0;
    private const double MaxPhraseSeconds = 15;

    // An unknown token opening a sentence right before a letter is read as a capital "Е";
    // elsewhere an unknown token next to a letter becomes "е" and is dropped otherwise.
    private static readonly Regex SentenceStartUnknown = new(@"(?<=^|[.!?…] )<unk>(?=\p{L})",
        RegexOptions.CultureInvariant);

    public static IReadOnlyList<TranscriptSegment> Build(ParakeetDecodeResult result,
        double windowStart, double windowEnd, string speaker)
    {
        var words = Words(result, windowStart, windowEnd);
        // If no timed words survive, all the text becomes a single segment covering the whole
        // window, or no segments if it cleans to empty.
        if (words.Count == 0)
        {
            var text = CleanText(result.Text);
            return text.Length == 0 ? [] : [Segment(windowStart, windowEnd, text, speaker)];
        }
        var segments = new List<TranscriptSegment>();
        var phrase = new List<Word>();
        // Phrase times run from its first word's start to its last word's end. The phrase is
        // cleared even when its text cleans to empty.
        void Flush()
        {
            if (phrase.Count == 0) return;
            var text = CleanText(string.Join(" ", phrase.Select(w => w.Text)));
            if (text.Length > 0) segments.Add(Segment(phrase[0].Start, phrase[^1].End, text, speaker));
            phrase.Clear();
        }
        foreach (var word in words)
        {
            // For example, if the last word ended at 3.1 and the next starts at 4.3, the 1.2 s gap
            // closes the phrase. A phrase begun at 2.0 that would end at 17.5 spans 15.5 s and
            // also closes.
            if (phrase.Count > 0
                && (word.Start - phrase[^1].End > MaxPauseSeconds
                    || word.End - phrase[0].Start > MaxPhraseSeconds))
            {
                Flush();
            }
            phrase.Add(word);
            // The phrase closes after the word is added, so the punctuation stays with its own
            // phrase.
            if (word.Text.EndsWith('.') || word.Text.EndsWith('?') || word.Text.EndsWith('!')) Flush();
        }
        Flush();
        return segments;
    }

    public static string CleanText(string text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        // The sentence-start rule runs first, so the loop below handles only the remaining unknown
        // tokens.
        text = SentenceStartUnknown.Replace(text, "Е");
        var result = new System.Text.StringBuilder(text.Length);
        var index = 0;
        while (index < text.Length)
        {
            if (string.CompareOrdinal(text, index, UnknownToken, 0, UnknownToken.Length) != 0)
            {
                result.Append(text[index++]);
                continue;
            }
            var end = index + UnknownToken.Length;
            // The previous character is read from the output already built, and either text
            // boundary counts as a space.
            var prev = result.Length > 0 ? result[^1] : ' ';
            var next = end < text.Length ? text[end] : ' ';
            // If neither neighbour is a letter, the token is dropped. So "x<unk>" becomes "xе",
            // while " <unk> " disappears.
            if (char.IsLetter(prev) || char.IsLetter(next)) result.Append('е');
            index = end;
        }
        // Only ordinary spaces are collapsed and trimmed; other whitespace stays.
        return string.Join(' ', result.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    private static List<Word> Words(ParakeetDecodeResult r, double windowStart, double windowEnd)
    {
        var words = new List<Word>();
        // Tokens without a timestamp are ignored.
        var count = Math.Min(r.Tokens.Count, r.Timestamps.Count);
        var text = new System.Text.StringBuilder();
        double start = 0, end = 0;
        void Close()
        {
            var value = text.ToString().Trim();
            // A word is kept only if its cleaned text is non-empty, but the raw text is stored.
            // Max stops the end from falling before the start.
            if (CleanText(value).Length > 0)
                words.Add(new Word(value, start, Math.Max(start, end)));
            text.Clear();
        }
        for (var i = 0; i < count; i++)
        {
            var token = r.Tokens[i];
            var tokenStart = windowStart + r.Timestamps[i];
            // For example, with windowStart 10, timestamp 0.4 and duration 0.08, the token spans
            // 10.40 to 10.48. Without a duration, the next token's start or the window end is
            // used, and the result is capped at the window end.
            var tokenEnd = i < r.Durations.Count
                ? tokenStart + r.Durations[i]
                : i + 1 < count ? windowStart + r.Timestamps[i + 1] : windowEnd;
            tokenEnd = Math.Min(tokenEnd, windowEnd);
            // A leading space marks a new word, so the previous word closes before this token is
            // added.
            if (token.StartsWith(' ')) Close();
            if (token.Trim().Length == 0) continue;
            if (text.Length == 0) start = tokenStart;
            text.Append(token);
            end = tokenEnd;
        }
        // Closes the word still being built after the last token.
        Close();
        return words;
    }

    private static TranscriptSegment Segment(double start, double end, string text, string speaker) =>
        new(start, end, speaker, text);

    private sealed record Word(string Text, double Start, double End);
}
