/*
 * Launches video conferences and checks in meetings, pushing each state change through the shared
 * state stream. LaunchVideoMeeting writes the chosen conference system, URL and participants both
 * into the current meeting and into a local meeting copy, flags a plugin start, then calls
 * LaunchVideoConference, whose callback raises VideoMeetingLaunched. ForceCheckin checks in
 * through the shared or the room calendar handler depending on recurrence, then opens the
 * whiteboard. When configured, it also starts the conference once. GetAvailableEndDate shortens an
 * end time so it stops before the next room meeting.
 */
using Google.Apis.Calendar.v3.Data;
using Newtonsoft.Json;
using Optional;
using Galvitia.Service;
using Galvitia.Service.Data;
using Galvitia.Service.Interface;
using Galvitia.State;
using Galvitia.State.Data;
using Galvitia.State.Enum;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using GalbeLix.Actor.Interface;
using GalbeLix.Service;
using GalbeLix.State;
using GalbeLix.State.SubState;

namespace GalbeLix.Actor
{
    public partial class MainActor : IMainCommandHandler
    {
        private void LaunchVideoMeeting(IEnumerable<ConferenceApplicationState> apps, ConferenceSystemType selectedVc, string meetingUrl = null)
        {
            // Select is deferred LINQ, so each Any() call and the launched-meeting data enumerate
            // the participant list again instead of a fixed snapshot.
            var attendees = StateStream.Value.MeetingParticipants.Select(p => new AttendeeState(p.Id, p.DisplayName, p.Email));

            // A blank URL or an empty attendee list leaves the existing values in place, while the
            // conference type is always overwritten.
            UpdateCurrentMeeting(current =>
            {
                if (!string.IsNullOrWhiteSpace(meetingUrl))
                    current = current.With(onlineMeetingUrl: meetingUrl);

                if(attendees.Any())
                    current = current.With(attendees: attendees);

                current = current.With(onlineMeetingType: selectedVc);

                return current;
            });

            var personalMeeting = StateStream.Value.ScreenState.CurrentPersonalMeeting;
            var roomMeeting = StateStream.Value.ScreenState.CurrentRoomMeeting;
            // Falls back from the personal meeting to the room meeting, then to a new meeting
            // keyed by LightMeetingId. The same edits are applied again because this local copy,
            // not the updated current meeting, is what LaunchVideoConference receives.
            var meeting = personalMeeting.ValueOr(roomMeeting.ValueOr(new MeetingState(
                id: _stateStream.Value.ScreenState.LightMeetingId,
                reservationInstantString: VersionPropertiesDefinition.Instance.ReservationInstantString,
                instantMeetingString: VersionPropertiesDefinition.Instance.InstantMeetingString,
                freeRoomDelay: DataProvider.FreeRoomDelay)));

            if (!string.IsNullOrWhiteSpace(meetingUrl))
                meeting = meeting.With(onlineMeetingUrl: meetingUrl);

            if (attendees.Any())
                meeting = meeting.With(attendees: attendees);

            meeting = meeting.With(onlineMeetingType: selectedVc);

            _stateStream.OnNext(UpdateScreenState(_stateStream.Value, s => s.With(requestedStartPluginProcess: true, lastPluginName: selectedVc)));

            // When the callback gives a null id or URL, the meeting's own id or online URL is
            // reported instead.
            LaunchVideoConference(apps, meeting, (id, url) =>
            {
                VideoMeetingLaunched(this, new LaunchedMeetingData()
                {
                    Id = id ?? meeting.Id,
                    Url = url ?? meeting.OnlineMeetingUrl,
                    ConferenceSystem = selectedVc,
                    Attendees = attendees,
                    Ingoing = _stateStream.Value.ScreenState.IngoingVideoMeeting
                });
            });
        }

