/*
 * Converts calendar RoomAppointment records into MeetingState objects and provides small helpers
 * for meeting data. The single-appointment Convert trims the join URL and derives the scope,
 * online meeting type, room name text and attendees through the private extractors. It then passes
 * these, with the caller's delay and provider settings, into one MeetingState constructor call.
 * The list overload and SetFlag map each item and collect the results eagerly with ToList.
 * GetMaximumExtendDelay and ExtractOnlineMeetingType stand alone and share no state with the rest.
 */
using Galvitia.State.Enum;
using System;
using System.Collections.Generic;
using System.Linq;
using Galvitia.State.Data;
using Galvitia.State;

namespace Galvitia.Service.Helper
{
    public class MeetingHelper
    {
        /// <summary>
        /// The schedule type is Immediate only when the raw subject exactly equals the
        /// reservation-instant string from VersionPropertiesDefinition, and Normal otherwise. Both
        /// flag dictionaries start empty, the fake-meeting flag starts false and the extend
        /// confirmation starts at DateTime.MinValue.
        /// </summary>
        public static MeetingState Convert(RoomAppointment appointment, AppointmentType type, int canJoinDelay,
            string calendarEmailAccount, CalendarProviderType calendarProviderType, ConferenceSystemType conferenceSystemType, int freeRoomDelay)
        {
            string joinUrl = appointment.JoinOnlineMeetingUrl;
            string password = appointment.JoinPassword;
            // Only one trailing double quote is removed, so a value ending in two quotes keeps one
            // of them. A null URL passes through as null.
            if (joinUrl != null && joinUrl.EndsWith("\"")) 
            {
                joinUrl = joinUrl.Remove(joinUrl.Length - 1);
            }
            AppointmentScope scope = ExtractAppointmentScope(appointment, calendarEmailAccount);
            ConferenceSystemType onlineMeetingType = ExtractOnlineMeetingType(conferenceSystemType, appointment.JoinOnlineType);
            string id = appointment.Id;
            // Only the stored subject is defaulted to empty; the schedule type check below still
            // reads the raw appointment.Subject.
            string subject = appointment.Subject ?? "";
            string meetingRoomNames = ExtractMeetingRoomNames(appointment);
            TimeSlotState timeSlot = new TimeSlotState(appointment.Start, appointment.End);
            // With no organizer, an attendee with empty fields is used, so the state never
            // receives a null organizer.
            AttendeeState organizer = appointment.Organizer != null ? new AttendeeState("", appointment.Organizer.FullName, appointment.Organizer.Email) : new AttendeeState("", "", "");
            // When Participants is null, atendees stays null rather than becoming an empty array.
            var atendees = appointment.Participants?.Select(participant => new AttendeeState("", participant.FullName, participant.Email)).ToArray();
            bool isFakeMeeting = false;
            System.DateTime extendConfirmation = System.DateTime.MinValue;

            ImmutableDictionary<string, bool> availableFlags = new ImmutableDictionary<string, bool>();
            ImmutableDictionary<string, string> extraFlags = new ImmutableDictionary<string, string>();

            var meetingState = new MeetingState(id, subject, meetingRoomNames, timeSlot, organizer, atendees,
                false, canJoinDelay, false, false, extendConfirmation, joinUrl, onlineMeetingType, appointment.BodyUrls,
                isFakeMeeting, availableFlags, extraFlags, appointment.AuthorizationServerUrl, appointment.MeetingId, appointment.Pin, appointment.ModeratorPin, appointment.HasWhiteBoard, type, false, scope, calendarProviderType,
                appointment.Subject == VersionPropertiesDefinition.Instance.ReservationInstantString ? AppointmentScheduleType.Immediate : AppointmentScheduleType.Normal, 
                VersionPropertiesDefinition.Instance.ReservationInstantString, VersionPropertiesDefinition.Instance.InstantMeetingString, freeRoomDelay, password, null);
            return meetingState;
        }

