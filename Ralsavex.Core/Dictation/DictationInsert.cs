using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Ralsavex.Core.Dictation;

/// <summary>
/// Window and Focus of zero mean unknown; Recovered uses Window -1, so it never matches a live
/// target.
/// </summary>
public sealed record DictationTarget(long Window, long Focus,
    string? RuntimeId = null, bool? IsPassword = null) {
    public static readonly DictationTarget Unknown = new(0, 0);
    public static readonly DictationTarget Recovered = new(-1, 0);
}

public interface IDictationTargetProbe {
    DictationTarget CaptureTarget();
    // Same field identity as the pre-paste target, without adopting its
    // result: the worker owns foreground adoption.
    DictationTarget ProbeBeforeInsert() => CaptureTarget();
}

public static class DictationDeliveryPolicy {
    /// <summary>
    /// Any zero handle fails the match, so Unknown never equals anything, not even itself.
    /// RuntimeId is compared only when both sides have one.
    /// </summary>
    public static bool SameTarget(DictationTarget expected,
        DictationTarget current)
        => expected.Window != 0 && current.Window != 0
            && expected.Focus != 0 && current.Focus != 0
            && expected.Window == current.Window
            && expected.Focus == current.Focus
            && (expected.RuntimeId is null || current.RuntimeId is null
                || expected.RuntimeId == current.RuntimeId);

    /// <summary>
    /// A password flag on either side blocks even when the targets differ. Insert needs all four
    /// conditions; any other case only copies.
    /// </summary>
    public static DictationDeliveryMode Decide(DictationTarget expected,
        DictationTarget current, bool inputAllowed, bool remote,
        bool modifiersReleased)
        => expected.IsPassword == true || current.IsPassword == true
            ? DictationDeliveryMode.Blocked
            : SameTarget(expected, current) && inputAllowed && !remote
                && modifiersReleased
                ? DictationDeliveryMode.Insert
                : DictationDeliveryMode.CopyOnly;
}

public static class DictationTextCleaner {
    // Filler tokens anywhere in speech, including Cyrillic (whisper mangles
    // "э-э" into "эээ-э"), with optional trailing comma or period.
    private static readonly Regex Filler = new(@"(?i)(?<![\p{L}\p{N}])(?:э+[-э]*|м+м[-м]*|а+а[-а]*|uh+|um+|erm+|hm+m*)(?![\p{L}\p{N}])[,.]?",
        RegexOptions.Compiled);
    private static readonly Regex MultiSpace = new(@"\s{2,}",
        RegexOptions.Compiled);
    private static readonly Regex SpaceBeforePunct = new(@"\s+([,.!?;:])",
        RegexOptions.Compiled);
    private static readonly Regex CommaRuns = new(@"(?:\s*,){2,}",
        RegexOptions.Compiled);
    private static readonly Regex NonWord = new(@"[^\p{L}\p{N}\s]",
        RegexOptions.Compiled);

    // Known Whisper silence-hallucinations: "продолжение следует" --
    // посмотрите в следующей серии!". The model invents these when the
    // captured audio is near-silent, and pasting them into someone's
    // chat is embarrassing. Matched per normalised sentence, not per
    // substring, so a real "...продолжение книги смотрите" still passes:
    // only whole sentences whose entire body is one of these phrases go.
    // Exact, normalised whole sentence — "всего доброго" alone stays.
    private static readonly HashSet<string> Hallucinations =
        new(StringComparer.OrdinalIgnoreCase) {
            "продолжение следует",
            "смотрите продолжение",
            "смотрите продолжение в следующей серии",
            "спасибо за просмотр",
            "спасибо за внимание",
            "спасибо что смотрите",
            "подпишись на канал",
            "подписывайтесь на мой канал",
            "не забудьте подписаться",
            "ставьте лайк",
            "ставьте лайки",
            "нажмите на колокольчик",
            "субтитры сделал",
            "субтитры сделал ivanpetrov",
            "субтитры сделала",
            "субтитры сделаны",
            "субтитры создавал",
            "субтитры подготовил",
            "редактор субтитров",
            "thank you for watching",
            "thanks for watching",
            "subscribe to my channel",
            "please subscribe",
            "like and subscribe",
            "dont forget to subscribe",
            "see you next video",
            "subtitles by the amara.org community",
        };

