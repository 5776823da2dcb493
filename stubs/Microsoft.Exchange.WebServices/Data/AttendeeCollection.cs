// Stands in for Microsoft.Exchange.WebServices.Data.AttendeeCollection of the EWS Managed API (not served): only the members the room app calls.
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Exchange.WebServices.Data
{
    public class AttendeeCollection : IEnumerable<Attendee>
    {
        private readonly List<Attendee> _attendees = new List<Attendee>();

        public Attendee Add(string smtpAddress)
        {
            var attendee = new Attendee(smtpAddress);
            _attendees.Add(attendee);
            return attendee;
        }

        public IEnumerator<Attendee> GetEnumerator()
        {
            return _attendees.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
