/*
 * Holds the room screen's state as one immutable snapshot: room title, room and personal meeting
 * lists, participants, the ScreenState, localization, configuration values, application and
 * conference substates, storage connection flags and meeting flags. No instance is edited after it
 * is built; each With call makes a new MainState, taking every argument that is not null and
 * copying the rest. The seven private-set properties are not constructor parameters, so both With
 * overloads carry them over through an object initializer. Old and new snapshots share the same
 * collection and substate references.
 */
using System;
using System.Collections.Generic;
using Optional;
using Galvitia.Service.Data;
using Galvitia.State;
using Galvitia.State.Data;
using GalbeLix.State.SubState;

namespace GalbeLix.State
{
    public class MainState
    {
        public string RoomTitle { get; }

        /// <summary>
        /// Stored as given; With hands the same enumerable to the next snapshot, so a lazy sequence
        /// is evaluated again each time it is enumerated.
        /// </summary>
        public IEnumerable<MeetingState> Meetings { get; }

        public IEnumerable<MeetingState> PersonalMeetings { get; }

        public IEnumerable<SearchUserData> MeetingParticipants { get; }

        public ScreenState ScreenState { get; }

        public LocalizationState LocalizationState { get; }

        public ImmutableDictionary<string, string> ConfigurationValues { get; }

        public ApplicationManagerState ApplicationManagerState { get; }

        public ConferenceSystemState ConferenceSystemState { get; }

        public bool DropBoxIsConnected { get; }

        public bool GoogleDriveIsConnected { get; }

        public bool OneDriveIsConnected { get; }

        public bool StartVcAfterJoinRequested { get; }

        public bool VideoMeetingLaunched { get; }

        public bool PassiveMonitorUsage { get; }

        /// <summary>
        /// Set only through the With object initializer; a MainState built by the constructor alone
        /// starts with this and JoinMeetNow false and the five state and event properties after
        /// them null.
        /// </summary>
        public bool IsCollocatedLightMeeting { get; private set; }

        public bool JoinMeetNow { get; private set; }

        // The other actors' states the room screen reads beside the main actor's; the composition
        // sets them on each main state. The events stay null until the first one.
        public SharedCalendarState SharedCalendarState { get; private set; }

        public WhiteboardPipeState WhiteboardPipeState { get; private set; }

        public WhiteboardEventState WhiteboardState { get; private set; }

        public WindowsManagementState WindowsManagementState { get; private set; }

        /// <summary>
        /// Holds the last countdown event passed to With; since null means keep, it stays set until
        /// a new event replaces it.
        /// </summary>
        public EventArgs ExtendCurrentMeetingCountdownEvent { get; private set; }

        /// <summary>
        /// Takes fifteen values in this order; the private-set properties are left at their
        /// defaults, so callers that need them call With on the result.
        /// </summary>
        public MainState(string roomTitle, IEnumerable<MeetingState> meetings, IEnumerable<MeetingState> personalMeetings, IEnumerable<SearchUserData> meetingParticipants, ScreenState screenState, LocalizationState localizationState, ImmutableDictionary<string, string> configurationValues, ApplicationManagerState applicationManagerState, ConferenceSystemState conferenceSystemState, bool dropBoxIsConnected, bool googleDriveIsConnected, bool oneDriveIsConnected, bool startVcAfterJoinRequested, bool videoMeetingLaunched, bool passiveMonitorUsage)
        {
            RoomTitle = roomTitle;
            Meetings = meetings;
            PersonalMeetings = personalMeetings;
            MeetingParticipants = meetingParticipants;
            ScreenState = screenState;
            LocalizationState = localizationState;
            ConfigurationValues = configurationValues;
            ApplicationManagerState = applicationManagerState;
            ConferenceSystemState = conferenceSystemState;
            DropBoxIsConnected = dropBoxIsConnected;
            GoogleDriveIsConnected = googleDriveIsConnected;
            OneDriveIsConnected = oneDriveIsConnected;
            StartVcAfterJoinRequested = startVcAfterJoinRequested;
            VideoMeetingLaunched = videoMeetingLaunched;
            PassiveMonitorUsage = passiveMonitorUsage;
        }

