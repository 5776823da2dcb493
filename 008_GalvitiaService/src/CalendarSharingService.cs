using Galvitia.Core;
using Galvitia.Google;
using Galvitia.Microsoft;
using Galvitia.Service.Data;
using Galvitia.Service.Interface;
using Galvitia.State;
using Galvitia.State.Data;
using Galvitia.Google;
using Galvitia.VC.Webex;
using Galvitia.VC.Webex.Data;
using Galvitia.VC.Zoom;
using Galvitia.VC.Zoom.Data;
using Google;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Graph;
using System.IO;
using Galvitia.Service.Helper;
using User = Galvitia.VC.Zoom.Data.User;

namespace Galvitia.Service
{
    /// <summary>
    /// Gathers today's meetings from the personal Office 365, Google and Exchange calendars.
    /// Searches participants and starts or ends instant Teams, Zoom, Webex and Google Meet
    /// meetings. Each provider is skipped while its token, data or manager is unset.
    /// </summary>
    public class CalendarSharingService : ICalendarSharingService
    {
        private MobileExchangeData _exchangeData;
        private readonly List<AvCustomPattern> _avCustomPatterns;
        private readonly MicrosoftManager _profileOfficeCalendarManager;
        private readonly GoogleManager _profileGoogleCalendarManager;
        private ZoomManager _zoomManager;
        private WebexManager _webexManager;
        private MicrosoftManager _teamsManager;
        private GoogleManager _googleMeetManager;
        private string _officeAuthToken = string.Empty;
        private string _googleUserToken = string.Empty;
        private string _googleCalendarId = string.Empty;
        private string _googleMeetCalendarId;
        private string _rmsToken = string.Empty;

        public CalendarSharingService(List<AvCustomPattern> avCustomPatterns)
        {
            _avCustomPatterns = avCustomPatterns;
            _profileOfficeCalendarManager = new MicrosoftManager(
                Path.Combine(ConstantData.CacheFolder, "MicrosoftCalendar.Personal"), 8040,
                "YOUR_MICROSOFT_CLIENT_ID", "YOUR_MICROSOFT_CLIENT_SECRET", "common",
                "http://localhost:8040/microsoft_oauth",
                LocalizationHelper.GetLocalizationState(),
                "graph.microsoft.com", "login.microsoftonline.com");
            _profileGoogleCalendarManager = new GoogleManager(
                Path.Combine(ConstantData.CacheFolder, "GoogleCalendar.Personal"), 8040,
                "YOUR_GOOGLE_CLIENT_ID",
                "YOUR_GOOGLE_CLIENT_SECRET", "http://localhost:8040/google_oauth",
                LocalizationHelper.GetLocalizationState());
        }

        #region Personal Calendar

        public void RefreshOfficeToken(string token)
        {
            _officeAuthToken = token;
        }

        public void CleanOfficeToken()
        {
            _officeAuthToken = string.Empty;
        }

        public void RefreshGoogleToken(string userToken)
        {
            _googleUserToken = userToken;
        }

        public void RefreshGoogleCalendarId(string id)
        {
            _googleCalendarId = id;
        }

        /// <summary>
        /// The calendar id is cleared together with the token because Google reading needs both.
        /// </summary>
        public void CleanGoogleToken()
        {
            _googleUserToken = string.Empty;
            _googleCalendarId = string.Empty;
        }

        public void RefreshRmsToken(string token)
        {
            _rmsToken = token;
        }

        public void RefreshExchangeData(MobileExchangeData exchangeData)
        {
            _exchangeData = exchangeData;
        }

        public void CleanExchangeData()
        {
            _exchangeData = null;
        }

