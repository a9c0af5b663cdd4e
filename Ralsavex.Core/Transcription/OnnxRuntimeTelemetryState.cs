namespace Ralsavex.Core.Transcription;

/// <summary>Outcome of <see cref="OnnxRuntimeTelemetryGuard.EnsureDisabled"/>.</summary>
public enum OnnxRuntimeTelemetryState
{
    /// <summary>Not Windows: the runtime has no telemetry switch to call.</summary>
    NotApplicable,
    Disabled,
    Failed,
    /// <summary>The native onnxruntime library could not be loaded.</summary>
    NativeUnavailable,
}
