/*
 * Turns off onnxruntime telemetry on Windows by walking the native C API by hand. OrtGetApiBase
 * yields a two-entry table, its GetApi returns the OrtApi function table, and functions are read
 * from that table by slot index. EnsureDisabled runs this once under a lock and caches the
 * resulting state, success or not, for every later call and for State. Non-Windows hosts get
 * NotApplicable without loading the library. Load errors map to NativeUnavailable, any other error
 * maps to Failed, and both are only logged.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace Ralsavex.Core.Transcription;

/// <summary>
/// Turns off the native onnxruntime library's telemetry events once per process through the runtime's own
/// <c>DisableTelemetryEvents</c> call. Never throws - a failure is only logged and reported as a state.
/// </summary>
public sealed class OnnxRuntimeTelemetryGuard
{
    internal const string LibraryName = "onnxruntime";
    // OrtApi here is called by hand (entirely in IntPtr), with no generated ABI shape, so the version it asks GetApi
    // for is what its slot indices below must agree with; otherwise the table is a different size and the indices miss.
    internal const uint ApiVersion = 1;
    // OrtApi slots: 6 = DisableTelemetryEvents, 2 = GetErrorMessage, 93 = ReleaseStatus. A
    // different runtime version breaks only these indices, never the build: the binding is hand-rolled IntPtr arithmetic.
    internal const int DisableTelemetryEventsSlot = 6;
    internal const int GetErrorMessageSlot = 2;
    internal const int ReleaseStatusSlot = 93;

    private readonly object _gate = new();
    private readonly Func<bool> _isWindows;
    private readonly Func<string?> _disable;
    private OnnxRuntimeTelemetryState? _state;

    /// <summary>
    /// Internal so the platform check and the native call can be swapped out. The disable delegate
    /// returns null on success or an error message on failure.
    /// </summary>
    internal OnnxRuntimeTelemetryGuard(Func<bool> isWindows, Func<string?> disable)
    {
        _isWindows = isWindows;
        _disable = disable;
    }

    /// <summary>
    /// The process-wide instance, bound to the native runtime: telemetry is a per-process switch, so it is turned
    /// off exactly once.
    /// </summary>
    public static OnnxRuntimeTelemetryGuard Process { get; } = new(
        OperatingSystem.IsWindows,
        static () => DisableThroughOrtApi());

    /// <summary>The outcome of the first <see cref="EnsureDisabled"/> call, or <c>null</c> while none has run.</summary>
    public OnnxRuntimeTelemetryState? State { get { lock (_gate) return _state; } }

    /// <summary>
    /// Idempotent: only the first call touches the native library, later ones report the recorded outcome.
    /// </summary>
    public OnnxRuntimeTelemetryState EnsureDisabled(ILogger? log = null)
    {
        lock (_gate)
        {
            // A failed first attempt is cached as well, so the native call is never retried.
            return _state ??= Run(log);
        }
    }

    private OnnxRuntimeTelemetryState Run(ILogger? log)
    {
        if (!_isWindows())
        {
            return OnnxRuntimeTelemetryState.NotApplicable;
        }
        try
        {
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
            log?.LogWarning(ex, "ONNX Runtime: {Library}.dll not loadable, telemetry switch skipped", LibraryName);
            return OnnxRuntimeTelemetryState.NativeUnavailable;
        }
        catch (Exception ex)
        {
            log?.LogWarning(ex, "ONNX Runtime: DisableTelemetryEvents threw");
            return OnnxRuntimeTelemetryState.Failed;
        }
    }

    // Layout of the table returned by OrtGetApiBase.
    [StructLayout(LayoutKind.Sequential)]
    private struct OrtApiBase
    {
        public nint GetApi;
        public nint GetVersionString;
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate nint GetApiFn(uint version);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate nint DisableTelemetryEventsFn(nint ortEnv);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate nint GetErrorMessageFn(nint status);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void ReleaseStatusFn(nint status);

    [DllImport(LibraryName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    private static extern nint OrtGetApiBase();

    // A failed status is released after its message has been copied; the message buffer belongs to that status.
    private static string? DisableThroughOrtApi()
    {
        // This first P/Invoke is what loads the native library, so a missing onnxruntime reaches
        // Run as DllNotFoundException.
        var apiBase = OrtGetApiBase();
        if (apiBase == IntPtr.Zero)
        {
            return "OrtGetApiBase returned null";
        }
        var entries = Marshal.PtrToStructure<OrtApiBase>(apiBase);
        var getApi = Marshal.GetDelegateForFunctionPointer<GetApiFn>(entries.GetApi);
        // A zero table pointer is returned as an error message rather than thrown, and Run records
        // it as Failed.
        var api = getApi(ApiVersion);
        if (api == IntPtr.Zero)
        {
            return $"OrtApi version {ApiVersion} not available";
        }
        // Each slot is pointer-sized, so the byte offset is slot × IntPtr.Size; slot 6 in a 64-bit
        // process reads offset 48.
        var disableSlot = Marshal.ReadIntPtr(api, DisableTelemetryEventsSlot * IntPtr.Size);
        var disable = Marshal.GetDelegateForFunctionPointer<DisableTelemetryEventsFn>(disableSlot);
        // No environment pointer is passed.
        var status = disable(IntPtr.Zero);
        // A zero status means success. Any other value is a status object, which is released
        // below.
        if (status == IntPtr.Zero)
        {
            return null;
        }
        // Resolved only on the failure path.
        var getErrorMessage = Marshal.GetDelegateForFunctionPointer<GetErrorMessageFn>(
            Marshal.ReadIntPtr(api, GetErrorMessageSlot * IntPtr.Size));
        var releaseStatus = Marshal.GetDelegateForFunctionPointer<ReleaseStatusFn>(
            Marshal.ReadIntPtr(api, ReleaseStatusSlot * IntPtr.Size));
        try
        {
            // PtrToStringUTF8 returns null for a zero pointer, which becomes "unknown error". The
            // finally releases the status even if copying throws.
            return Marshal.PtrToStringUTF8(getErrorMessage(status)) ?? "unknown error";
        }
        finally
        {
            releaseStatus(status);
        }
    }
}
