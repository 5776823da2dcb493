/*
 * Starts, records and ends instant video conferences for the room screen and keeps the shared
 * screen state in step with them. UpdateVideoMeetingLaunched stores the meeting id, URL and
 * conference type in the _meetNow fields. It attaches the link to the light meeting or to the
 * current calendar meeting, mails it, and publishes the launched flag on the state stream.
 * LaunchVideoConference either joins a meeting that already has an online URL or creates an
 * instant meeting with the chosen application, reading _meetNowUrl to decide whether open windows
 * are handled first. CloseProcessLaunchedInSession uses the stored type and id to end the meeting
 * remotely, then kills the processes launched in the session on a background task.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Optional;
using Optional.Unsafe;
using Galvitia.Core;
using Galvitia.Service;
using Galvitia.Service.Automation;
using Galvitia.Service.Data;
using Galvitia.Service.Helper;
using Galvitia.Service.Interface;
using Galvitia.State;
using Galvitia.State.Enum;
using GalbeLix.Actor.Interface;
using GalbeLix.Service;
using GalbeLix.State;

namespace GalbeLix.Actor
{
    public partial class MainActor: IMainCommandHandler
    {
        /// <summary>
        /// Update the screen state of launch video meeting in several mode signature
        /// </summary>
        /// <param name="conferenceMeetingId"></param>
        /// <param name="conferenceMeetingUrl"></param>
        /// <param name="selectedVc"></param>
        /// <param name="attendee"></param>
        /// <param name="launched"></param>
        private void UpdateVideoMeetingLaunched(string conferenceMeetingId, string conferenceMeetingUrl, ConferenceSystemType selectedVc, IEnumerable<AttendeeState> attendee, bool launched, bool ingoingVideoMeeting)
        {
            // These three fields are the session record of the launched meeting:
            // CloseProcessLaunchedInSession reads the type and id to end it, and
            // LaunchVideoConference checks the URL. They are overwritten on every call, including
            // calls where launched is false.
            _meetNowId = conferenceMeetingId;
            _meetNowUrl = conferenceMeetingUrl;
            _meetNowAv = selectedVc;

            // Meeting details are attached and mailed only for a launch; a call with launched
            // false goes straight to publishing the flags and stopping the timer.
            if (launched)
            {
                // An ad hoc light meeting has no calendar entry, so only its conference type is
                // saved in the screen state. Its mail uses the instant meeting title and a null
                // meeting Id.
                if (StateStream.Value.ScreenState.IsLightMeetingStarted)
                {
                    _stateStream.OnNext(UpdateScreenState(_stateStream.Value,
                        s => s.With(lightMeetingConfereceType: (ConferenceSystemType?)selectedVc)));
                    // No mail is sent when the launch produced no URL, such as an empty or
                    // whitespace-only string.
                    if (!string.IsNullOrWhiteSpace(conferenceMeetingUrl))
                    {
                        // The mailed time window runs from now to now plus
                        // InstantMeetingDefaultDuration minutes. For example, with a duration of
                        // 30 and a launch at 10:00, the mail covers 10:00 to 10:30. Every
                        // attendee's email is included.
                        _roomCalendarCommandHandler.SendVideoConferenceMail(VersionPropertiesDefinition.Instance.InstantMeetingString,
                            null, conferenceMeetingUrl, selectedVc, attendee.Select(a => a.Email).ToList(), DateTimeOffset.Now,
                            DateTimeOffset.Now.AddMinutes(DataProvider.InstantMeetingDefaultDuration), true);
                    }
                }
                else
                {
                    // A personal meeting takes precedence over the room meeting; if neither is
                    // set, currentMeeting is null and nothing is mailed or updated.
                    var currentMeeting = StateStream.Value.ScreenState.CurrentPersonalMeeting.ValueOr(StateStream.Value
                        .ScreenState.CurrentRoomMeeting.ValueOr(() => null));
                    if (currentMeeting != null)
                    {
                        // The lambda reassigns currentMeeting to the updated meeting. That way
                        // the mail and the appointment update below read the new URL and type, and
                        // any Id set on the updated instance later on.
                        UpdateCurrentMeeting(current=>
                            currentMeeting = current.With(onlineMeetingUrl:conferenceMeetingUrl, onlineMeetingType:selectedVc)
                                );
                        // The meeting in the state is updated even without a URL, but the mail and
                        // the appointment body update both need one.
                        if (!string.IsNullOrWhiteSpace(conferenceMeetingUrl))
                        {
                            // This is kept as a delegate so the same send can run either at once
                            // or after the wait for an Id below. It reads currentMeeting only when
                            // invoked, so it sees the instance last assigned by the update lambda.
                            Action sendVideoConferenceMail = () => { _roomCalendarCommandHandler.SendVideoConferenceMail(currentMeeting.Title,
                               currentMeeting.Id, conferenceMeetingUrl, selectedVc, attendee.Select(a => a.Email).ToList(),
                               currentMeeting.TimeSlot.StartDateOffset, currentMeeting.TimeSlot.EndDateOffset, true);};
                            // On an Exchange calendar provider, a meeting with no Id is given time
                            // to receive one before mailing, so that the mail can carry it. The
                            // provider check is a case-insensitive substring match on the
                            // configured provider name.
                            if (string.IsNullOrEmpty(currentMeeting.Id) &&
                                DataProvider.CalendarProvider.Contains("Exchange", StringComparison
                                    .OrdinalIgnoreCase))
                            {
                                var startDate = DateTime.Now;
                                Task.Run((() =>
                                {
                                    // This polls every 100 ms for at most 20 seconds, about 200
                                    // checks, and then sends regardless. If the Id never arrives,
                                    // the mail goes out without it.
                                    while ((DateTime.Now - startDate).TotalSeconds < 20 && string.IsNullOrEmpty(currentMeeting.Id))
                                    {
                                        Thread.Sleep(100);
                                    }
                                    sendVideoConferenceMail.Invoke();
                                }));
                            }
                            else
                            {
                                // Other providers, or a meeting that already has an Id, send the
                                // mail at once on the calling thread.
                                sendVideoConferenceMail.Invoke();
                            }
                            // This runs right away on the calling thread and does not wait for the
                            // Exchange polling task above. It reads currentMeeting.Id as it is at
                            // this moment.
                            _roomCalendarCommandHandler.UpdateBodyAppointment(currentMeeting.Id,
                                conferenceMeetingUrl);
                        }
                    }
                }
            }
            // This is published on every call, launched or not. The root state gets the launched
            // flag and the screen state gets the ingoing flag in a single push, so subscribers see
            // both values change together.
            _stateStream.OnNext(UpdateScreenState(_stateStream.Value.With(launchedVideoMeeting: launched), s => s.With(ingoingVideoMeeting: ingoingVideoMeeting)));

            // On launch the timer is started so that OnTimedEvent later clears the loader flag.
            // Otherwise it is stopped so that it raises no further ticks for a meeting that is no
            // longer launched.
            if (launched)
            {
                _timerExtendVideconferenceBtnLoader.Elapsed += OnTimedEvent;
                _timerExtendVideconferenceBtnLoader.Start();
            }
            else
            {
                _timerExtendVideconferenceBtnLoader?.Stop();
            }
        }

        /// <summary>
        /// Elapsed handler for the extend button loader timer. It stops the timer first so the
        /// reset happens once per start, then republishes the screen state with
        /// extendVideoconferenceBtnLoader set to false.
        /// </summary>
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        { 
            _timerExtendVideconferenceBtnLoader.Stop();
            _stateStream.OnNext(UpdateScreenState(_stateStream.Value, s => s.With(extendVideoconferenceBtnLoader: false)));
        }

        /// <summary>
        /// Action to close video conference application launched by pod
        /// </summary>
        private void CloseProcessLaunchedInSession()
        {
            // Undefined means no meeting type was recorded, so no remote end call is made; the
            // session processes are still killed below.
            if (_meetNowAv != ConferenceSystemType.Undefined)
            {
                // The stopwatch times only the remote end call, and the result is logged at debug
                // level.
                var watch = new Stopwatch();
                watch.Start();
                // Only Webex, Zoom and Google Meet have an end call here; every other type leaves
                // the switch without ending anything.
                switch (_meetNowAv)
                {
                    // Webex and Google Meet end by the stored id string; Google Meet also needs
                    // the configured Google calendar id.
                    case ConferenceSystemType.Webex:
                        _calendarSharingService.EndWebexMeeting(_meetNowId);
                        break;
                    case ConferenceSystemType.Zoom:
                        // Zoom ids are numeric. An id that does not parse as a long, such as an
                        // empty one, skips the end call silently; "8512345678", for instance,
                        // parses and is passed on as a long.
                        if (long.TryParse(_meetNowId, out var id))
                        {
                            _calendarSharingService.EndZoomMeeting(id);
                        }
                        break;
                    case ConferenceSystemType.GoogleMeet:
                        _calendarSharingService.EndGoogleMeetMeeting(_meetNowId, DataProvider.GoogleCalendarId);
                        break;
                }

                watch.Stop();
                Logger.Debug($"CloseProcessLaunchedInSession time to end {_meetNowAv}: {watch.ElapsedMilliseconds}");
            }
            // Killing the processes runs on a background task, so the caller returns without
            // waiting for it. The ingoing meeting lock is released only after the kill call
            // returns, and the ignore type is handed to that call.
            Task.Run((() =>
            {
                _systemResourceService.KillAllSessionProcessLaunched(_ignoreCloseIncomingVideoMeetingType);
                _ingoingVideoMeetingLocked = false;
            }));
            
        }

        /// <summary>
        /// Launch video conference using desktop application if exist or the default web browser
        /// </summary>
        /// <param name="apps"></param>
        /// <param name="meeting"></param>
        private async void LaunchVideoConference(IEnumerable<ConferenceApplicationState> apps, MeetingState meeting, Action<string /*mid*/, string/*path*/> callbackUpdateMeeting)
        {
            // The method is async void, so no caller can await it or observe its exceptions. Any
            // failure, including one thrown inside an awaited task, ends up in the catch below and
            // is only logged.
            try
            {
                // Teams automation state is reset on every call, whatever conference type is used,
                // before any window handling starts.
                TeamsAutomation.Default.ResetStates();
                // A meeting that already carries an online URL is joined rather than created. A
                // null meeting or a blank URL goes on to the application selection path below.
                if (meeting != null && !string.IsNullOrWhiteSpace(meeting.OnlineMeetingUrl))
                {
                    // Window automation runs on a thread-pool thread, and the method returns once
                    // that work finishes.
                    await Task.Run(() =>
                    {
                        var openned = false;
                        // Each listed type first tries its automation's HandleWindows(2). A false
                        // result, or a type with no case here, leaves openned false and triggers
                        // the fallback.
                        switch (meeting.OnlineMeetingType)
                        {
                            case ConferenceSystemType.Teams:
                                openned = TeamsAutomation.Default.HandleWindows(2);
                                break;
                            case ConferenceSystemType.Zoom:
                                openned = ZoomAutomation.Default.HandleWindows(2);
                                break;
                            case ConferenceSystemType.Webex:
                                openned = WebexAutomation.Default.HandleWindows(2);
                                break;
                            case ConferenceSystemType.GoogleMeet:
                                openned = GoogleMeetAutomation.Default.HandleWindows(2);
                                break;
                            case ConferenceSystemType.GoToMeeting:
                                openned = GoToMeetingAutomation.Default.HandleWindows(2);
                                break;
                            case ConferenceSystemType.Dialpad:
                                openned = DialpadAutomation.Default.HandleWindows(2);
                                break;
                            case ConferenceSystemType.RingCentral:
                                openned = RingCentralAutomation.Default.HandleWindows(2);
                                break;
                            case ConferenceSystemType.AmazonChime:
                                openned = AmazonChimeAutomation.Default.HandleWindows(2);
                                break;
                            case ConferenceSystemType.Skype:
                                openned = SkypeAutomation.Default.HandleWindows(2);
                                break;
                            case ConferenceSystemType.Zoho:
                                openned = ZohoAutomation.Default.HandleWindows(2);
                                break;
                            case ConferenceSystemType.Whereby:
                                openned = WherebyAutomation.Default.HandleWindows(2);
                                break;
                            case ConferenceSystemType.TrueConf:
                                openned = TrueConfAutomation.Default.HandleWindows(2);
                                break;
                        }

                        // As a fallback, the meeting is opened from its URL through the system
                        // resource service, honouring the passive monitor setting.
                        if (!openned)
                        {
                            _systemResourceService.LaunchOnlineMeeting(meeting, true, "", passiveMonitor:DataProvider.PassiveMonitorUsage);
                        }

                        // On this join path the callback gets a null Id and a null path, and only
                        // after the launch attempt has finished.
                        callbackUpdateMeeting?.Invoke(null, null);
                    });

                    // Returning here stops the join path from also creating an instant meeting.
                    return;
                }

                // The first allowed application is the default. If any application is marked
                // selected, the first selected one replaces both the type and the path, without
                // checking Allowed. For example, [Zoom allowed, Teams allowed and selected] yields
                // Teams with the Teams path.
                var selected = apps.FirstOrDefault(a => a.Allowed).Type;
                var defaultPath = apps.FirstOrDefault(a => a.Allowed).Path;
                if (apps.Any(a => a.Selected))
                {
                    selected = apps.FirstOrDefault(a => a.Selected).Type;
                    defaultPath = apps.FirstOrDefault(a => a.Selected).Path;
                }
                // The chosen type decides which automation creates the instant meeting. Every
                // create call receives the same path, services, meeting, default duration, passive
                // monitor flag, free room delay and callback.
                switch (selected)
                {
                    // Launch app to create conference
                    case ConferenceSystemType.Teams:

                        // A non-blank _meetNowUrl, set by UpdateVideoMeetingLaunched, means
                        // existing windows are handled first. A new instant meeting is created
                        // only when HandleWindows returns false.
                        if (!string.IsNullOrWhiteSpace(_meetNowUrl))
                        {
                            // ConfigureAwait(false) lets the rest of the method, here only the
                            // break, resume without returning to the captured context.
                            await Task.Run(() =>
                            {
                                if (!TeamsAutomation.Default.HandleWindows(1))
                                {
                                    TeamsAutomation.Default.CreateInstantMeeting(defaultPath, _systemResourceService, _calendarSharingService, meeting, DataProvider.InstantMeetingDefaultDuration, DataProvider.PassiveMonitorUsage, DataProvider.FreeRoomDelay, callbackUpdateMeeting);
                                }
                            })
                            .ConfigureAwait(false);
                        }
                        else
                        {
                            // With no stored URL, the instant meeting is created at once on the
                            // calling thread, without any window handling.
                            TeamsAutomation.Default.CreateInstantMeeting(defaultPath, _systemResourceService, _calendarSharingService, meeting, DataProvider.InstantMeetingDefaultDuration, DataProvider.PassiveMonitorUsage, DataProvider.FreeRoomDelay, callbackUpdateMeeting);
                        }

                        break;

                    // Zoom follows the same two paths as Teams, using HandleWindows(1).
                    case ConferenceSystemType.Zoom:

                        if (!string.IsNullOrWhiteSpace(_meetNowUrl))
                        {
                            await Task.Run(() =>
                            {
                                if (!ZoomAutomation.Default.HandleWindows(1))
                                {
                                    ZoomAutomation.Default.CreateInstantMeeting(defaultPath, _systemResourceService, _calendarSharingService, meeting, DataProvider.InstantMeetingDefaultDuration, DataProvider.PassiveMonitorUsage, DataProvider.FreeRoomDelay, callbackUpdateMeeting);
                                }
                            })
                            .ConfigureAwait(false);
                        }
                        else
                        {
                            ZoomAutomation.Default.CreateInstantMeeting(defaultPath, _systemResourceService, _calendarSharingService, meeting, DataProvider.InstantMeetingDefaultDuration, DataProvider.PassiveMonitorUsage, DataProvider.FreeRoomDelay, callbackUpdateMeeting);
                        }

                        break;

                    // Webex also matches the Teams pattern with HandleWindows(1).
                    case ConferenceSystemType.Webex:
                        if (!string.IsNullOrWhiteSpace(_meetNowUrl))
                        {
                            await Task.Run(() =>
                            {
                                if (!WebexAutomation.Default.HandleWindows(1))
                                {
                                    WebexAutomation.Default.CreateInstantMeeting(defaultPath, _systemResourceService, _calendarSharingService, meeting, DataProvider.InstantMeetingDefaultDuration, DataProvider.PassiveMonitorUsage, DataProvider.FreeRoomDelay, callbackUpdateMeeting);
                                }
                            })
                            .ConfigureAwait(false);
                        }
                        else
                        {
                            WebexAutomation.Default.CreateInstantMeeting(defaultPath, _systemResourceService, _calendarSharingService, meeting, DataProvider.InstantMeetingDefaultDuration, DataProvider.PassiveMonitorUsage, DataProvider.FreeRoomDelay, callbackUpdateMeeting);
                        }
                        break;

                    // Google Meet and every case after it pass 10 to HandleWindows instead of 1;
                    // otherwise they follow the Teams pattern.
                    case ConferenceSystemType.GoogleMeet:
                        if (!string.IsNullOrWhiteSpace(_meetNowUrl))
                        {
                            await Task.Run(() =>
                            {
                                if (!GoogleMeetAutomation.Default.HandleWindows(10))
                                {
                                     GoogleMeetAutomation.Default.CreateInstantMeeting(defaultPath, _systemResourceService, _calendarSharingService, meeting, DataProvider.InstantMeetingDefaultDuration, DataProvider.PassiveMonitorUsage, DataProvider.FreeRoomDelay, callbackUpdateMeeting);
                                }
                            })
                            .ConfigureAwait(false);
                        }
                        else
                        {
                            GoogleMeetAutomation.Default.CreateInstantMeeting(defaultPath, _systemResourceService, _calendarSharingService, meeting, DataProvider.InstantMeetingDefaultDuration, DataProvider.PassiveMonitorUsage, DataProvider.FreeRoomDelay, callbackUpdateMeeting);
                        }
                        break;
                    // The braces only scope the case body; Dialpad behaves like the cases above.
                    case ConferenceSystemType.Dialpad:
                    {
                        if (!string.IsNullOrWhiteSpace(_meetNowUrl))
                        {
                            await Task.Run(() =>
                                {
                                    if (!DialpadAutomation.Default.HandleWindows(10))
                                    {
                                        DialpadAutomation.Default.CreateInstantMeeting(defaultPath, _systemResourceService, _calendarSharingService, meeting, DataProvider.InstantMeetingDefaultDuration, DataProvider.PassiveMonitorUsage, DataProvider.FreeRoomDelay, callbackUpdateMeeting);
                                    }
                                })
                                .ConfigureAwait(false);
                        }
                        else
                        {
                            DialpadAutomation.Default.CreateInstantMeeting(defaultPath, _systemResourceService, _calendarSharingService, meeting, DataProvider.InstantMeetingDefaultDuration, DataProvider.PassiveMonitorUsage, DataProvider.FreeRoomDelay, callbackUpdateMeeting);
                        }

                        break;
                    }
                    // RingCentral repeats the same check-then-create sequence with
                    // HandleWindows(10).
                    case ConferenceSystemType.RingCentral:
                    {
                        if (!string.IsNullOrWhiteSpace(_meetNowUrl))
                        {
                            await Task.Run(() =>
                                {
                                    if (!RingCentralAutomation.Default.HandleWindows(10))
                                    {
                                        RingCentralAutomation.Default.CreateInstantMeeting(defaultPath, _systemResourceService, _calendarSharingService, meeting, DataProvider.InstantMeetingDefaultDuration, DataProvider.PassiveMonitorUsage, DataProvider.FreeRoomDelay, callbackUpdateMeeting);
                                    }
                                })
                                .ConfigureAwait(false);
                        }
                        else
                        {
                            RingCentralAutomation.Default.CreateInstantMeeting(defaultPath, _systemResourceService, _calendarSharingService, meeting, DataProvider.InstantMeetingDefaultDuration, DataProvider.PassiveMonitorUsage, DataProvider.FreeRoomDelay, callbackUpdateMeeting);
                        }

                        break;
                    }
                    // Amazon Chime uses the same sequence, again with HandleWindows(10).
                    case ConferenceSystemType.AmazonChime:
                    {
                        if (!string.IsNullOrWhiteSpace(_meetNowUrl))
                        {
                            await Task.Run(() =>
                                {
                                    if (!AmazonChimeAutomation.Default.HandleWindows(10))
                                    {
                                        AmazonChimeAutomation.Default.CreateInstantMeeting(defaultPath, _systemResourceService, _calendarSharingService, meeting, DataProvider.InstantMeetingDefaultDuration, DataProvider.PassiveMonitorUsage, DataProvider.FreeRoomDelay, callbackUpdateMeeting);
                                    }
                                })
                                .ConfigureAwait(false);
                        }
                        else
                        {
                            AmazonChimeAutomation.Default.CreateInstantMeeting(defaultPath, _systemResourceService, _calendarSharingService, meeting, DataProvider.InstantMeetingDefaultDuration, DataProvider.PassiveMonitorUsage, DataProvider.FreeRoomDelay, callbackUpdateMeeting);
                        }

                        break;
                    }
                    // Skype uses the same sequence with HandleWindows(10).
                    case ConferenceSystemType.Skype:
                    {
                        if (!string.IsNullOrWhiteSpace(_meetNowUrl))
                        {
                            await Task.Run(() =>
                                {
                                    if (!SkypeAutomation.Default.HandleWindows(10))
                                    {
                                        SkypeAutomation.Default.CreateInstantMeeting(defaultPath, _systemResourceService, _calendarSharingService, meeting, DataProvider.InstantMeetingDefaultDuration, DataProvider.PassiveMonitorUsage, DataProvider.FreeRoomDelay, callbackUpdateMeeting);
                                    }
                                })
                                .ConfigureAwait(false);
                        }
                        else
                        {
                            SkypeAutomation.Default.CreateInstantMeeting(defaultPath, _systemResourceService, _calendarSharingService, meeting, DataProvider.InstantMeetingDefaultDuration, DataProvider.PassiveMonitorUsage, DataProvider.FreeRoomDelay, callbackUpdateMeeting);
                        }

                        break;
                    }
                    // Zoho uses the same sequence with HandleWindows(10).
                    case ConferenceSystemType.Zoho:
                    {
                        if (!string.IsNullOrWhiteSpace(_meetNowUrl))
                        {
                            await Task.Run(() =>
                                {
                                    if (!ZohoAutomation.Default.HandleWindows(10))
                                    {
                                        ZohoAutomation.Default.CreateInstantMeeting(defaultPath, _systemResourceService, _calendarSharingService, meeting, DataProvider.InstantMeetingDefaultDuration, DataProvider.PassiveMonitorUsage, DataProvider.FreeRoomDelay, callbackUpdateMeeting);
                                    }
                                })
                                .ConfigureAwait(false);
                        }
                        else
                        {
                            ZohoAutomation.Default.CreateInstantMeeting(defaultPath, _systemResourceService, _calendarSharingService, meeting, DataProvider.InstantMeetingDefaultDuration, DataProvider.PassiveMonitorUsage, DataProvider.FreeRoomDelay, callbackUpdateMeeting);
                        }

                        break;
                    }
                    // Whereby uses the same sequence with HandleWindows(10).
                    case ConferenceSystemType.Whereby:
                    {
                        if (!string.IsNullOrWhiteSpace(_meetNowUrl))
                        {
                            await Task.Run(() =>
                                {
                                    if (!WherebyAutomation.Default.HandleWindows(10))
                                    {
                                        WherebyAutomation.Default.CreateInstantMeeting(defaultPath, _systemResourceService, _calendarSharingService, meeting, DataProvider.InstantMeetingDefaultDuration, DataProvider.PassiveMonitorUsage, DataProvider.FreeRoomDelay, callbackUpdateMeeting);
                                    }
                                })
                                .ConfigureAwait(false);
                        }
                        else
                        {
                            WherebyAutomation.Default.CreateInstantMeeting(defaultPath, _systemResourceService, _calendarSharingService, meeting, DataProvider.InstantMeetingDefaultDuration, DataProvider.PassiveMonitorUsage, DataProvider.FreeRoomDelay, callbackUpdateMeeting);
                        }

                        break;
                    }
                    // TrueConf is the last type with its own automation; any other type reaches
                    // the default branch.
                    case ConferenceSystemType.TrueConf:
                    {
                        if (!string.IsNullOrWhiteSpace(_meetNowUrl))
                        {
                            await Task.Run(() =>
                                {
                                    if (!TrueConfAutomation.Default.HandleWindows(10))
                                    {
                                        TrueConfAutomation.Default.CreateInstantMeeting(defaultPath, _systemResourceService, _calendarSharingService, meeting, DataProvider.InstantMeetingDefaultDuration, DataProvider.PassiveMonitorUsage, DataProvider.FreeRoomDelay, callbackUpdateMeeting);
                                    }
                                })
                                .ConfigureAwait(false);
                        }
                        else
                        {
                            TrueConfAutomation.Default.CreateInstantMeeting(defaultPath, _systemResourceService, _calendarSharingService, meeting, DataProvider.InstantMeetingDefaultDuration, DataProvider.PassiveMonitorUsage, DataProvider.FreeRoomDelay, callbackUpdateMeeting);
                        }

                        break;
                    }
                    default:
                        // For other types the callback gets an empty Id and the path resolved for
                        // the selected type. The app is then opened as a session window from the configured
                        // path, or from the resolved one when none is configured.
                        var path = ConferenceSystemHelper.GetDefaultPath(selected, defaultPath);
                        callbackUpdateMeeting?.Invoke(string.Empty, path);
                         // The meeting may be null on this path, so its Id is read with the
                         // null-conditional operator and passed on as null.
                         _systemResourceService.LaunchSessionApplicationAsync(meeting?.Id, string.IsNullOrWhiteSpace(defaultPath) ? path : defaultPath,
                             "", "", false, true, appType: Galvitia.State.Enum.ApplicationType.Window);
                        break;
                }

            }
            catch (Exception e)
            {
                // Only the meeting's conference type is logged with the exception, and it is empty
                // when the meeting is null.
                Logger.Error(e, $"LaunchVideoConference({meeting?.OnlineMeetingType})");
            }
        }
    }
}