        /// <summary>
        /// The window runs from local midnight to 23:59 today. Any failure ends gathering for the
        /// remaining sources, so meetings fetched before the exception are kept and the later
        /// sources are skipped.
        /// </summary>
        public async Task<IEnumerable<RoomAppointment>> ExtractMeetings(string roomName, string roomEmail, CancellationToken cancelToken = default)
        {
            var appointments = new List<RoomAppointment>();
            try
            {
                // Office calendar
                if (!string.IsNullOrWhiteSpace(_officeAuthToken))
                {
                    using (var serviceManager = new RmsManagerService(_avCustomPatterns, false))
                        appointments
                            .AddRange(await serviceManager.GetPersonalAppointmentsAsync(_profileOfficeCalendarManager, DateTime.Now.Date, DateTime.Now.Date.AddHours(23).AddMinutes(59), _officeAuthToken, _rmsToken, cancelToken));
                }

                // Google calendar
                if (!string.IsNullOrWhiteSpace(_googleUserToken) && !string.IsNullOrWhiteSpace(_googleCalendarId))
                {
                    using (var serviceManager = new RmsManagerService(_avCustomPatterns, false))
                    {
                        var googleEvents = await _profileGoogleCalendarManager.GetEventsAsync(DateTime.Now.Date, DateTime.Now.Date.AddHours(23).AddMinutes(59), _googleUserToken, null, _googleCalendarId, cancelToken);
                        appointments.AddRange(serviceManager.ParseGoogleAppointmentsAsync(roomName, roomEmail, DateTime.Now.Date, DateTime.Now.Date.AddHours(23).AddMinutes(59), googleEvents, _rmsToken));
                    }
                }

                // Exchange calendar
                if (_exchangeData != null && !string.IsNullOrWhiteSpace(_exchangeData.UserName) && !string.IsNullOrWhiteSpace(_exchangeData.Password) && !string.IsNullOrWhiteSpace(_exchangeData.Url))
                {
                    using (var manager = new ExchangeServiceManager(_exchangeData.UserName, _exchangeData.Password, _exchangeData.Url, _exchangeData.Upn, _exchangeData.DomainName))
                    {
                        manager.Initialize(_exchangeData.EwsVersion, TimeZoneInfo.Local, _avCustomPatterns);
                        manager.SetConnection(_exchangeData.UserName, _exchangeData.Password, _exchangeData.DomainName, new Uri(_exchangeData.Url));

                        // When the UPN is set it takes precedence over the user name as the
                        // mailbox to read.
                        var impersonationMail = !string.IsNullOrEmpty(_exchangeData.Upn) ? _exchangeData.Upn : _exchangeData.UserName;
                        var ewsAppointments = manager.GetRoomAppointments(impersonationMail, DateTime.Now.Date,
                            DateTime.Now.Date.AddHours(23).AddMinutes(59), null, _rmsToken);
                        appointments.AddRange(ewsAppointments);
                    }
                }
            }
            catch (Exception ex)
            {
                // The error text is only logged for name resolution, Google and Graph failures.
                // Other errors are swallowed and the partial list is returned.
                var errorDesc = string.Empty;
                if (ex is WebException we)
                {
                    switch (we.Status)
                    {
                        case WebExceptionStatus.NameResolutionFailure:
                            errorDesc = we.Message;
                            Logger.Warn("Personal calendar: " + we.Message);
                            break;
                    }
                }
                else
                {
                    if (ex is GoogleApiException ge)
                    {
                        // The most specific Google message wins: the first detailed error, then
                        // the error message, then the exception message.
                        if (ge.Error?.Errors?.Count > 0)
                            errorDesc = ge.Error.Errors.First().Message;
                        else if (!string.IsNullOrWhiteSpace(ge.Error?.Message))
                            errorDesc = ge.Error?.Message;
                        else
                            errorDesc = ge.Message;

                        Logger.Warn("Personal calendar (Google): " + errorDesc);
                    }
                    else if (ex is ServiceException serviceException)
                    {
                        errorDesc = serviceException.Error?.Message;
                        Logger.Warn("Personal calendar (Office 365): " + serviceException.Error?.Message);
                    }
                }

                if (string.IsNullOrWhiteSpace(errorDesc))
                    errorDesc = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
            }

            // Meetings that ended more than six hours ago are dropped, for example one ending at
            // 03:00 when checked at 10:00. Duplicates by Id keep the first seen, in the order
            // Office, Google, Exchange. The result is sorted by start, then subject.
            return appointments.Where(apt => apt.End >= DateTime.Now.AddHours(-6)).GroupBy(f => f.Id).Select(g => g.First()).OrderBy(c => c.Start).ThenBy(c => c.Subject).ToList();
        }
        #endregion

        #region Microsoft Teams

        public void SetupTeamsManager(MicrosoftManager teamsManager)
        {
            _teamsManager = teamsManager;
        }

        public List<SearchUserData> SearchTeamsParticipant(string search)
        {
            var searchResult = new List<SearchUserData>();
            try
            {
                if (_teamsManager != null)
                {
                    // Blocks on the async search. Any failure yields an empty list rather than an
                    // exception.
                    searchResult.AddRange(_teamsManager.SearchUser(search, null).Result.Select(u => new SearchUserData
                    {
                        DisplayName = u.DisplayName,
                        Email = u.Mail,
                        Id = u.Id
                    }));
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception, nameof(SearchTeamsParticipant));
            }

            return searchResult;
        }

