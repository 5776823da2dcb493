/*
 * Holds the current room, next room and current personal meetings as Option values, plus light
 * meeting details, video conference loading flags and plugin and display flags, as an immutable
 * snapshot. Derived members read the meeting options: HasCurrentMeeting looks at check-in,
 * CanDisplayIncomingMeeting at the next meeting's start, GetCurrentMeeting and ExtractMeetings
 * unwrap them. With builds a new instance, copying all values not passed, including the seven
 * private-set flags the constructor does not take.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Optional;
using Galvitia.State;
using Galvitia.State.Enum;

namespace GalbeLix.State
{
    public class ScreenState
    {
        public Option<MeetingState> CurrentRoomMeeting { get; }

        public Option<MeetingState> NextRoomMeeting { get; }

        public Option<MeetingState> CurrentPersonalMeeting { get; }

        public bool FirstLoadHasFinished { get; }

        /// <summary>
        /// True only when the current personal or current room meeting holds a value whose
        /// HasCheckin is true; an empty option counts as false and the next room meeting is never
        /// consulted.
        /// </summary>
        public bool HasCurrentMeeting
        {
            get
            {
                return CurrentPersonalMeeting.Match(c => c.HasCheckin, () => false) ||
                       CurrentRoomMeeting.Match(c => c.HasCheckin, () => false);
            }
        }

        /// <summary>
        /// Returns a new list in fixed order: current room, next room, current personal meeting;
        /// empty options and options holding null are skipped, so the list holds zero to three
        /// entries.
        /// </summary>
        public IList<MeetingState> ExtractMeetings()
        {
            var currentRoomMeeting = CurrentRoomMeeting.Match(m => m, () => (MeetingState)null);
            var nextRoomMeeting = NextRoomMeeting.Match(m => m, () => (MeetingState)null);
            var currentPersonalMeeting = CurrentPersonalMeeting.Match(m => m, () => (MeetingState)null);
            List<MeetingState> meetings = new List<MeetingState>();
            if(currentRoomMeeting != null)
                meetings.Add(currentRoomMeeting);
            if(nextRoomMeeting != null)
                meetings.Add(nextRoomMeeting);
            if(currentPersonalMeeting != null)
                meetings.Add(currentPersonalMeeting);
            return meetings;
        }

        public bool IsLightMeetingStarted { get; }

        public string LightMeetingId { get; }

        public DateTime LightMeetingStartDate { get; }

        public ConferenceSystemType LightMeetingConfereceType { get; }

        /// <summary>
        /// True when the next room meeting started at most five minutes ago or has not started yet,
        /// since the difference is negative before the start. With a start at 10:00, at 09:30 the
        /// difference is -30 and the result is true; at 10:06 it is 6 and the result is false; with
        /// no next meeting it is false.
        /// </summary>
        public bool CanDisplayIncomingMeeting
        {
            get
            {
                return NextRoomMeeting.Match(m => m != null && (DateTime.Now.Subtract(m.TimeSlot.StartDate).TotalMinutes <= 5), () => false);
            }
        }

        public bool HealthCheckIsExpanded { get; }

        public bool LoadingVideoConference { get; }

        public bool IngoingVideoMeeting { get; }

        /// <summary>
        /// A meeting is started once a current room or personal meeting has checked in.
        /// </summary>
        public bool IsMeetingStarted => HasCurrentMeeting;

        /// <summary>
        /// This and the six flags below are not constructor parameters; they start false, or
        /// default for LastPluginName, and are set only through With.
        /// </summary>
        public bool EventMeetingHandledWhenStarted { get; private set; }

        public bool IsQuickStartMeetingStarted { get; private set; }

        public bool ShowVideoConferenceJoinButton { get; private set; }

        public bool RequestedStartPluginProcess { get; private set; }

        public ConferenceSystemType LastPluginName { get; private set; }

        public bool ExtendVideoconferenceBtnLoader { get; private set; }

        public bool DoNotUpdateScreenState { get; private set; }

        /// <summary>
        /// Parameter order differs from property order: healthCheckIsExpanded comes before
        /// lightMeetingStartDate, and lightMeetingId follows it, so positional calls must match
        /// this list.
        /// </summary>
        public ScreenState(Option<MeetingState> currentRoomMeeting, Option<MeetingState> nextRoomMeeting, Option<MeetingState> currentPersonalMeeting, bool firstLoadHasFinished, bool isLightMeetingStarted, bool healthCheckIsExpanded, DateTime lightMeetingStartDate, string lightMeetingId, ConferenceSystemType lightMeetingConfereceType, bool loadingVideoConference, bool ingoingVideoMeeting)
        {
            CurrentRoomMeeting = currentRoomMeeting;
            NextRoomMeeting = nextRoomMeeting;
            CurrentPersonalMeeting = currentPersonalMeeting;
            FirstLoadHasFinished = firstLoadHasFinished;
            IsLightMeetingStarted = isLightMeetingStarted;
            LightMeetingId = lightMeetingId;
            LightMeetingConfereceType = lightMeetingConfereceType;
            HealthCheckIsExpanded = healthCheckIsExpanded;
            LightMeetingStartDate = lightMeetingStartDate;
            LoadingVideoConference = loadingVideoConference;
            IngoingVideoMeeting = ingoingVideoMeeting;
        }

        /// <summary>
        /// Null means keep for each argument. The meeting parameters are nullable Option values, so
        /// passing an empty Option clears a meeting while leaving the argument out keeps it. The
        /// primary name wins over its alias: isLightMeetingStarted over lightMeetingStarted,
        /// lightMeetingStartDate over checkInDate. For example, With(nextRoomMeeting:
        /// Option.None&lt;MeetingState&gt;(), doNotUpdateScreenState: true) empties the next
        /// meeting, sets that flag and copies the rest.
        /// </summary>
        public ScreenState With(Option<MeetingState>? currentRoomMeeting = null, Option<MeetingState>? nextRoomMeeting = null, Option<MeetingState>? currentPersonalMeeting = null, bool? firstLoadHasFinished = null, bool? isLightMeetingStarted = null, bool? healthCheckIsExpanded = null, DateTime? lightMeetingStartDate = null, string lightMeetingId = null, ConferenceSystemType? lightMeetingConfereceType = null, bool? loadingVideoConference = null, bool? ingoingVideoMeeting = null,
            bool? lightMeetingStarted = null, DateTime? checkInDate = null, bool? eventMeetingHandledWhenStarted = null, bool? isQuickStartMeetingStarted = null, bool? showVideoConferenceJoinButton = null,
            bool? requestedStartPluginProcess = null, ConferenceSystemType? lastPluginName = null, bool? extendVideoconferenceBtnLoader = null, bool? doNotUpdateScreenState = null)
        {
            // lightMeetingStarted and checkInDate are the names some callers use for
            // isLightMeetingStarted and lightMeetingStartDate.
            return new ScreenState(
                currentRoomMeeting ?? CurrentRoomMeeting,
                nextRoomMeeting ?? NextRoomMeeting,
                currentPersonalMeeting ?? CurrentPersonalMeeting,
                firstLoadHasFinished ?? FirstLoadHasFinished,
                isLightMeetingStarted ?? lightMeetingStarted ?? IsLightMeetingStarted,
                healthCheckIsExpanded ?? HealthCheckIsExpanded,
                lightMeetingStartDate ?? checkInDate ?? LightMeetingStartDate,
                lightMeetingId ?? LightMeetingId,
                lightMeetingConfereceType ?? LightMeetingConfereceType,
                loadingVideoConference ?? LoadingVideoConference,
                ingoingVideoMeeting ?? IngoingVideoMeeting)
            {
                EventMeetingHandledWhenStarted = eventMeetingHandledWhenStarted ?? EventMeetingHandledWhenStarted,
                IsQuickStartMeetingStarted = isQuickStartMeetingStarted ?? IsQuickStartMeetingStarted,
                ShowVideoConferenceJoinButton = showVideoConferenceJoinButton ?? ShowVideoConferenceJoinButton,
                RequestedStartPluginProcess = requestedStartPluginProcess ?? RequestedStartPluginProcess,
                LastPluginName = lastPluginName ?? LastPluginName,
                ExtendVideoconferenceBtnLoader = extendVideoconferenceBtnLoader ?? ExtendVideoconferenceBtnLoader,
                DoNotUpdateScreenState = doNotUpdateScreenState ?? DoNotUpdateScreenState
            };
        }

        /// <summary>
        /// Prefers the current room meeting, then the current personal meeting, else null; unlike
        /// HasCurrentMeeting it ignores check-in, so it can return a meeting that has not checked
        /// in.
        /// </summary>
        public MeetingState GetCurrentMeeting()
        {
            return CurrentRoomMeeting.ValueOr(CurrentPersonalMeeting.ValueOr((MeetingState)null));
        }
    }
}
