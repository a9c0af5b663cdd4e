using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;

namespace Ralsavex.Core.Transcription;

/// <summary>
/// Turns OFF ONNX Runtime's own telemetry events. Never turns it on.
///
/// This calls the stable C API directly through function pointers:
///
/// <code>
/// OrtApi* api = OrtGetApiBase()-&gt;GetApi(1);
/// api-&gt;DisableTelemetryEvents(env);            // once per process, not per session
/// </code>
///
/// Once per process: the result is remembered and later calls return it.
/// </summary>
public sealed class OnnxRuntimeTelemetryGuard
{
    /// <summary>
    /// Must name the same native library that ONNX Runtime loads, so the call reaches the process's
    /// runtime.
    /// </summary>
    internal const string LibraryName = "onnxruntime";
    internal const uint ApiVersion = 1;

    // Positions of the used functions in the OrtApi function pointer table.
    internal const int DisableTelemetryEventsSlot = 6;
    internal const int GetErrorMessageSlot = 2;
    /// <summary>
    /// Slot positions are indices into the version 1 table; each is multiplied by the pointer size
    /// to get a byte offset.
    /// </summary>
    internal const int ReleaseStatusSlot = 93;

    /// <summary>
    /// One process-wide instance, so the once-per-process rule holds across callers.
    /// </summary>
    public static OnnxRuntimeTelemetryGuard Process { get; } = new(
        OperatingSystem.IsWindows, DisableThroughOrtApi);

    private readonly Func<bool> _isWindows;
    private readonly Func<string?> _disable;
    private readonly object _gate = new();
    private OnnxRuntimeTelemetryState? _state;

    [DllImport(LibraryName, CallingConvention = CallingConvention.StdCall, ExactSpelling = true)]
    private static extern nint OrtGetApiBase();

    /// <summary>Test seam: both implementations are supplied, so tests never touch the real DLL.</summary>
    internal OnnxRuntimeTelemetryGuard(Func<bool> isWindows, Func<string?> disable)
    {
        _isWindows = isWindows;
        _disable = disable;
    }

    public OnnxRuntimeTelemetryState? State { get { lock (_gate) return _state; } }

    /// <summary>Idempotent; the first caller decides whether a native call happens at all.</summary>
    public OnnxRuntimeTelemetryState EnsureDisabled(ILogger? log = null)
    {
        // The lock makes concurrent first callers wait, so the native call runs at most once; a
        // failed result is cached as well.
        lock (_gate) return _state ??= Run(log);
    }

    private OnnxRuntimeTelemetryState Run(ILogger? log)
    {
        // Not on Windows, nothing is called and the state is NotApplicable.
        if (!_isWindows())
            return OnnxRuntimeTelemetryState.NotApplicable;

        try
        {
            // A null return means success; any text is the native error message.
            var error = _disable();
            if (error is null)
            {
                log?.LogInformation("ONNX Runtime: telemetry events disabled (OrtApi::DisableTelemetryEvents)");
                return OnnxRuntimeTelemetryState.Disabled;
            }

            log?.LogWarning("ONNX Runtime: DisableTelemetryEvents failed: {Error}", error);
            return OnnxRuntimeTelemetryState.Failed;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            // The native library cannot be loaded: nothing to switch off, and not a fault.
            log?.LogWarning(ex, "ONNX Runtime: {Library}.dll not loadable, telemetry switch skipped", LibraryName);
            return OnnxRuntimeTelemetryState.NativeUnavailable;
        }
        catch (Exception ex)
        {
            log?.LogWarning(ex, "ONNX Runtime: DisableTelemetryEvents threw");
            return OnnxRuntimeTelemetryState.Failed;
        }
    }

    /// <summary>
    /// The real path, through raw pointers into the C API's function table.
    /// </summary>
    private static string? DisableThroughOrtApi()
    {
        var getApiBase = OrtGetApiBase();
        // A null base pointer is reported as an error string, not an exception.
        if (getApiBase == 0) return "OrtGetApiBase returned null";

        var api = Marshal.PtrToStructure<OrtApiBase>(getApiBase);
        var getApi = Marshal.GetDelegateForFunctionPointer<GetApiFn>(api.GetApi);
        // A zero pointer means the loaded runtime does not offer API version 1.
        var ortApi = getApi(ApiVersion);
        if (ortApi == 0) return $"OrtApi version {ApiVersion} not available";

        var disable = Marshal.GetDelegateForFunctionPointer<DisableTelemetryEventsFn>(
            Marshal.ReadIntPtr(ortApi, DisableTelemetryEventsSlot * nint.Size));

        // No environment is passed.
        var status = disable(nint.Zero);
        // A zero status pointer means success in the C API.
        if (status == 0) return null;

        var message = Marshal.GetDelegateForFunctionPointer<GetErrorMessageFn>(
            Marshal.ReadIntPtr(ortApi, GetErrorMessageSlot * nint.Size));
        var release = Marshal.GetDelegateForFunctionPointer<ReleaseStatusFn>(
            Marshal.ReadIntPtr(ortApi, ReleaseStatusSlot * nint.Size));
        // The status is released in finally, so it is freed even if reading the message throws.
        try { return Marshal.PtrToStringUTF8(message(status)) ?? "unknown error"; }
        finally { release(status); }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct OrtApiBase { public nint GetApi; public nint GetVersionString; }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate nint GetApiFn(uint version);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate nint DisableTelemetryEventsFn(nint ortEnv);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate nint GetErrorMessageFn(nint status);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void ReleaseStatusFn(nint status);
}