        /// <summary>
        /// Runs in the background and always reports through the callback. Empty id and url mean no
        /// manager or a failure.
        /// </summary>
        public void CreateTeamsInstantMeeting(DateTime startDate, DateTime endDate, string subject, List<string> participantsId, Action<string, string> callback)
        {
            Task.Run(async () =>
            {
                try
                {
                    if (_teamsManager != null)
                    {
                        var resultMeetingData = await _teamsManager.CreateTeamsInstantMeeting(startDate, endDate, subject, participantsId);
                        callback.Invoke(resultMeetingData.Id, resultMeetingData.JoinWebUrl);
                    }
                    else
                        callback.Invoke(string.Empty, string.Empty);
                }
                catch (Exception ex)
                {
                    Logger.Warn("CreateTeamsInstantMeeting - " + ex.Message);
                    callback.Invoke(string.Empty, string.Empty);
                }
            });
        }


        public void AddTeamsParticipants(List<AttendeeState> participants, string meetingId, Action<bool> callback)
        {
            Task.Run(async () =>
            {
                try
                {
                    if (_teamsManager != null)
                    {
                        // Only attendee Ids are sent. The callback reports true only when the call
                        // completed.
                        await _teamsManager.AddTeamsParticipants(meetingId, participants.Select(p => p.Id).ToList());
                        callback.Invoke(true);
                    }
                    else
                        callback.Invoke(false);
                }
                catch (Exception exception)
                {
                    Logger.Error(exception, nameof(AddTeamsParticipants));
                    callback.Invoke(false);
                }
            });
        }

        #endregion

        #region Zoom

        public void SetupZoomManager(ZoomManager zoomManager)
        {
            _zoomManager = zoomManager;
        }

