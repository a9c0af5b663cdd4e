/*
 * The recording engine's modes, as CoordinatorState carries them.
 */
namespace Ralsavex.Core.Pipeline;

/// <summary>
/// What the meeting coordinator is doing right now.
/// </summary>
public enum CoordinatorMode
{
    Idle,
    Starting,
    Recording,
    Stopping,
    Processing,
    Error,
}
