/*
 * The client-side classification of a failed transcription or upload, shown when the server gave
 * no reason of its own.
 */
namespace Ralsavex.Core.Notifications;

/// <summary>Why a recording could not be processed or sent.</summary>
public enum UploadFailureReason
{
    /// <summary>The network failed.</summary>
    Network,

    /// <summary>The server answered with an error.</summary>
    Server,

    /// <summary>Something failed on this computer.</summary>
    Local,
}