        public List<SearchUserData> SearchZoomParticipant(string search)
        {
            var searchResult = new List<SearchUserData>();
            try
            {
                if (_zoomManager != null)
                {
                    var result = _zoomManager.SearchParticipant(search, null).Result;
                    if (result != null)
                    {
                        searchResult.AddRange(result.Select(u => new SearchUserData
                        {
                            DisplayName = u.FirstName + " " + u.LastName,
                            Email = u.Email,
                            Id = u.Id
                        }));
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception, nameof(SearchZoomParticipant));
            }

            return searchResult;
        }

        public void CreateZoomInstantMeeting(string subject, int durationInMinutes, List<string> participantsId, Action<string, long> callback)
        {
            Task.Run(async () =>
            {
                try
                {
                    if (_zoomManager != null)
                    {
                        var resultMeetingData = await _zoomManager.CreateInstantMeeting(subject, durationInMinutes);
                        // Failure to add registrants is logged but still reports the created
                        // meeting. Each id is used as both email and first name.
                        if (participantsId != null && participantsId.Any())
                        {
                            try
                            {
                                await _zoomManager.AddMeetingRegistrant(resultMeetingData.Id,
                                    participantsId.Select(p => new User
                                    {
                                        Email = p,
                                        FirstName = p
                                    }).ToList());
                            }
                            catch (Exception ex)
                            {
                                Logger.Warn("CreateZoomInstantMeeting - " + ex.Message);
                            }
                        }

                        // A meeting id of 0 in the callback signals that no meeting was created.
                        callback.Invoke(resultMeetingData.JoinUrl, resultMeetingData.Id);
                    }
                    else
                        callback.Invoke(string.Empty, 0);
                }
                catch (Exception exception)
                {
                    Logger.Error(exception, "CreateZoomInstantMeeting - Unable to create meet now appointment");
                    callback.Invoke(string.Empty, 0);
                }
            });
        }

        public void EndZoomMeeting(long meetingId)
        {
            try
            {
                // The end request is fire-and-forget, so only synchronous failures reach this
                // catch.
                _zoomManager?.EndMeeting(meetingId).Forget();
            }
            catch (Exception ex)
            {
                Logger.Warn("EndZoomMeeting - " + ex.Message);
            }
        }

        public void ReloadZoomCache()
        {
            try
            {
                _zoomManager?.ReloadCache();
            }
            catch (Exception ex)
            {
                Logger.Warn("EndZoomMeeting - " + ex.Message);
            }
        }

        #endregion

        #region Webex

        public void SetupWebexManager(WebexManager webexManager)
        {
            _webexManager = webexManager;
        }

        public List<SearchUserData> SearchWebexParticipant(string search)
        {
            var searchResult = new List<SearchUserData>();
            try
            {
                if (_webexManager != null)
                {
                    // Users without any email are skipped.
                    searchResult.AddRange(_webexManager.SearchParticipant(search).Result.Where(u => u.Emails?.Any() == true).Select(u => new SearchUserData
                    {
                        DisplayName = u.DisplayName,
                        Email = u.Emails.First(),
                        Id = u.Id
                    }));
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception, nameof(SearchWebexParticipant));
            }

            return searchResult;
        }

        public void CreateWebexInstantMeeting(string subject, DateTime startDate, DateTime endDate, List<string> participantsEmail, Action<Galvitia.VC.Webex.Data.Meeting> callback)
        {
            Task.Run(async () =>
            {
                try
                {
                    if (_webexManager != null)
                    {
                        var resultMeetingData = await _webexManager.CreateInstantMeeting(subject, startDate, endDate, participantsEmail);
                        // The callback is delayed three seconds after creation on the worker
                        // thread.
                        Thread.Sleep(3000);
                        callback.Invoke(resultMeetingData);
                    }
                    else
                        callback.Invoke(null);
                }
                catch (Exception ex)
                {
                    Logger.Warn("CreateWebexInstantMeeting - " + ex.Message);
                    callback.Invoke(null);
                }
            });
        }

        public void EndWebexMeeting(string meetingId)
        {
            try
            {
                _webexManager?.EndMeeting(meetingId).Forget();
            }
            catch (Exception ex)
            {
                Logger.Warn("EndWebexMeeting - " + ex.Message);
            }
        }

        #endregion

        #region Google Meet

        public void SetupGoogleMeetManager(GoogleManager meetManager, string calendarId)
        {
            _googleMeetManager = meetManager;
            _googleMeetCalendarId = calendarId;
        }

        public List<SearchUserData> SearchGoogleMeetParticipant(string search)
        {
            var searchResult = new List<SearchUserData>();
            try
            {
                if (_googleMeetManager != null)
                {
                    // The first email is used as both Email and Id. Contacts without email are
                    // skipped.
                    searchResult.AddRange(_googleMeetManager.SearchAllContacts(search).Result.Where(u => u.Emails?.Any() == true).Select(u => new SearchUserData
                    {
                        DisplayName = u.DisplayName,
                        Email = u.Emails.First(),
                        Id = u.Emails.First()
                    }));
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "SearchMeetParticipant");
            }

            return searchResult;
        }

        public void CreateGoogleMeetInstantMeeting(string subject, DateTime startDate, DateTime endDate, List<string> participantsEmail, string googleEventId, string organizerName, string organizerEmail, Action<string, string> callback)
        {
            Task.Run(async () =>
            {
                try
                {
                    if (_googleMeetManager != null)
                    {
                        global::Google.Apis.Calendar.v3.Data.Event createdEvent = null;
                        // With an existing event id the event is updated to add the meeting and
                        // participants; otherwise a new event is created in the configured
                        // calendar.
                        if (!string.IsNullOrWhiteSpace(googleEventId))
                        {
                            createdEvent = await _googleMeetManager.UpdateCalendarEvent(googleEventId, _googleMeetCalendarId, null, null, null, null,
                                true, participantsEmail);
                        }
                        else
                        {
                            createdEvent = await _googleMeetManager.AddCalendarEvent(subject, startDate, endDate, "", "", _googleMeetCalendarId, organizerName, organizerEmail, true, participantsEmail);
                        }


                        // The callback gets the Meet link and the event id, and the event id is
                        // what EndGoogleMeetMeeting removes.
                        callback.Invoke(createdEvent.HangoutLink, createdEvent.Id);
                    }
                    else
                        callback.Invoke(string.Empty, string.Empty);
                }
                catch (Exception ex)
                {
                    Logger.Warn("CreateGoogleMeetInstantMeeting - " + ex.Message);
                    callback.Invoke(string.Empty, string.Empty);
                }
            });
        }

        public void EndGoogleMeetMeeting(string meetingId, string calendarId)
        {
            try
            {
                _googleMeetManager?.RemoveCalendarEvent(meetingId, calendarId).Forget();
            }
            catch (Exception ex)
            {
                Logger.Warn("EndGoogleMeetMeeting - " + ex.Message);
            }
        }

        #endregion

    }

}
