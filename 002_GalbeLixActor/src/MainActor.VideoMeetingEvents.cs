/*
 * Handles the start and end of video meetings and the ending of the current local or online
 * meeting, feeding each change into the shared screen state through UpdateVideoMeetingLaunched and
 * UpdateScreenState. An incoming launch first tears down any running meeting and blocks until
 * _ingoingVideoMeetingLocked is cleared, then starts a light meeting before recording the launch.
 * Ending a local meeting clears its state and reports statistics in the background, while ending
 * an online meeting routes termination to the room or shared calendar handler.
 */
using Optional.Collections;
using Galvitia.Service;
using Galvitia.Service.Data;
using Galvitia.Service.Helper;
using Galvitia.Service.Interface;
using Galvitia.State;
using Galvitia.State.Data;
using Galvitia.State.Enum;
using Galvitia.Microsoft;
using Galvitia.Google;
using Galvitia.VC.Webex;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using GalbeLix.Actor.Interface;
using GalbeLix.Service;
using GalbeLix.State;
using AppointmentType = Galvitia.State.Enum.AppointmentType;

namespace GalbeLix.Actor
{
public partial class MainActor : IMainCommandHandler
{
    private void IngoingVideoMeetingLaunched(object sender, LaunchedMeetingData e)
    {
      // Set before the teardown so the close caused by TerminateCurrentMeeting can be told apart
      // for this conference system, and reset to NONE once the wait ends.
      _ignoreCloseIncomingVideoMeetingType = e.ConferenceSystem.Value;
      if (StateStream.Value.ScreenState.HasCurrentMeeting || StateStream.Value.ScreenState.IsLightMeetingStarted)
      {
        _ingoingVideoMeetingLocked = true;
        TerminateCurrentMeeting(true);
        // Blocks the calling thread, polling every 100 ms, until _ingoingVideoMeetingLocked is set
        // back to false; if it never is, this loop never returns.
        while (_ingoingVideoMeetingLocked)
          Thread.Sleep(100);
      }
      _ignoreCloseIncomingVideoMeetingType = ConferenceSystemType.NONE;
      StartLightCurrentMeeting(false);
      VideoMeetingLaunched(sender, e);
    }
    private void VideoMeetingLaunched(object sender, LaunchedMeetingData e)
    {
      // Each missing field falls back to the stored meet-now value, and missing attendees become
      // an empty sequence.
      var id = e.Id ?? _meetNowId;
      var url = e.Url ?? _meetNowUrl;
      var conferenceSystem = e.ConferenceSystem ?? _meetNowAv;
      var attendees = e.Attendees ?? Enumerable.Empty<AttendeeState>();
      var ingoing = e.Ingoing;
      UpdateVideoMeetingLaunched(id, url, conferenceSystem, attendees, true, ingoing);
    }
    private void VideoMeetingClosed(object sender, EventArgs e)
    {
      UpdateVideoMeetingLaunched(string.Empty, string.Empty, ConferenceSystemType.NONE, Enumerable.Empty<AttendeeState>(), false, false);
    }

    private void EndLocalCurrentMeeting()
    {
      // Id and start date are read before the screen state is replaced below.
      var localMeetingId = _stateStream.Value.ScreenState.LightMeetingId;
      var localMeetingStartDateAsLocal = _stateStream.Value.ScreenState.LightMeetingStartDate;
      // The stored start is local time, so it gets the local UTC offset in effect on that date,
      // e.g. 09:00 in a UTC+2 zone becomes 09:00+02:00.
      var lightMeetingStartDateOffset = new DateTimeOffset(localMeetingStartDateAsLocal, TimeZoneInfo.Local.GetUtcOffset(localMeetingStartDateAsLocal));

      _stateStream.OnNext(UpdateScreenState(_stateStream.Value, s => s.With(
        isLightMeetingStarted: false,
        lightMeetingConfereceType: ConferenceSystemType.NONE)));

      CloseProcessLaunchedInSession();

      VideoMeetingClosed(null, null);

      // Fire-and-forget: the statistics send is not awaited, so this method returns before it
      // completes; people counts are zero when people counting is disabled.
      Task.Run(async () => await PipeWorkerService.Default.TrySendAsync(new PipeKeyMessage("StatsMeetingEnded", new
      {
        Id = localMeetingId,
        EndDateTime = DateTimeOffset.Now,
        StartDateTime = lightMeetingStartDateOffset,
        CreateDateTime = lightMeetingStartDateOffset,
        Source = VersionPropertiesDefinition.Instance.ReservationInstantString,
        People = 0,
        MinPeopleCount = DataProvider.PeopleCountEnabled ? PeopleCountHelper.Instance.MinimumCount : 0,
        MaxPeopleCount = DataProvider.PeopleCountEnabled ? PeopleCountHelper.Instance.MaximumCount : 0,
        AvgPeopleCount = DataProvider.PeopleCountEnabled ? PeopleCountHelper.Instance.AverageCount : 0.0,
        MaxPeopleCapacity = DataProvider.PeopleCountRoomCapacity
      })));
    }

    private void EndOnlineCurrentMeeting(bool? removeFromCalendar)
    {
      var currentMeeting = StateStream.Value.ScreenState.GetCurrentMeeting();
      if (currentMeeting == null) return;

      // With no explicit choice, the meeting is removed from the calendar only when its schedule
      // type is Creator.
      var removeMeetingFromCalendar = removeFromCalendar ?? currentMeeting.ScheduleType == AppointmentScheduleType.Creator;

      switch (currentMeeting.AppointmentType)
      {
          case AppointmentType.Room:
              _roomCalendarCommandHandler.TerminateMeeting(currentMeeting, true, removeMeetingFromCalendar);
            break;
          case AppointmentType.Shared:
              _sharedCalendarCommandHandler.TerminateMeeting(currentMeeting);

              // A shared meeting may have a room meeting created from a personal one; that room
              // meeting is also terminated, and its tracked id is cleared whether or not it was
              // found.
              var originalMeeting = StateStream.Value.Meetings.FirstOrDefault(m =>
                  m.Id == _instantMeetingIdFromPersonal);
              if (originalMeeting != null)
                  _roomCalendarCommandHandler.TerminateMeeting(originalMeeting, false, true);

                _instantMeetingIdFromPersonal = string.Empty;

            break;
      }
    }

    private void AddParticipantsAndSendMail(List<AttendeeState> attendees)
    {
      if (!attendees.Any()) return;

      MeetingState meeting = null;
        // The callback captures the meeting as it was before the new attendees were added; meeting
        // stays null if the callback never runs, and then no mail is sent.
        UpdateCurrentMeeting(current =>
        {
            meeting = current;

            var meetingAttendees = current.Attendees.ToList();
            meetingAttendees.AddRange(attendees);

            return current.With(attendees: meetingAttendees,
                scheduleType: AppointmentScheduleType.Attendee);
        });

        if (meeting != null)
            _roomCalendarCommandHandler.SendVideoConferenceMail(
                meeting.Title, 
                meeting.Id,
                meeting.OnlineMeetingUrl,
                meeting.OnlineMeetingType,
                attendees.Select(a => a.Email).ToList(), meeting.TimeSlot.StartDateOffset, meeting.TimeSlot.EndDateOffset,
                false);
    }
  }
}
