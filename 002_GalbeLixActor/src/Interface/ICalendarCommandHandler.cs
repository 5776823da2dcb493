/*
 * Declares the calendar commands that MainActor obtains through the actor context: finding today's
 * appointments, check-in and check-out, extending by minutes, terminating, creating and listing
 * meetings, mailing video-conference details and editing an appointment body.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Galvitia.Service.Data;
using Galvitia.State;
using Galvitia.State.Enum;

namespace GalbeLix.Actor.Interface
{

    public interface ICalendarCommandHandler
    {
        void FindTodayRoomAppointment();
        void CheckIn(MeetingState meeting);
        void CheckOut(MeetingState meeting);
        void ExtendMeeting(MeetingState meeting, int minutes);
        void TerminateMeeting(MeetingState meeting, bool sendStatistics, bool removeFromCalendar);
        void CreateMeeting(DateTime startDate, DateTime endDate);
        void UpdateMeetingList(IEnumerable<MeetingState> source);
        bool HasOnlineCalendar();
        void SendVideoConferenceMail(string subject, string appoinmentId, string joinLink, ConferenceSystemType confSystem, List<string> emails, DateTimeOffset startTime, DateTimeOffset endTime, bool notifySender);
        void UpdateBodyAppointment(string meetingId, string body);
        /// <summary>
        /// This is the only asynchronous member. It takes a callback of a string and a
        /// CalendarProviderType, and retries defaults to 0.
        /// </summary>
        Task CreateMeetingOnServer(TimeSlotState timeslot, Action<string, CalendarProviderType> callback, int retries = 0);
    }
}
