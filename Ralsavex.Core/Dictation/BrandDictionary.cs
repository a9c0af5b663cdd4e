/*
 * Puts the spelling of well-known product names right in recognized text: the engines tend to
 * write them in lower case ("github", "youtube"). Only whole words are replaced, in any letter
 * case, by the product's own spelling.
 */
using System.Text.RegularExpressions;

namespace Ralsavex.Core.Dictation;

/// <summary>The product's own spelling of brand names in dictated text.</summary>
public static class BrandDictionary
{
    private static readonly Dictionary<string, string> Brands = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ralsavex"] = "Ralsavex",
        ["github"] = "GitHub",
        ["gitlab"] = "GitLab",
        ["youtube"] = "YouTube",
        ["whatsapp"] = "WhatsApp",
        ["linkedin"] = "LinkedIn",
        ["chatgpt"] = "ChatGPT",
        ["openai"] = "OpenAI",
        ["iphone"] = "iPhone",
        ["ipad"] = "iPad",
        ["macos"] = "macOS",
        ["powerpoint"] = "PowerPoint",
        ["javascript"] = "JavaScript",
        ["typescript"] = "TypeScript",
        ["postgresql"] = "PostgreSQL",
        ["jira"] = "Jira",
    };

    private static readonly Regex Word = new(
        @"(?<![\p{L}\p{N}])(?:" + string.Join("|", Brands.Keys.Select(Regex.Escape)) + @")(?![\p{L}\p{N}])",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>The text with every known brand name in its own spelling.</summary>
    public static string Correct(string text) =>
        string.IsNullOrEmpty(text) ? text : Word.Replace(text, match => Brands[match.Value]);
}