        private void ForceCheckin(MeetingState meeting)
        {
            // Started without awaiting, so the start-light message does not delay the check-in
            // below.
            Task.Run(() => SendOccupationMessage(deviceSn: DataProvider.CheckInStartLightWithServerMessageDeviceSn, messageResId: "messageCheckInStartLight"));

            if(meeting.AppointmentType == AppointmentType.RecurringAppointment)
            {
                var availableEndDate = GetAvailableEndDate(requestedEndDate: meeting.TimeSlot.EndDate);
                // Example: a meeting scheduled 10:00–11:00 with the next room meeting at 10:30
                // gets an end of 10:29. Because that differs from 11:00, the check-in starts now
                // rather than at 10:00.
                var startDate = availableEndDate == meeting.TimeSlot.EndDate ? meeting.TimeSlot.StartDate : DateTime.Now;
                _sharedCalendarCommandHandler.CheckIn(meeting: meeting, startDate: startDate, endDate: availableEndDate);

                Task.Run(async () =>
                {
                    // Adds the device's own calendar account to the host's event, waits
                    // WaitingTimeAfterCheckIn, then sends the end-light message. These steps run
                    // in order on a background task.
                    await DataProvider.Shared.CalendarProvider.AddParticipantToEventAsync(calendarName: meeting.Host.Email, appointmentId: meeting.Id, data: new EventAttendee()
                    {
                        Email = DataProvider.Shared.CalendarProvider.EmailAddress,
                        Self = true
                    });
                    await Task.Delay(DataProvider.WaitingTimeAfterCheckIn);
                    await SendOccupationMessage(deviceSn: DataProvider.CheckInEndLightWithServerMessageDeviceSn, messageResId: "messageCheckInEndLight");
                });
            }
            else
            {
                _roomCalendarCommandHandler.CheckIn(meeting);
            }

            // A meeting that has a whiteboard joins its shared server session with the meeting's
            // PINs. Otherwise a whiteboard meeting is started or created from the title alone.
            if (meeting.HasWhiteBoard)
                _whiteboardInteractionService.OpenServerConnection(meeting.Title, meeting.AuthorizationServerUrl, meeting.WhiteboardSharedMeetingId, meeting.Pin, meeting.ModeratorPin, StateStream.Value.VideoMeetingLaunched, DataProvider.ScreenDefinitions);
            else
                _whiteboardInteractionService.StartOrCreateMeeting(meeting.Title, StateStream.Value.VideoMeetingLaunched, DataProvider.ScreenDefinitions);

            if (DataProvider.StartVcAfterJoin && !_stateStream.Value.StartVcAfterJoinRequested)
            {
                // Set before any launch, even when the meeting has no conference type, so later
                // check-ins under the same state do not start the conference again.
                _stateStream.OnNext(_stateStream.Value.With(startVcAfterJoinRequested: true));
                if (meeting.OnlineMeetingType != ConferenceSystemType.None)
                {
                    _stateStream.OnNext(UpdateScreenState(_stateStream.Value, s => s.With(requestedStartPluginProcess: true)));
                    LaunchVideoConference(_stateStream.Value.ConferenceSystemState.Applications, meeting, (id, url) => 
                    {
                        VideoMeetingLaunched(this, new LaunchedMeetingData()
                        {
                            Id = id ?? meeting.Id,
                            Url = url ?? meeting.OnlineMeetingUrl,
                            ConferenceSystem = meeting.OnlineMeetingType,
                            Attendees = meeting.Attendees,
                            Ingoing = _stateStream.Value.ScreenState.IngoingVideoMeeting
                        });
                    });
                }
            }
        }

        private DateTime GetAvailableEndDate(DateTime requestedEndDate)
        {
            // With no upcoming room meeting, the requested end is returned unchanged.
            var roomMeetingState = _stateStream.Value.ScreenState.NextRoomMeeting.ValueOr((MeetingState)null);
            if(roomMeetingState != null)
            {
                var nextMeetingTime = roomMeetingState.TimeSlot.StartDate;
                // Because the comparison uses <=, a next meeting at exactly 11:00 against a
                // requested 11:00 still gives 10:59. A next meeting at 11:30 leaves 11:00 as it
                // is.
                requestedEndDate = nextMeetingTime <= requestedEndDate ? nextMeetingTime.AddMinutes(-1) : requestedEndDate;
            }

            return requestedEndDate;
        }
    }
}
