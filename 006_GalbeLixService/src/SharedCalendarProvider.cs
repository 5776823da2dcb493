using System.Threading.Tasks;
using Google.Apis.Calendar.v3.Data;
using Galvitia.Google;

namespace GalbeLix.Service
{
    /// <summary>
    /// The room's Google calendar, as the shared calendar check-in uses it: the room joins a meeting as an attendee.
    /// </summary>
    public class SharedCalendarProvider
    {
        /// <summary>
        /// Set with the calendar managers (CalendarActor.SetupCalendarManager).
        /// </summary>
        public GoogleManager Manager { get; set; }

        public string EmailAddress => DataProvider.RoomEmail;

        public Task AddParticipantToEventAsync(string calendarName, string appointmentId, EventAttendee data)
        {
            return Manager.AddParticipantToEventAsync(calendarName, appointmentId, data);
        }
    }
}
