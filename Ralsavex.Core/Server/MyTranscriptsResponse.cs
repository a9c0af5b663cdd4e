/*
 * One page of transcript items, with the JSON has_more flag marking whether more exist.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Ralsavex.Core.Server;

public sealed record MyTranscriptsResponse(
    [property: JsonPropertyName("items")] IReadOnlyList<MyTranscriptItem> Items,
    [property: JsonPropertyName("has_more")] bool HasMore);
