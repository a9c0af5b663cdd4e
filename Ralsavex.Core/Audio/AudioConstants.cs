/*
 * Audio-wide constants. In the root namespace, as its callers in Recognition and the app reach it
 * without importing Audio.
 */
using Ralsavex.Core.Storage;

namespace Ralsavex.Core;

public static class AudioConstants
{
    /// <summary>The default recordings folder, when settings name none.</summary>
    public static string RecordingsDirectory => RalsavexPaths.RecordingsDir;
}
