/*
 * Debounce for recording actions that several inputs (tray, hotkey, toast, auto-record) share.
 */
namespace Ralsavex.Core.Pipeline;

public interface IRecordingActionGate
{
    /// <summary>True when the caller may act now; false for a press too close to the last one.</summary>
    bool TryClaim();
}
