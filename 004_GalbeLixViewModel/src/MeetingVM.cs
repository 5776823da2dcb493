/*
 * Turns one meeting state into display-ready values and commands for a meeting card. The
 * constructor copies the state's flags into reactive properties, formats the title, the time range
 * and the online meeting type, and wires the check-in, instant-start and delete commands to the
 * main command handler. Title formatting also sets TitleOrganizer and depends on the global
 * display mode read from DataProvider at construction, while the time texts use the culture
 * selected in LocalizationState.
 */
using System;

using ReactiveObject = ReactiveUI.ReactiveObject;
using GalbeLix.State;
using Reactive.Bindings;
using Galvitia.State;
using Galvitia.State.Enum;

using System.Reactive;
using Galvitia.Service;

using CP = GalbeLix.State.Enum.CalendarPresentationEnum;
using U = Galvitia.State.Enum;


namespace GalbeLix.ViewModel
{
    using Galvitia.Service.Helper;
    using Galvitia.Service.Interface;

    using GalbeLix.Service;
    using GalbeLix.ViewModel.SubViewModel;

    public class MeetingVM : ReactiveObject
    {
        public ReactiveProperty<LocalizationLanguageState> LanguageSelected { get; }

        public ReactiveProperty<MeetingState> RawState { get; }

        public ReactiveCommand StartInstantMeeting { get; } = new ReactiveCommand();
        public ReactiveCommand CheckinMeeting { get; } = new ReactiveCommand();
        public ReactiveCommand AskDelete { get; } = new ReactiveCommand();

        public ReactiveProperty<string> Title { get; }
        /// <summary>
        /// Set as a side effect of GetTitle during construction; it stays empty unless the display
        /// mode is OrganizerAndSubject.
        /// </summary>
        public string TitleOrganizer { get; set; }

        public AttendeeVM Host { get; }
        public ReactiveProperty<string> ReadableTimeSlot { get; }
        public ReactiveProperty<string> InstantMeetingTimeSlot { get; }
        public ReactiveProperty<string> AV { get; }
        public ReactiveProperty<bool> IsFakeMeeting { get; }
        public ReactiveProperty<bool> IsInstantMeeting { get; }
        public ReactiveProperty<bool> IsFakeFromInstantPersonal { get; }
        public ReactiveProperty<bool> HasMeetingUrl { get; }
        public ReactiveProperty<bool> CanDelete { get; }
        public ReactiveProperty<bool> CanJoinRoom { get; }
        public ReactiveProperty<bool> IsRoomCard { get; }

        public ReactiveProperty<bool> HasWhiteBoard { get; }

        public ReactiveProperty<U.AppointmentType> AppointmentType { get; }

        public string ProductVersion => VersionPropertiesDefinition.Instance.Version.ToString();

        /// <summary>
        /// Parameters are snapshots; a new state needs a new MeetingVM.
        /// </summary>
        public MeetingVM(MeetingState meetingState, LocalizationLanguageState language, ConferenceSystemType defaultAllowedConferenceType, IMainCommandHandler mainCommandHandler)
        {
            IsRoomCard = new ReactiveProperty<bool>(meetingState.AppointmentType == U.AppointmentType.Room);
            LanguageSelected = new ReactiveProperty<LocalizationLanguageState>(language);
            RawState = new ReactiveProperty<MeetingState>(meetingState);

            // GetTitle is what fills TitleOrganizer, so that value exists only once this line has
            // run.
            Title = new ReactiveProperty<string>(GetTitle(meetingState));
            Host = new AttendeeVM(meetingState.Host);

            ReadableTimeSlot = new ReactiveProperty<string>(ExtractTimeslot(meetingState));
            InstantMeetingTimeSlot = new ReactiveProperty<string>(ExtractInstantMeetingTimeslot(meetingState));
            // Exposed as the enum member's name, so bindings compare against text rather than the
            // enum value.
            AV = new ReactiveProperty<string>(ExtractOnlineMeetingType(defaultAllowedConferenceType, meetingState).ToString());

            IsFakeMeeting = new ReactiveProperty<bool>(meetingState.IsFakeMeeting);
            IsFakeFromInstantPersonal = new ReactiveProperty<bool>(meetingState.IsFakeFromInstantPersonal);
            IsInstantMeeting = new ReactiveProperty<bool>(meetingState.IsInstantMeeting);

            CheckinMeeting.Subscribe(
                () =>
                {
                    // The commands read RawState.Value when they execute, so they act on whatever
                    // state that property holds at that moment, not necessarily the constructor
                    // argument.
                    mainCommandHandler.CheckIn(RawState.Value);
                });
            StartInstantMeeting.Subscribe(() =>
            {
                // Unlike the other two commands, this one passes no meeting state to the handler.
                mainCommandHandler.StartLightCurrentMeeting(false);
            });

            AskDelete.Subscribe(() =>
            {
                mainCommandHandler.AskDeleteMeeting(RawState.Value);
            });

            CanDelete = new ReactiveProperty<bool>(meetingState.CanDelete);
            CanJoinRoom = new ReactiveProperty<bool>(meetingState.CanJoinRoom);
            HasWhiteBoard = new ReactiveProperty<bool>(meetingState.HasWhiteBoard);

            AppointmentType = new ReactiveProperty<U.AppointmentType>(meetingState.AppointmentType);

            // A blank or whitespace-only URL counts as having no URL.
            HasMeetingUrl = new ReactiveProperty<bool>(!string.IsNullOrWhiteSpace(meetingState.OnlineMeetingUrl));
        }