    public static string Clean(string raw, bool dropHallucinations = true) {
        // Letters are mapped first so hallucination phrases typed with і or є still match the
        // Russian set.
        var text = NormaliseNonRussianCyrillic(raw);
        // Hallucinations are dropped before filler removal because those sentences are matched on
        // their raw text.
        if (dropHallucinations)
            text = DropHallucinationSentences(text);

        text = Filler.Replace(text, match => {
            // Acronyms/uppercased interjections are not disfluencies. Also
            // keep forms intentionally spelled out in any script (e.g. Cyrillic
            // э-э-э) instead of guessing from ASCII casing.
            var letters = match.Value.Where(char.IsLetter).ToArray();
            // Two or more letters, all upper case, are kept: "UM" or "ЭЭ" survives, while "um" or
            // "Эээ" is removed.
            if (letters.Length > 1 && letters.All(char.IsUpper)) return match.Value;

            // Keep decimal values such as "0-, 9" after ASR punctuation drift.
            var previous = match.Index - 1;
            while (previous >= 0 && char.IsWhiteSpace(text[previous])) previous--;
            return previous >= 0 && char.IsDigit(text[previous])
                ? match.Value : string.Empty;
        });
        text = MultiSpace.Replace(text, " ");
        // Spaces are removed before punctuation so ", ," becomes ",," and CommaRuns then merges it
        // into one comma.
        text = SpaceBeforePunct.Replace(text, "$1");
        text = CommaRuns.Replace(text, ",");
        // Trimming runs twice because removing a leading comma can expose whitespace, as in ",
        // привет".
        text = text.Trim().Trim(',', ';').Trim();
        text = BrandDictionary.Correct(text);

        // Only a lower-case first letter is raised; a leading digit or quote stays as it is.
        if (text.Length > 0 && char.IsLower(text[0]))
            text = char.ToUpper(text[0]) + text[1..];

        return text;
    }

    private static readonly Dictionary<string, string> NonRussianCyrillic =
        new(StringComparer.Ordinal) {
            ["і"] = "и", ["І"] = "И", ["ї"] = "и", ["Ї"] = "И", ["є"] = "е",
            ["Є"] = "Е", ["ґ"] = "г", ["Ґ"] = "Г", ["ў"] = "у", ["Ў"] = "У"
        };

    // Russian dictation must not retain adjacent non-Russian Cyrillic letters.
    // Normalise each text element to its composed form so decomposed input works.
    private static string NormaliseNonRussianCyrillic(string text) {
        StringBuilder? result = null;
        var elements = StringInfo.GetTextElementEnumerator(text);
        while (elements.MoveNext()) {
            var original = elements.GetTextElement();
            // Single chars skip Normalize; a decomposed sequence like и plus combining breve
            // composes to й, which is left alone, while і plus a diaeresis composes to ї, which is
            // mapped.
            var composed = original.Length == 1
                ? original : original.Normalize(NormalizationForm.FormC);
            if (!NonRussianCyrillic.TryGetValue(composed, out var replacement)) {
                result?.Append(original);
                continue;
            }

            // The builder is created lazily, seeded with the untouched prefix before this element,
            // so text without such letters returns the same string with no allocation.
            result ??= new StringBuilder(text, 0, elements.ElementIndex,
                text.Length);
            result.Append(replacement);
        }

        return result?.ToString() ?? text;
    }

    /// <summary>
    /// Removes whole hallucinated sentences. Operates on sentence
    /// boundaries so real speech around the trigger phrase survives.
    /// </summary>
    private static string DropHallucinationSentences(string text) {
        var kept = new List<string>();
        var sentence = new StringBuilder();

        foreach (var ch in text) {
            sentence.Append(ch);
            // The terminator stays in the sentence, and the kept pieces are joined with spaces, so
            // newlines become spaces whenever this runs.
            if (ch is '.' or '!' or '?' or '…' or '\n') {
                var candidate = sentence.ToString();
                if (!IsHallucination(candidate)) kept.Add(candidate);
                sentence.Clear();
            }
        }
        // A trailing fragment with no terminator is checked too, so a lone "спасибо за просмотр"
        // is dropped.
        if (sentence.Length > 0 && !IsHallucination(sentence.ToString()))
            kept.Add(sentence.ToString());

        return string.Join(" ", kept);
    }

    private static bool IsHallucination(string sentence) {
        // Punctuation is stripped before spaces are collapsed, so "Спасибо, за просмотр!"
        // normalises to "спасибо за просмотр".
        var normalised = MultiSpace.Replace(
            NonWord.Replace(sentence.ToLowerInvariant(), string.Empty),
            " ").Trim();
        // A sentence made only of punctuation normalises to empty and is kept, not treated as a
        // match.
        return normalised.Length > 0 && Hallucinations.Contains(normalised);
    }
}

public static class DictationInputMarker {
    // ASCII "ALTG" — any value works; this one is greppable in a hex dump.
    public static readonly nint Value = 0x414C5447;
    /// <summary>
    /// Compares the extra-info value attached to input events, so input this code generated can be
    /// recognised.
    /// </summary>
    public static bool IsOwn(nint extraInfo) => extraInfo == Value;
}

public sealed record DictationInsertResult(DictationDeliveryMode Mode, bool Delivered,
    DictationDeliveryReason Reason = DictationDeliveryReason.None);

public sealed class WindowsDictationTextDelivery : IDictationTextDelivery {
    public DictationInsertResult Insert(string text, DictationTarget expected,
        IDictationTargetProbe probe, bool keepOnClipboard)
        => DictationTextInserter.InsertInto(text, expected, probe, keepOnClipboard);
}
