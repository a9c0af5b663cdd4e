/*
 * Builds the tag that groups and de-duplicates toasts. The explicit tag or topic goes through
 * Normalize. When that gives nothing, a hash of the title and body is used instead. Every result
 * fits within MaxLength.
 */
using System.Security.Cryptography;
using System.Text;

namespace Ralsavex.Core.Notifications;

/// <summary>
/// Tag helpers for toasts: the shared <c>ralsavex</c> group and the per-toast tag that
/// de-duplicates toasts in the native store.
/// </summary>
public static class ToastTags
{
    /// <summary>The group tag shared by every ralsavex toast.</summary>
    public const string Group = "ralsavex";

    /// <summary>Maximum length of a toast tag.</summary>
    public const int MaxLength = 64;

    /// <summary>
    /// The toast tag for a payload, deduped in the native store. Explicit <c>Tag</c> wins, else
    /// the route's <c>Topic</c>; a tag over the limit becomes a SHA-256-derived <c>h-</c> tag.
    /// With neither, the tag is a <c>t-</c> hash of title and body.
    /// </summary>
    public static string For(ToastMessage message) =>
        Normalize(message.Tag ?? message.Topic) ?? "t-" + Hash(message.Title + "\n" + message.Body);

    /// <summary><see cref="For(ToastMessage)"/> for the interactive (reply / unread-count) payload.</summary>
    public static string For(InteractiveToastMessage message) =>
        Normalize(message.Tag ?? message.Topic) ?? "t-" + Hash(message.Title + "\n" + message.Body);

    /// <summary>
    /// Enforce the tag length cap. A null or empty tag yields null; a tag that fits is returned
    /// as-is; one that does not becomes a SHA-256-derived <c>h-</c> tag.
    /// </summary>
    public static string Normalize(string? tag)
    {
        // Returning null lets the callers' ?? fall through to the title-and-body hash. An empty
        // Tag still blocks Topic, because ?? only skips null.
        if (string.IsNullOrEmpty(tag)) return null!;
        // A 64-character tag is kept as it is. A 65-character tag becomes "h-" plus 16 hex
        // characters, 18 in all.
        return tag.Length <= MaxLength ? tag : "h-" + Hash(tag);
    }

    /// <summary>
    /// First 8 bytes of the SHA-256 of <paramref name="value"/> as a 16-char lowercase hex
    /// string — always within the tag limit, even with a prefix.
    /// </summary>
    public static string Hash(string value)
    {
        // UTF-8 encoding makes the same text always give the same digest, so equal payloads get
        // equal tags.
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(value));
        // Eight of the 32 digest bytes give 16 hex digits. These are lowercased, so a prefixed tag
        // is 18 characters.
        return Convert.ToHexString(digest, 0, 8).ToLowerInvariant();
    }
}
