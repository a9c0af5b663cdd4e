/*
 * Stateless checks on endpoint ids. Ids are compared case-insensitively, and a null or empty id
 * counts as unknown and never equals anything.
 */
namespace Ralsavex.Core.Audio;

/// <summary>
/// Decides whether a Windows default-device change is a switch and whether the capture should follow it.
/// </summary>
internal static class MicrophoneSwitchPolicy
{
    /// <summary>A known microphone moved to a different known microphone. Unknown ids say nothing about a switch.</summary>
    public static bool IsSwitch(string? previousId, string? currentId) => !string.IsNullOrEmpty(previousId) && !string.IsNullOrEmpty(currentId) && !Same(previousId, currentId);

    /// <summary>
    /// Follow the new default unless it is already the current microphone, or the capture was started with an
    /// explicitly chosen microphone that is still the current one or no current microphone is known.
    /// </summary>
    public static bool ShouldFollowNewDefault(
        string? newDefaultId, string? currentId, string? selectedId, bool microphoneLost = false)
    {
        // Without a new default there is nothing to follow, even when the microphone is lost.
        if (string.IsNullOrEmpty(newDefaultId)) return false;

        // With the current microphone lost, the new default is the only live one.
        if (microphoneLost) return true;

        if (Same(newDefaultId, currentId)) return false;
        // With no selection the capture follows freely. With one, it follows only when the current
        // device is known and is not the selected one. Example: selected A, current A, new B stays
        // on A; selected A, current C, new B moves to B.
        if (!string.IsNullOrWhiteSpace(selectedId))
        {
            if (string.IsNullOrEmpty(currentId)) return false;
            if (Same(selectedId, currentId)) return false;
        }

        return true;
    }

    private static bool Same(string? a, string? b) => a is not null && b is not null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
