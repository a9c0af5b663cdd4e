/*
 * What kind of work a stored last failure belongs to. Stored by number in last-failure.json, so
 * values are only ever appended.
 */
namespace Ralsavex.Core.Notifications;

/// <summary>The kind of a <see cref="LastFailureInfo"/>.</summary>
public enum LastFailureKind
{
    /// <summary>A recording failed or stopped abnormally.</summary>
    Recording,

    /// <summary>A recording could not be started.</summary>
    RecordingStart,

    /// <summary>Processing (transcription) of a recording failed.</summary>
    Processing,

    /// <summary>A transcript or audio could not be delivered to the server.</summary>
    Upload,
}
