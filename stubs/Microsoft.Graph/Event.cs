// Stands in for Microsoft.Graph.Event (Graph v4 model): the members the calendar code reads and writes.
using System.Collections.Generic;

namespace Microsoft.Graph
{
    public class Event
    {
        public string Id { get; set; }
        public string Subject { get; set; }
        public ItemBody Body { get; set; }
        public DateTimeTimeZone Start { get; set; }
        public DateTimeTimeZone End { get; set; }
        public Location Location { get; set; }
        public bool? IsAllDay { get; set; }
        public bool? IsOnlineMeeting { get; set; }
        public string OnlineMeetingUrl { get; set; }
        public OnlineMeetingInfo OnlineMeeting { get; set; }
        public Recipient Organizer { get; set; }
        public IEnumerable<Attendee> Attendees { get; set; }
    }
}
