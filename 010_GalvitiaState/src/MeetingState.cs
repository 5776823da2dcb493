/*
 * Snapshot of one meeting: identity, time slot, host and attendees, check-in, online meeting
 * details and appointment classification. Every constructor except the copy constructor derives
 * CanJoinRoom, IsInstantMeeting, CanDelete and AttendeesEmail from fields already assigned and
 * from the current clock, so they describe the moment of construction. With, WithFlag and WithHost
 * rebuild through the full constructor, which recomputes those values; CheckinTime is carried over
 * by hand. Title, SetId and Terminate change state in place without recomputing anything.
 */
using Galvitia.State.Data;
using Galvitia.State.Enum;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galvitia.State
{
    public class MeetingState
    {
        public string Id { get; private set; }
        /// <summary>
        /// Settable in place; changing it does not recompute IsInstantMeeting or CanDelete.
        /// </summary>
        public string Title { get; set; }
        public string Location { get; }
        public TimeSlotState TimeSlot { get; }
        public AttendeeState Host { get; }
        public IEnumerable<AttendeeState> Attendees { get; }
        /// <summary>
        /// Changed only by the constructors, Terminate and derived classes; CheckinTime records
        /// when it was first seen true.
        /// </summary>
        public bool HasCheckin { get; protected set; }
        public int CanJoinDelay { get; }
        public bool CanJoinRoom { get; }
        public bool CanDelete { get; }
        public bool IsInstantMeeting { get; }
        public bool IsFakeMeeting { get; }
        public bool IsFakeFromInstantPersonal { get; }
        public bool OverrideHasBeenDeleted { get; }
        public bool OverrideHasBeenExtended { get; }
        public DateTime OverrideDate { get; }
        public string OnlineMeetingUrl { get; }
        public ConferenceSystemType OnlineMeetingType { get; }
        public IList<string> Urls { get; }
        /// <summary>
        /// Replaced as a whole by WithFlag, which passes what Set returns on this dictionary to the
        /// new instance.
        /// </summary>
        public ImmutableDictionary<string, bool> ExtraBooleanFlags { get; }
        public ImmutableDictionary<string, string> ExtraFlags { get; }
        public string AuthorizationServerUrl { get; }
        /// <summary>
        /// Filled from the meetingId argument of With.
        /// </summary>
        public string WhiteboardSharedMeetingId { get; }
        public string Pin { get; }
        public string ModeratorPin { get; }
        public bool HasWhiteBoard { get; }
        public AppointmentType AppointmentType { get; }
        public AppointmentScope AppointmentScope { get; }
        public CalendarProviderType CalendarProviderType { get; }
        public AppointmentScheduleType ScheduleType { get; }
        /// <summary>
        /// Set to DateTime.Now when a constructor sees hasCheckin true; the With methods then
        /// overwrite it so the original check-in moment survives copies.
        /// </summary>
        public DateTime CheckinTime { get; protected set; }
        public string OnlineMeetingPassword { get; }
        /// <summary>
        /// Rebuilt by GetAttendeesEmail from Attendees and Host in each non-copy constructor; null
        /// when Attendees is null.
        /// </summary>
        public List<string> AttendeesEmail { get; protected set; }
        /// <summary>
        /// These three private values feed CheckIsInstantMeeting and CheckCanDelete, and are copied
        /// unchanged by With, WithFlag, WithHost and the copy constructor.
        /// </summary>
        private string ReservationInstantString { get; set; }
        private string InstantMeetingString { get; set; }
        private int FreeRoomDelay { get; set; }
        // Contstructors
        public MeetingState(string id, string onlineMeetingUrl, ConferenceSystemType onlineMeetingType, string reservationInstantString, string instantMeetingString, int freeRoomDelay)
        {
            // Short form: CanJoinDelay stays 0, so CanJoinRoom is true, and Attendees stays null,
            // so AttendeesEmail is null; Title, TimeSlot and ExtraFlags are left null.
            Id = id;
            OnlineMeetingUrl = onlineMeetingUrl;
            OnlineMeetingType = onlineMeetingType;
            ReservationInstantString = reservationInstantString;
            InstantMeetingString = instantMeetingString;
            FreeRoomDelay = freeRoomDelay;
            ExtraBooleanFlags = new ImmutableDictionary<string, bool>();

            CanJoinRoom = CheckCanJoinRoom();
            IsInstantMeeting = CheckIsInstantMeeting();
            CanDelete = CheckCanDelete();
            AttendeesEmail = GetAttendeesEmail();
        }
        /// <summary>
        /// Same as the constructor above, but with no online meeting URL and OnlineMeetingType set
        /// to Other.
        /// </summary>
        public MeetingState(string id, string reservationInstantString, string instantMeetingString, int freeRoomDelay)
        {
            Id = id;
            OnlineMeetingType = ConferenceSystemType.Other;
            ReservationInstantString = reservationInstantString;
            InstantMeetingString = instantMeetingString;
            FreeRoomDelay = freeRoomDelay;
            ExtraBooleanFlags = new ImmutableDictionary<string, bool>();

            CanJoinRoom = CheckCanJoinRoom();
            IsInstantMeeting = CheckIsInstantMeeting();
            CanDelete = CheckCanDelete();
            AttendeesEmail = GetAttendeesEmail();
        }

        /// <summary>
        /// Assignment order matters: each Check method reads properties, so every property it uses
        /// must be assigned before it is called.
        /// </summary>
        public MeetingState(
            string id,
            string title,
            string location,
            TimeSlotState timeSlot,
            AttendeeState host,
            IEnumerable<AttendeeState> attendees,
            bool hasCheckin,
            int canJoinDelay,
            bool overrideHasBeenDeleted,
            bool overrideHasBeenExtended,
            DateTime overrideDate,
            string onlineMeetingUrl,
            ConferenceSystemType onlineMeetingType,
            IList<string> urls,
            bool isFakeMeeting,
            ImmutableDictionary<string, bool> extraBooleanFlags,
            ImmutableDictionary<string, string> extraFlags,
            string authorizationServerUrl,
            string whiteboardSharedMeetingId,
            string pin,
            string moderatorPin,
            bool hasWhiteBoard,            
            AppointmentType appointmentType,
            bool isFakeFromInstantPersonal,
            AppointmentScope appointmentScope,
            CalendarProviderType calendarProviderType,
            AppointmentScheduleType scheduleType,
            string reservationInstantString,
            string instantMeetingString,
            int freeRoomDelay,
            string onlineMeetingPassword,
            List<string> attendeesEmail)
        {
            ReservationInstantString = reservationInstantString;
            InstantMeetingString = instantMeetingString;
            FreeRoomDelay = freeRoomDelay;
            Id = id;
            Title = title;
            Location = location;
            TimeSlot = timeSlot;
            Host = host;
            Attendees = attendees;

            HasCheckin = hasCheckin;
            // The check-in time is taken from the clock here; With, WithFlag and WithHost replace
            // it with the earlier value afterwards where they should.
            if (hasCheckin)
            {
                CheckinTime = DateTime.Now;
            }
            
            CanJoinDelay = canJoinDelay;
            // Needs CanJoinDelay and, when that is nonzero, TimeSlot, both assigned above.
            CanJoinRoom = CheckCanJoinRoom();
            OverrideHasBeenDeleted = overrideHasBeenDeleted;
            OverrideHasBeenExtended = overrideHasBeenExtended;
            OverrideDate = overrideDate;
            OnlineMeetingUrl = onlineMeetingUrl;
            OnlineMeetingType = onlineMeetingType;
            OnlineMeetingPassword = onlineMeetingPassword;
            Urls = urls;
            IsFakeMeeting = isFakeMeeting;
            IsFakeFromInstantPersonal = isFakeFromInstantPersonal;
            ExtraBooleanFlags = extraBooleanFlags;
            ExtraFlags = extraFlags;
            AuthorizationServerUrl = authorizationServerUrl;
            WhiteboardSharedMeetingId = whiteboardSharedMeetingId;
            Pin = pin;
            ModeratorPin = moderatorPin;
            HasWhiteBoard = hasWhiteBoard;
            AppointmentType = appointmentType;
            AppointmentScope = appointmentScope;
            CalendarProviderType = calendarProviderType;
            ScheduleType = scheduleType;
            // Runs after Title, IsFakeMeeting and IsFakeFromInstantPersonal are set; CanDelete on
            // the next line depends on its result.
            IsInstantMeeting = CheckIsInstantMeeting();
            CanDelete = CheckCanDelete();
            AttendeesEmail = GetAttendeesEmail();
        }

        /// <summary>
        /// Null arguments keep the current value, so With cannot clear a field. The enum parameters
        /// use sentinels instead: the zero value for type, scope and provider, and Local for
        /// schedule type. ScheduleType can therefore be changed away from Local but not back to it.
        /// </summary>
        public MeetingState With(
            string id = null,
            string title = null,
            string location = null,
            TimeSlotState timeSlot = null,
            AttendeeState host = null,
            IEnumerable<AttendeeState> attendees = null,
            bool? hasCheckin = null,
            int? canJoinDelay = null,
            bool? overrideHasBeenDeleted = null,
            bool? overrideHasBeenExtended = null,
            DateTime? overrideDate = null,
            string onlineMeetingUrl = null,
            ConferenceSystemType? onlineMeetingType = null,
            IList<string> urls = null,
            bool? isFakeMeeting = null,
            ImmutableDictionary<string, bool> extraBooleanFlags = null,
            ImmutableDictionary<string, string> extraFlags = null,
            string authorizationServerUrl = null,
            string meetingId = null,
            string pin = null,
            string moderatorPin = null,
            bool? hasWhiteBoard = null,
            AppointmentType appointmentType = AppointmentType.Undefined,
            bool? isFakeFromInstantPersonal = null,
            AppointmentScope appointmentScope = AppointmentScope.Undefined,
            CalendarProviderType calendarProviderType = CalendarProviderType.Undefined,
            AppointmentScheduleType scheduleType = AppointmentScheduleType.Local,
            string onlineMeetingPassword = null,
            List<string> attendeesEmail = null)
        {
            // meetingId feeds WhiteboardSharedMeetingId. The two instant strings and FreeRoomDelay
            // cannot be changed here and always come from this instance.
            var temp = new MeetingState(
                id ?? Id,
                title ?? Title,
                location ?? Location,
                timeSlot ?? TimeSlot,
                host ?? Host,
                attendees ?? Attendees,
                hasCheckin ?? HasCheckin,
                canJoinDelay ?? CanJoinDelay,
                overrideHasBeenDeleted ?? OverrideHasBeenDeleted,
                overrideHasBeenExtended ?? OverrideHasBeenExtended,
                overrideDate ?? OverrideDate,
                onlineMeetingUrl ?? OnlineMeetingUrl,
                onlineMeetingType ?? OnlineMeetingType,
                urls ?? Urls,
                isFakeMeeting ?? IsFakeMeeting,
                extraBooleanFlags ?? ExtraBooleanFlags,
                extraFlags ?? ExtraFlags,
                authorizationServerUrl ?? AuthorizationServerUrl,
                meetingId ?? WhiteboardSharedMeetingId,
                pin ?? Pin,
                moderatorPin ?? ModeratorPin,
                hasWhiteBoard ?? HasWhiteBoard,
                appointmentType == 0 ? AppointmentType : appointmentType,
                isFakeFromInstantPersonal ?? IsFakeFromInstantPersonal,
                appointmentScope == 0 ? AppointmentScope : appointmentScope,
                calendarProviderType == 0 ? CalendarProviderType : calendarProviderType,
                scheduleType == AppointmentScheduleType.Local ? ScheduleType : scheduleType,
                ReservationInstantString,
                InstantMeetingString,
                FreeRoomDelay,
                onlineMeetingPassword ?? OnlineMeetingPassword,
                attendeesEmail ?? AttendeesEmail);

            // Example: a meeting checked in at 10:00 and copied at 10:20 keeps 10:00, while
            // With(hasCheckin: true) on a meeting not yet checked in stamps 10:20. Passing
            // hasCheckin: false on a checked-in meeting still keeps the old time.
            if(hasCheckin == true && HasCheckin == false)
            {
                temp.CheckinTime = DateTime.Now;
            }
            else
            {
                temp.CheckinTime = CheckinTime;
            }

            return temp;
        }

        /// <summary>
        /// Copies every field and sets one extra boolean flag. Derived values are recomputed
        /// against the current clock, and the initializer restores CheckinTime.
        /// </summary>
        public MeetingState WithFlag(string flag, bool value)
        {
            return new MeetingState(
                Id,
                Title,
                Location,
                TimeSlot,
                Host,
                Attendees,
                HasCheckin,
                CanJoinDelay,
                OverrideHasBeenDeleted,
                OverrideHasBeenExtended,
                OverrideDate,
                OnlineMeetingUrl,
                OnlineMeetingType,
                Urls,
                IsFakeMeeting,
                ExtraBooleanFlags.Set(flag, value),
                ExtraFlags,
                AuthorizationServerUrl,
                WhiteboardSharedMeetingId,
                Pin,
                ModeratorPin,
                HasWhiteBoard,
                AppointmentType,
                IsFakeFromInstantPersonal,
                AppointmentScope,
                CalendarProviderType,
                ScheduleType,
                ReservationInstantString,
                InstantMeetingString,
                FreeRoomDelay,
                OnlineMeetingPassword,
                AttendeesEmail)
            {
                CheckinTime = CheckinTime,
            };
        }

        /// <summary>
        /// Title falls back to the current one when null, but host is passed through as given.
        /// Omitting it produces a meeting with no Host, and AttendeesEmail is rebuilt against that.
        /// </summary>
        public MeetingState WithHost(string title = null, AttendeeState host = null)
        {
            return new MeetingState(
                Id,
                title ?? Title,
                Location,
                TimeSlot,
                host,
                Attendees,
                HasCheckin,
                CanJoinDelay,
                OverrideHasBeenDeleted,
                OverrideHasBeenExtended,
                OverrideDate,
                OnlineMeetingUrl,
                OnlineMeetingType,
                Urls,
                IsFakeMeeting,
                ExtraBooleanFlags,
                ExtraFlags,
                AuthorizationServerUrl,
                WhiteboardSharedMeetingId,
                Pin,
                ModeratorPin,
                HasWhiteBoard,
                AppointmentType,
                IsFakeFromInstantPersonal,
                AppointmentScope,
                CalendarProviderType,
                ScheduleType,
                ReservationInstantString,
                InstantMeetingString,
                FreeRoomDelay,
                OnlineMeetingPassword,
                AttendeesEmail)
            {
                CheckinTime = CheckinTime
            };
        }

        /// <summary>
        /// Flags print as 1 or 0 in a fixed order: check-in, deleted, extended, fake, fake from
        /// instant personal, whiteboard, then the three extra flags.
        /// </summary>
        public override string ToString()
        {
            // Indexes three fixed keys directly; a key that was never set reads as false.
            return $"{AppointmentType} meeting: {Title} {TimeSlot} " +
                $"[{(HasCheckin ? 1 : 0)},{(OverrideHasBeenDeleted ? 1 : 0)}," +
                $"{(OverrideHasBeenExtended ? 1 : 0)},{(IsFakeMeeting ? 1 : 0)}," +
                $"{(IsFakeFromInstantPersonal ? 1 : 0)}," +
                $"{(HasWhiteBoard ? 1 : 0)},{(ExtraBooleanFlags["IgnoreExchange"] ? 1 : 0)}," +
                $"{(ExtraBooleanFlags["MustCheckExtend"] ? 1 : 0)},{(ExtraBooleanFlags["HasExtendChecked"] ? 1 : 0)}]";

        }

        /// <summary>
        /// Clears check-in in place; CheckinTime keeps its value and no derived property is
        /// recomputed.
        /// </summary>
        public void Terminate()
        {
            HasCheckin = false;
        }

        /// <summary>
        /// Changes Id in place; CanDelete, which depends on a non-blank Id, keeps the value
        /// computed at construction.
        /// </summary>
        public void SetId(string id)
        {
            Id = id;
        }

        /// <summary>
        /// Copies the derived flags as stored instead of recomputing them; the instant strings and
        /// free-room delay are copied too.
        /// </summary>
        public MeetingState(MeetingState clone)
        {
            // The copy shares the same Attendees, Urls, dictionary and AttendeesEmail references
            // as clone.
            Id = clone.Id;
            Title = clone.Title;
            Location = clone.Location;
            TimeSlot = clone.TimeSlot;
            Host = clone.Host;
            Attendees = clone.Attendees;
            HasCheckin = clone.HasCheckin;
            CanJoinDelay = clone.CanJoinDelay;
            CanJoinRoom = clone.CanJoinRoom;
            CanDelete = clone.CanDelete;
            IsInstantMeeting = clone.IsInstantMeeting;
            IsFakeMeeting = clone.IsFakeMeeting;
            IsFakeFromInstantPersonal = clone.IsFakeFromInstantPersonal;
            OverrideHasBeenDeleted = clone.OverrideHasBeenDeleted;
            OverrideHasBeenExtended = clone.OverrideHasBeenExtended;
            OverrideDate = clone.OverrideDate;
            OnlineMeetingUrl = clone.OnlineMeetingUrl;
            OnlineMeetingType = clone.OnlineMeetingType;
            Urls = clone.Urls;
            ExtraBooleanFlags = clone.ExtraBooleanFlags;
            ExtraFlags = clone.ExtraFlags;
            AuthorizationServerUrl = clone.AuthorizationServerUrl;
            WhiteboardSharedMeetingId = clone.WhiteboardSharedMeetingId;
            Pin = clone.Pin;
            ModeratorPin = clone.ModeratorPin;
            HasWhiteBoard = clone.HasWhiteBoard;
            AppointmentType = clone.AppointmentType;
            AppointmentScope = clone.AppointmentScope;
            CalendarProviderType = clone.CalendarProviderType;
            ScheduleType = clone.ScheduleType;
            CheckinTime = clone.CheckinTime;
            OnlineMeetingPassword = clone.OnlineMeetingPassword;
            AttendeesEmail = clone.AttendeesEmail;
            ReservationInstantString = clone.ReservationInstantString;
            InstantMeetingString = clone.InstantMeetingString;
            FreeRoomDelay = clone.FreeRoomDelay;
        }

        // Private methods
        private bool CheckCanJoinRoom()
        {
            // Can join when there is no limit set
            if(CanJoinDelay == 0)
            {
                // A zero delay means no join window; TimeSlot is not read, so it may be null on
                // this path.
                return true;
            }

            // Can join if meeting already started
            var alreadyStarted = DateTime.Now > TimeSlot.StartDate;

            // Can join if we are close to the meeting start date
            var closeToStart = (TimeSlot.StartDate - DateTime.Now).TotalMinutes <= CanJoinDelay;

            // Cannot join when meeting already end
            var notEnded = DateTime.Now <= TimeSlot.EndDate;

            // TimeSlot must be non-null once CanJoinDelay is nonzero. Example with CanJoinDelay
            // 15, start 10:00 and end 11:00: at 9:50 the start is 10 minutes away and 10 <= 15, so
            // true; at 9:40 it is 20 minutes away, so false; at 11:01 notEnded fails.
            return (alreadyStarted || closeToStart) && notEnded;

        }

        /// <summary>
        /// The order of checks decides the result. The delay rule comes first; a fake meeting is
        /// never deletable even though CheckIsInstantMeeting marks it instant; an instant meeting
        /// skips the personal, time and Id checks.
        /// </summary>
        private bool CheckCanDelete()
        {
            // Should not be able to delete if there is no limit set, unless it is an instant meeting
            if(FreeRoomDelay <= 0 && !IsInstantMeeting)
            {
                return false;
            }

            // Cannot delete a fake meeting
            if (IsFakeMeeting)
            {
                return false;
            }

            // Can delete if it is an instant meeting
            if (IsInstantMeeting)
            {
                return true;
            }

            // Cannot delete if it is a user reserved meeting
            if(AppointmentType == AppointmentType.Personal)
            {
                return false;
            }

            // Don't delete before the allowed delay after the meeting start has passed
            if(TimeSlot != null)
            {
                // Example: FreeRoomDelay 10 and a 10:00 start give false at 10:05 (5 < 10), and
                // the check passes from 10:10 on. A null TimeSlot skips this check.
                var localDiff = (DateTime.Now - TimeSlot.StartDate).TotalMinutes;
                if(localDiff < FreeRoomDelay)
                {
                    return false;
                }
            }

            // Don't delete if it is instanced from Ucommunicate
            if(string.IsNullOrWhiteSpace(Id))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Instant when IsFakeMeeting or IsFakeFromInstantPersonal is set, when the title equals
        /// ReservationInstantString, or when it contains InstantMeetingString. Both comparisons are
        /// ordinal and case-sensitive. InstantMeetingString must be non-null whenever Title is,
        /// since Contains throws on null.
        /// </summary>
        private bool CheckIsInstantMeeting()
        {
            if (IsFakeMeeting || IsFakeFromInstantPersonal || Title == ReservationInstantString || (Title != null && Title.Contains(InstantMeetingString)))
            {
                return true;
            }

            return false;
        }

        private List<string> GetAttendeesEmail()
        {
            // Null Attendees yields null; an attendee with a null Email contributes a null entry.
            var attendees = Attendees?.Select(x => x.Email).ToList();

            //The host email is present between the meeting invitees, so we are removing the host email from the attendees email list
            var hostEmail = attendees?.Where(r => string.Equals(r, Host?.Email, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            // Only the first address that matches the host case-insensitively is removed. Example:
            // [a@x, B@x] with host b@x becomes [a@x].
            if (hostEmail != null)
            {
                attendees?.Remove(hostEmail);
            }

            
            return attendees;
        }
    }
}