        /// <summary>
        /// OrganizerAndSubject shows the subject as the title and puts the host name, or the
        /// localized word for meeting, on the organizer line. Full shows only the subject, and
        /// OrganizerOnly puts the host name in the title. Any other mode hides both behind the
        /// localized generic label.
        /// </summary>
        private string GetTitle(MeetingState meetingState)
        {
            switch (DataProvider.DisplayMeetingInfo)
            {
                case CP.OrganizerAndSubject:
                    {
                        TitleOrganizer = !string.IsNullOrWhiteSpace(meetingState.Host?.Name)
                                             ? meetingState.Host.Name
                                             : LocalizationHelper.GetLocalization("Meeting");
                        return meetingState.Title;
                    }

                case CP.Full:
                    {
                        TitleOrganizer = string.Empty;
                        return meetingState.Title;
                    }

                case CP.OrganizerOnly:
                    {
                        TitleOrganizer = string.Empty;
                        // This is null when there is no host or the host has no name, because no
                        // fallback is applied in this branch.
                        return meetingState.Host?.Name;
                    }

                default:
                    {
                        TitleOrganizer = string.Empty;
                        return LocalizationHelper.GetLocalization("Meeting");
                    }
            }
        }

        /// <summary>
        /// Spans over 20 hours count as all day. For example, 08:00 to 08:00 the next day is 24
        /// hours and gives the literal, unlocalized "All day". A slot from 09:00 to 17:00 gives a
        /// short-time range such as 9:00 AM - 5:00 PM in an en-US culture.
        /// </summary>
        private string ExtractTimeslot(MeetingState meetingState)
        {
            if ((meetingState.TimeSlot.EndDate - meetingState.TimeSlot.StartDate).TotalHours > 20)
            {
                return "All day";
            }

            return meetingState.TimeSlot.StartDate.ToString("t", LocalizationState.SelectedCulture) + " - "
                   + meetingState.TimeSlot.EndDate.ToString("t", LocalizationState.SelectedCulture);
        }

        /// <summary>
        /// The start time is ignored; the slot is always phrased as free until the end time.
        /// </summary>
        private string ExtractInstantMeetingTimeslot(MeetingState meetingState)
        {
            return LocalizationHelper.GetLocalization("ThisRoomIsFreeUntil") + " "
                   + meetingState.TimeSlot.EndDate.ToString("t", LocalizationState.SelectedCulture);
        }

        /// <summary>
        /// In a standalone calendar, every non-personal appointment uses the default. Otherwise the
        /// meeting's own type wins unless it is None, in which case the default is used. Example: a
        /// standalone Room appointment with any type set still returns the default.
        /// </summary>
        private ConferenceSystemType ExtractOnlineMeetingType(ConferenceSystemType defaultAv, MeetingState currentMeetingOption)
        {
            if (DataProvider.IsStandaloneCalendar && currentMeetingOption.AppointmentType != U.AppointmentType.Personal)
            {
                return defaultAv;
            }

            if (currentMeetingOption.OnlineMeetingType != ConferenceSystemType.None)
            {
                return currentMeetingOption.OnlineMeetingType;
            }

            return defaultAv;
        }
    }
}