        /// <summary>
        /// Every parameter defaults to null, meaning keep the current value; a bool? can still be
        /// set to false, but a reference property cannot be cleared to null this way. When both
        /// names of an aliased value are given, the first one wins: meetingParticipants over
        /// searchUserData, configurationValues over configValues, videoMeetingLaunched over
        /// launchedVideoMeeting. For example, With(oneDriveIsConnected: false, joinMeetNow: true)
        /// returns a copy with only those two values changed.
        /// </summary>
        public MainState With(string roomTitle = null, IEnumerable<MeetingState> meetings = null, IEnumerable<MeetingState> personalMeetings = null, IEnumerable<SearchUserData> meetingParticipants = null, ScreenState screenState = null, LocalizationState localizationState = null, ImmutableDictionary<string, string> configurationValues = null, ApplicationManagerState applicationManagerState = null, ConferenceSystemState conferenceSystemState = null, bool? dropBoxIsConnected = null, bool? googleDriveIsConnected = null, bool? oneDriveIsConnected = null, bool? startVcAfterJoinRequested = null, bool? videoMeetingLaunched = null, bool? passiveMonitorUsage = null,
            ImmutableDictionary<string, string> configValues = null, IEnumerable<SearchUserData> searchUserData = null, bool? launchedVideoMeeting = null, bool? isCollocatedLightMeeting = null, bool? joinMeetNow = null,
            SharedCalendarState sharedCalendarState = null, WhiteboardPipeState whiteboardPipeState = null, WhiteboardEventState whiteboardState = null, WindowsManagementState windowsManagementState = null, EventArgs extendCurrentMeetingCountdownEvent = null)
        {
            // configValues, searchUserData and launchedVideoMeeting are the names some callers use
            // for configurationValues, meetingParticipants and videoMeetingLaunched.
            return new MainState(
                roomTitle ?? RoomTitle,
                meetings ?? Meetings,
                personalMeetings ?? PersonalMeetings,
                meetingParticipants ?? searchUserData ?? MeetingParticipants,
                screenState ?? ScreenState,
                localizationState ?? LocalizationState,
                configurationValues ?? configValues ?? ConfigurationValues,
                applicationManagerState ?? ApplicationManagerState,
                conferenceSystemState ?? ConferenceSystemState,
                dropBoxIsConnected ?? DropBoxIsConnected,
                googleDriveIsConnected ?? GoogleDriveIsConnected,
                oneDriveIsConnected ?? OneDriveIsConnected,
                startVcAfterJoinRequested ?? StartVcAfterJoinRequested,
                videoMeetingLaunched ?? launchedVideoMeeting ?? VideoMeetingLaunched,
                passiveMonitorUsage ?? PassiveMonitorUsage)
            {
                IsCollocatedLightMeeting = isCollocatedLightMeeting ?? IsCollocatedLightMeeting,
                JoinMeetNow = joinMeetNow ?? JoinMeetNow,
                SharedCalendarState = sharedCalendarState ?? SharedCalendarState,
                WhiteboardPipeState = whiteboardPipeState ?? WhiteboardPipeState,
                WhiteboardState = whiteboardState ?? WhiteboardState,
                WindowsManagementState = windowsManagementState ?? WindowsManagementState,
                ExtendCurrentMeetingCountdownEvent = extendCurrentMeetingCountdownEvent ?? ExtendCurrentMeetingCountdownEvent
            };
        }

        /// <summary>
        /// Replaces ScreenState with the function's result on the current ScreenState and copies
        /// every other value, private-set ones included, e.g. With(s =&gt;
        /// s.With(healthCheckIsExpanded: true)). A null function throws NullReferenceException when
        /// invoked.
        /// </summary>
        public MainState With(Func<ScreenState, ScreenState> screenState)
        {
            return new MainState(RoomTitle, Meetings, PersonalMeetings, MeetingParticipants, screenState(ScreenState), LocalizationState, ConfigurationValues, ApplicationManagerState, ConferenceSystemState, DropBoxIsConnected, GoogleDriveIsConnected, OneDriveIsConnected, StartVcAfterJoinRequested, VideoMeetingLaunched, PassiveMonitorUsage)
            {
                IsCollocatedLightMeeting = IsCollocatedLightMeeting,
                JoinMeetNow = JoinMeetNow,
                SharedCalendarState = SharedCalendarState,
                WhiteboardPipeState = WhiteboardPipeState,
                WhiteboardState = WhiteboardState,
                WindowsManagementState = WindowsManagementState,
                ExtendCurrentMeetingCountdownEvent = ExtendCurrentMeetingCountdownEvent
            };
        }
    }
}
