/*
 * A launched meeting's record: Id and Url start as empty strings, while ConferenceSystem and
 * Attendees start as null until assigned.
 */
using Galvitia.State.Enum;
using System.Collections.Generic;

namespace Galvitia.State.Data
{
    public class LaunchedMeetingData
    {
        public string Id { get; set; } = string.Empty;

        public string Url { get; set; } = string.Empty;

        public ConferenceSystemType? ConferenceSystem { get; set; } = null;

        public IEnumerable<AttendeeState> Attendees { get; set; } = null;

        public bool Ingoing { get; set; } = false;
    }
}
