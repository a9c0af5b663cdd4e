/*
 * Poll reply with pending tasks, a config version and flags; absent flags take the parameter
 * defaults: DiagnosticsEnabled true, ServerAsrEnabled null.
 */
using System.Text.Json.Serialization;

namespace Ralsavex.Core.Server;

public sealed record PollResponse(
    [property: JsonPropertyName("tasks")]
    IReadOnlyList<PollTask> Tasks,
    [property: JsonPropertyName("config_version")]
    int ConfigVersion,
    [property: JsonPropertyName("server_asr_enabled")]
    bool? ServerAsrEnabled = null,
    [property: JsonPropertyName("diagnostics_enabled")]
    bool DiagnosticsEnabled = true
);
