/*
 * Gateway for calendar and video-conference back ends. Refresh and Clean methods store or clear
 * credentials for Office, Google, Exchange and the RMS server, and ExtractMeetings reads one
 * room's appointments asynchronously. Each conference system (Teams, Zoom, Webex, Google Meet)
 * repeats one pattern: a Setup method hands in its manager, a search returns participant matches,
 * and a create call makes an instant meeting. Teams then takes added participants, while the other
 * systems take an end call. Creation results come back through callbacks rather than return
 * values.
 */
using Galvitia.Google;
using Galvitia.Microsoft;
using Galvitia.Service.Data;
using Galvitia.State.Data;
using Galvitia.VC.Webex;
using Galvitia.VC.Webex.Data;
using Galvitia.VC.Zoom;
using Galvitia.VC.Zoom.Data;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Galvitia.Service.Interface
{
    public interface ICalendarSharingService
    {
        void RefreshOfficeToken(string authToken);
        void CleanOfficeToken();

        void RefreshGoogleToken(string userToken);
        void RefreshGoogleCalendarId(string id);
        void CleanGoogleToken();

        void RefreshExchangeData(MobileExchangeData exchangeData);
        void CleanExchangeData();

        /// <summary>
        /// With no token passed, the default token cannot be cancelled, so the read runs to
        /// completion.
        /// </summary>
        Task<IEnumerable<RoomAppointment>> ExtractMeetings(string roomName, string roomEmail, CancellationToken cancelToken = default(CancellationToken));

        void RefreshRmsToken(string token);

        void SetupTeamsManager(MicrosoftManager teamsManager);
        List<SearchUserData> SearchTeamsParticipant(string search);
        /// <summary>
        /// Teams participants are passed as ids, while Webex and Google Meet take email addresses.
        /// </summary>
        void CreateTeamsInstantMeeting(DateTime startDate, DateTime endDate, string subject, List<string> participantsId, Action<string, string> callback);
        void AddTeamsParticipants(List<State.AttendeeState> participants, string meetingId, Action<bool> callback);

        void SetupZoomManager(ZoomManager zoomManager);
        List<SearchUserData> SearchZoomParticipant(string search);
        /// <summary>
        /// Zoom reports a long meeting id, which EndZoomMeeting takes back. Webex and Google Meet
        /// end meetings by string id.
        /// </summary>
        void CreateZoomInstantMeeting(string subject, int durationInMinutes, List<string> participantsId, Action<string, long> callback);
        void EndZoomMeeting(long meetingId);

        void SetupWebexManager(WebexManager webexManager);
        List<SearchUserData> SearchWebexParticipant(string search);
        /// <summary>
        /// Webex hands the whole Meeting object to the callback instead of two strings.
        /// </summary>
        void CreateWebexInstantMeeting(string subject, DateTime startDate, DateTime endDate, List<string> participantsEmail, Action<Galvitia.VC.Webex.Data.Meeting> callback);
        void EndWebexMeeting(string meetingId);

        /// <summary>
        /// Google Meet needs a calendar id both at setup and again when ending a meeting.
        /// </summary>
        void SetupGoogleMeetManager(GoogleManager meetManager, string calendarId);
        List<SearchUserData> SearchGoogleMeetParticipant(string search);
        /// <summary>
        /// Besides subject, times and emails, this also takes an existing event id and the
        /// organizer's name and email.
        /// </summary>
        void CreateGoogleMeetInstantMeeting(string subject, DateTime startDate, DateTime endDate, List<string> participantsEmail, string googleEventId, string organizerName, string organizerEmail, Action<string, string> callback);
        void EndGoogleMeetMeeting(string meetingId, string calendarId);
    }
}
