/*
 * Records that System.Text.Json fills from the server's poll reply, mapping its snake_case fields:
 * a queued task, and a calendar meeting with its conference link and participants.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ralsavex.Core.Server;

public sealed record PollTask(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("payload")] JsonElement? Payload);

public sealed record PollCalendarEvent(
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("start")] string Start,
    [property: JsonPropertyName("end")] string End,
    [property: JsonPropertyName("conference_app")] string ConferenceApp,
    [property: JsonPropertyName("conference_link")] string ConferenceLink,
    [property: JsonPropertyName("participants")] IReadOnlyList<string> Participants);
