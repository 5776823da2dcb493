/*
 * Checks the computed flags of the Galvitia.State meeting, time slot and localization types. A
 * factory builds meetings relative to the current clock, with defaults for a booked room meeting
 * that started 30 minutes ago and ends in 30, so each test changes only the inputs it probes.
 * Tests that need exact instants use a fixed date instead of the clock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Galvitia.State;
using Galvitia.State.Data;
using Galvitia.State.Enum;
using Xunit;

namespace Program.Tests
{
    public class GalvitiaStateTests
    {
        /// <summary>
        /// Offsets are minutes from now, with negative values in the past. The defaults are id m1,
        /// 10-minute join and free-room delays, and a Room appointment without check-in.
        /// </summary>
        private static MeetingState Meeting(string id = "m1", string title = "Weekly", double startInMinutes = -30, double endInMinutes = 30,
            int canJoinDelay = 10, int freeRoomDelay = 10, AppointmentType appointmentType = AppointmentType.Room, bool hasCheckin = false,
            bool isFakeMeeting = false, AttendeeState host = null, IEnumerable<AttendeeState> attendees = null)
        {
            var now = DateTime.Now;
            // The instant-meeting strings "Instant reservation" and "Meet now" and freeRoomDelay
            // go in by position among fixed values, so any change to the constructor's parameter
            // order has to be matched here.
            return new MeetingState(id, title, "Room 1", new TimeSlotState(now.AddMinutes(startInMinutes), now.AddMinutes(endInMinutes)),
                host, attendees, hasCheckin, canJoinDelay, false, false, DateTime.MinValue, null, ConferenceSystemType.Other, null, isFakeMeeting,
                new ImmutableDictionary<string, bool>(), new ImmutableDictionary<string, string>(), null, null, null, null, false,
                appointmentType, false, AppointmentScope.Internal, CalendarProviderType.Google, AppointmentScheduleType.Booked,
                "Instant reservation", "Meet now", freeRoomDelay, null, null);
        }

        [Fact]
        public void MeetingState_CanJoinRoom_WithinDelayBeforeStart_UntilTheEnd()
        {
            // Joining opens canJoinDelay minutes before the start. Five minutes ahead fits the
            // 10-minute window and 30 does not. A meeting that ended a minute ago cannot be
            // joined, and a delay of 0 is expected to allow joining even 30 minutes ahead.
            Assert.True(Meeting(startInMinutes: 5, endInMinutes: 60).CanJoinRoom);
            Assert.False(Meeting(startInMinutes: 30, endInMinutes: 60).CanJoinRoom);
            Assert.False(Meeting(startInMinutes: -60, endInMinutes: -1).CanJoinRoom);
            Assert.True(Meeting(startInMinutes: 30, endInMinutes: 60, canJoinDelay: 0).CanJoinRoom);
        }

        [Fact]
        public void MeetingState_InstantMeetings_AreDetectedByTitle_AndCanAlwaysBeDeleted()
        {
            // Both titles count as instant: one equals the reservation string, and the other only
            // ends with the meet-now string. The reserved one can be deleted even though it starts
            // now with no free-room delay, which the general rule refuses.
            var reserved = Meeting(title: "Instant reservation", startInMinutes: 0, freeRoomDelay: 0);
            var meetNow = Meeting(title: "Team - Meet now", startInMinutes: 0, freeRoomDelay: 0);

            Assert.True(reserved.IsInstantMeeting);
            Assert.True(reserved.CanDelete);
            Assert.True(meetNow.IsInstantMeeting);
            Assert.False(Meeting(title: "Weekly").IsInstantMeeting);
        }

        [Fact]
        public void MeetingState_CanDelete_OnlyBookedRoomMeetings_OnceTheFreeRoomDelayHasPassed()
        {
            // A meeting started 30 minutes ago with a 10-minute delay can be deleted, and one
            // started 5 minutes ago cannot yet. A delay of 0, a Personal appointment, a fake
            // meeting with an ordinary title and a whitespace id are each refused.
            Assert.True(Meeting(startInMinutes: -30, freeRoomDelay: 10).CanDelete);
            Assert.False(Meeting(startInMinutes: -5, freeRoomDelay: 10).CanDelete);
            Assert.False(Meeting(freeRoomDelay: 0).CanDelete);
            Assert.False(Meeting(appointmentType: AppointmentType.Personal).CanDelete);
            Assert.False(Meeting(isFakeMeeting: true, title: "Weekly").CanDelete);
            Assert.False(Meeting(id: " ").CanDelete);
        }

        [Fact]
        public void MeetingState_Copy_KeepsInstantStringsAndFreeRoomDelay()
        {
            // The copy must still judge instant status by title and stay deletable 30 minutes in
            // with its 10-minute delay.
            var copy = new MeetingState(Meeting(startInMinutes: -30, freeRoomDelay: 10));

            Assert.False(copy.With(title: "Weekly").IsInstantMeeting);
            Assert.True(copy.CanDelete);
        }

        // The automations build the meeting they launch with a short constructor; the calendar then sets and reads its flags.
        [Fact]
        public void MeetingState_FromAShortConstructor_TakesFlagsAndPrints()
        {
            // WithFlag must return a meeting whose ExtraBooleanFlags holds the new flag, even for
            // a meeting built by the short constructor.
            var launched = new MeetingState("m1", "https://example.org/j/1", ConferenceSystemType.Zoom, "Instant reservation", "Meet now", 5);

            Assert.True(launched.WithFlag("IgnoreExchange", true).ExtraBooleanFlags["IgnoreExchange"]);
            // Only the end of the printed form is checked.
            Assert.EndsWith("0,0,0]", new MeetingState("m2", "Instant reservation", "Meet now", 5).ToString());
        }

        [Fact]
        public void MeetingState_AttendeesEmail_LeavesOutTheHost()
        {
            // The host's email differs from the first attendee's only in letter case, so the
            // comparison that drops the host must ignore case.
            var host = new AttendeeState("1", "Host", "host@example.org");
            var meeting = Meeting(host: host, attendees: new[] { new AttendeeState("1", "Host", "HOST@example.org"), new AttendeeState("2", "Guest", "guest@example.org") });

            Assert.Equal(new[] { "guest@example.org" }, meeting.AttendeesEmail);
        }

        [Fact]
        public void MeetingState_With_SetsCheckinTimeOnlyWhenCheckinStarts_KeepsUnsetValues_AndTerminateEndsCheckinInPlace()
        {
            var meeting = Meeting();
            // Turning check-in on sets CheckinTime. A later With that only renames keeps that time
            // and the other values not passed, including the type, schedule and time slot.
            var checkedIn = meeting.With(hasCheckin: true);
            var renamed = checkedIn.With(title: "Renamed");

            Assert.True(checkedIn.HasCheckin);
            Assert.NotEqual(default(DateTime), checkedIn.CheckinTime);
            Assert.Equal(checkedIn.CheckinTime, renamed.CheckinTime);
            Assert.Equal("Renamed", renamed.Title);
            Assert.Equal(AppointmentType.Room, renamed.AppointmentType);
            Assert.Equal(AppointmentScheduleType.Booked, renamed.ScheduleType);
            Assert.Equal(meeting.TimeSlot, renamed.TimeSlot);

            // holder is a second reference to the same object, so a false HasCheckin after
            // Terminate shows the change is made in place rather than on a copy.
            var holder = renamed;
            renamed.Terminate();
            Assert.False(holder.HasCheckin);
        }

        [Fact]
        public void TimeSlotState_Overlap_OnlyForSlotsNotEnded_SharingTime_AndStartingWithinAMinute()
        {
            var now = DateTime.Now;
            var slot = new TimeSlotState(now.AddMinutes(10), now.AddMinutes(40));

            // slot runs from 10 to 40 minutes ahead. A slot starting 30 s earlier overlaps. One
            // starting 2 minutes earlier does not, though it shares time, because starts must lie
            // within a minute. A later slot does not overlap, and neither does a slot that has
            // already ended.
            Assert.True(slot.Overlap(new TimeSlotState(now.AddMinutes(9.5), now.AddMinutes(20))));
            Assert.False(slot.Overlap(new TimeSlotState(now.AddMinutes(8), now.AddMinutes(20))));
            Assert.False(slot.Overlap(new TimeSlotState(now.AddMinutes(50), now.AddMinutes(60))));
            Assert.False(new TimeSlotState(now.AddMinutes(-40), now.AddMinutes(-10)).Overlap(new TimeSlotState(now.AddMinutes(-40), now)));
        }

        [Fact]
        public void TimeSlotState_IsDuring_IncludesBothEnds()
        {
            var start = new DateTime(2024, 5, 1, 10, 0, 0);
            var slot = new TimeSlotState(start, start.AddHours(1));

            // The start and end instants both count as during, while a second before the start
            // does not.
            Assert.True(slot.IsDuring(start));
            Assert.True(slot.IsDuring(start.AddHours(1)));
            Assert.False(slot.IsDuring(start.AddSeconds(-1)));
        }

        [Fact]
        public void EqualStates_AreEqualAsKeysAndWithNullValues()
        {
            var start = new DateTime(2024, 5, 1, 10, 0, 0);
            var withNull = new ImmutableDictionary<string, string>().Set("pin", null);

            // Slots built from equal times must hash and compare equal to be found in the set.
            // Dictionaries holding the same null value must also compare equal.
            Assert.Contains(new TimeSlotState(start, start.AddHours(1)), new HashSet<TimeSlotState> { new TimeSlotState(start, start.AddHours(1)) });
            Assert.True(withNull.Equals(new ImmutableDictionary<string, string>().Set("pin", null)));
        }

        [Fact]
        public void LocalizationState_PicksExactLanguage_ThenNeutralCulture_ElseKeepsTheRequest()
        {
            var languages = new[]
            {
                new LocalizationLanguageState("en-US", "English", "us", new Dictionary<string, string>()),
                new LocalizationLanguageState("fr-FR", "Français", "fr", new Dictionary<string, string>()),
            };

            // Matching ignores case, so FR-fr selects fr-FR. fr-CA has no exact entry, so its
            // neutral culture picks fr-FR and the static SelectedCulture follows. de-DE matches
            // nothing: SelectedLanguage keeps the request while GetSelectedLanguage falls back to
            // en-US.
            Assert.Equal("fr-FR", new LocalizationState("FR-fr", languages).SelectedLanguage);
            var neutral = new LocalizationState("fr-CA", languages);
            Assert.Equal("fr-FR", neutral.SelectedLanguage);
            Assert.Equal(CultureInfo.GetCultureInfo("fr-FR"), LocalizationState.SelectedCulture);
            var unknown = new LocalizationState("de-DE", languages);
            Assert.Equal("de-DE", unknown.SelectedLanguage);
            Assert.Equal("en-US", unknown.GetSelectedLanguage().Key);
        }
    }
}
