/*
 * An unknown current default never forces a rebuild. A capture with no bound id is always rebuilt
 * once a default is known; otherwise the ids must differ.
 */
namespace Ralsavex.Core.Audio;

/// <summary>
/// Whether the audio captures should be rebuilt onto the current default output.
/// </summary>
internal static class OutputDeviceDrift
{
    // Case-insensitive, so a case-only difference in the endpoint id does not tear a healthy capture down.
    public static bool NeedsRebuild(string? boundId, string? currentId)
    {
        if (string.IsNullOrEmpty(currentId)) return false;
        if (string.IsNullOrEmpty(boundId)) return true;
        return !string.Equals(boundId, currentId, StringComparison.OrdinalIgnoreCase);
    }
}
