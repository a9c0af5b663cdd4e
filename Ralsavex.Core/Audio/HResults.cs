/*
 * Classifies capture exceptions by walking each InnerException chain for known HRESULT codes.
 * IsRecoverable lets fatal codes outrank recoverable ones and treats unknown codes as not
 * recoverable. IsAccessDenied looks only for the permission code.
 */
namespace Ralsavex.Core.Audio;

/// <summary>
/// Known Windows HRESULT values for audio, and whether a capture failure carrying one is worth retrying.
/// </summary>
public static class HResults
{
    public const int AUDCLNT_E_DEVICE_INVALIDATED = unchecked((int)0x88890004);
    public const int AUDCLNT_E_ENDPOINT_CREATE_FAILED = unchecked((int)0x8889000F);
    public const int AUDCLNT_E_DEVICE_IN_USE = unchecked((int)0x8889000A);
    public const int AUDCLNT_E_ENGINE_PERIODICITY_LOCKED = unchecked((int)0x88890028);
    public const int AUDCLNT_E_UNSUPPORTED_FORMAT = unchecked((int)0x88890008);
    public const int AUDCLNT_E_RESOURCES_INVALIDATED = unchecked((int)0x88890026);
    /// <summary>
    /// Also in the non-recoverable set below, and the only code IsAccessDenied looks for.
    /// </summary>
    public const int E_ACCESSDENIED = unchecked((int)0x80070005);
    // Failures no retry can recover from.
    public const int AUDCLNT_E_NOT_INITIALIZED = unchecked((int)0x88890001);
    public const int AUDCLNT_E_SERVICE_NOT_RUNNING = unchecked((int)0x88890010);
    public const int AUDCLNT_E_CPUUSAGE_EXCEEDED = unchecked((int)0x88890017);
    public const int AUDCLNT_E_BUFFER_SIZE_ERROR = unchecked((int)0x88890016);

    public static bool IsRecoverable(Exception ex)
    {
        if (ex is AggregateException agg)
        {
            // Flatten unwraps nested aggregates, so both passes walk only non-aggregate exceptions
            // and their chains.
            var flat = agg.Flatten().InnerExceptions;

            // A fatal HRESULT anywhere in the forest wins over any recoverable one.
            foreach (var inner in flat)
                for (var e = inner; e is not null; e = e.InnerException)
                    if (IsKnownNonRecoverable(e.HResult)) return false;

            // Reached only when no chain holds a fatal code, so any inner exception whose chain
            // reaches a recoverable code decides.
            foreach (var inner in flat)
                if (IsRecoverableSingle(inner))
                    return true;
            return false;
        }

        return IsRecoverableSingle(ex);
    }

    private static bool IsKnownNonRecoverable(int hr) => hr is E_ACCESSDENIED
        or AUDCLNT_E_NOT_INITIALIZED or AUDCLNT_E_SERVICE_NOT_RUNNING or AUDCLNT_E_CPUUSAGE_EXCEEDED or AUDCLNT_E_BUFFER_SIZE_ERROR;

    private static bool IsKnownRecoverable(int hr) => hr is AUDCLNT_E_DEVICE_INVALIDATED
        or AUDCLNT_E_ENDPOINT_CREATE_FAILED or AUDCLNT_E_DEVICE_IN_USE or AUDCLNT_E_ENGINE_PERIODICITY_LOCKED
        or AUDCLNT_E_UNSUPPORTED_FORMAT or AUDCLNT_E_RESOURCES_INVALIDATED;

    public static bool IsAccessDenied(Exception ex)
    {
        for (var e = ex; e is not null; e = e.InnerException)
            if (e.HResult == E_ACCESSDENIED) return true;
        return false;
    }

    /// <summary>
    /// The first known code along the chain, outermost first, decides. A recoverable outer wrapping
    /// an access-denied inner returns true here, whereas inside an aggregate the fatal code would
    /// win.
    /// </summary>
    private static bool IsRecoverableSingle(Exception ex)
    {
        for (var e = ex; e is not null; e = e.InnerException)
        {
            int hr = e.HResult;
            if (IsKnownNonRecoverable(hr)) return false;
            if (IsKnownRecoverable(hr)) return true;
        }
        // A chain with no known code, including a plain exception, is not recoverable.
        return false;
    }
}