        public static IEnumerable<MeetingState> Convert(IEnumerable<RoomAppointment> appointments, AppointmentType type, int canJoinDelay, string calendarEmailAccount, 
            CalendarProviderType calendarProviderType, ConferenceSystemType conferenceSystemType, int freeRoomDelay)
        {
            // ToList runs every conversion at once, so a failing appointment throws here rather
            // than during later enumeration.
            return appointments.Select(appointment => Convert(appointment, type, canJoinDelay, calendarEmailAccount, calendarProviderType, conferenceSystemType, freeRoomDelay)).ToList();
        }

        public static IEnumerable<MeetingState> SetFlag(IEnumerable<MeetingState> list, string flagName, bool value)
        {
            // Applies WithFlag to each meeting and collects the returned states eagerly into a new
            // list.
            return list.Select(c => c.WithFlag(flagName, value)).ToList();
        }


        /// <summary>
        /// When the location equals the organizer's email, the organizer's full name is shown
        /// instead of that address. Otherwise a non-blank location wins, and a blank location with
        /// an organizer falls back to the organizer's name. With no organizer, the location is
        /// returned as is, possibly null or blank.
        /// </summary>
        private static string ExtractMeetingRoomNames(RoomAppointment appointment)
        {
            if (appointment.Organizer != null && appointment.Location == appointment.Organizer.Email)
            {
                return appointment.Organizer.FullName;
            }
            else if (appointment.Organizer != null && !string.IsNullOrWhiteSpace(appointment.Location))
            {
                return appointment.Location;
            }
            else if (appointment.Organizer != null)
            {
                return appointment.Organizer.FullName;
            }
            return appointment.Location;
        }

        /// <summary>
        /// Compares the text after the first '@' of the organizer email, or of the first
        /// participant's email, with that of the calendar account, ignoring case. For example,
        /// user@A against room@a gives Internal, and user@A against room@B gives External. If
        /// either side has no '@', including the empty string used when no email is found, the
        /// result is None.
        /// </summary>
        private static AppointmentScope ExtractAppointmentScope(RoomAppointment appointment, string calendarEmailAccount)
        {
            string organizerMail = string.Empty;
            if (appointment.Organizer != null && !string.IsNullOrWhiteSpace(appointment.Organizer.Email))
            {
                organizerMail = appointment.Organizer.Email;
            }
            else if (appointment.Participants != null && appointment.Participants.Any())
            {
                // Without an organiser email, the first participant stands in for the organiser;
                // a null email there gives no scope.
                organizerMail = appointment.Participants.First().Email ?? string.Empty;
            }
            var organizerEmail = organizerMail.Split('@');
            var calendarEmail = calendarEmailAccount.Split('@');
            if (organizerEmail.Length > 1 && calendarEmail.Length > 1)
            {
                var organizerDomain = organizerEmail[1];
                var calendarDomain = calendarEmail[1];
                if (String.Equals(organizerDomain, calendarDomain, StringComparison.OrdinalIgnoreCase))
                {
                    return AppointmentScope.Internal;
                }
                return AppointmentScope.External;
            }
            return AppointmentScope.None;
        }

        /// <summary>
        /// Caps the request at the gap between the current end and the next start. The gap is taken
        /// as an absolute value and truncated by the int cast. For example, a request of 30 with
        /// the meeting ending at 10:00 and the next starting at 10:20 gives 20. If either time is
        /// missing, the request is returned unchanged.
        /// </summary>
        public static int GetMaximumExtendDelay(int minutesRequested, DateTime? currentMeetingEndDate, DateTime? nextMeetingStartDate)
        {
            if (!nextMeetingStartDate.HasValue || !currentMeetingEndDate.HasValue)
                return minutesRequested;
            else
                return (int)(Math.Min(minutesRequested, Math.Abs((nextMeetingStartDate.Value - currentMeetingEndDate.Value).TotalMinutes)));
        }

        /// <summary>
        /// The meeting's own conference system is used unless it is Unknown, in which case the
        /// configured default applies.
        /// </summary>
        public static ConferenceSystemType ExtractOnlineMeetingType(ConferenceSystemType defaultAv, ConferenceSystemType currentMeetingAv)
        {
            if (currentMeetingAv != ConferenceSystemType.Unknown)
            {
                return currentMeetingAv;
            }
            else return defaultAv;
        }
    }
}
