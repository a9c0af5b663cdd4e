/*
 * Describes a task obtained by polling the server: numeric id, type string and a payload kept as
 * raw JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ralsavex.Core.Server;

public sealed record PollTask(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("payload")] JsonElement? Payload);
