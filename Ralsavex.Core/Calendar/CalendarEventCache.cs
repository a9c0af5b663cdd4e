/*
 * The calendar events of the last successful poll. The poll worker replaces them as a whole with
 * each reply; they are kept in memory only.
 */
using Ralsavex.Core.Server;

namespace Ralsavex.Core.Calendar;

/// <summary>Receives the calendar events each poll reply carries.</summary>
public interface ICalendarEventStore
{
    /// <summary>Replaces every stored event with <paramref name="events"/>.</summary>
    void Replace(IReadOnlyList<PollCalendarEvent> events);
}

/// <summary>In-memory <see cref="ICalendarEventStore"/>.</summary>
public sealed class CalendarEventCache : ICalendarEventStore
{
    private IReadOnlyList<PollCalendarEvent> _events = [];

    /// <summary>The events of the last poll.</summary>
    public IReadOnlyList<PollCalendarEvent> Events => Volatile.Read(ref _events);

    public void Replace(IReadOnlyList<PollCalendarEvent> events) => Volatile.Write(ref _events, events);
}
