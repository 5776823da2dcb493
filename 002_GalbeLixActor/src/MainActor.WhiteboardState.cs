/*
 * Routes whiteboard and mobile-app interaction events to the main actor's meeting,
 * video-conference, popup and application handlers. ProcessWhiteboardStateStream switches on the
 * event type and casts the loosely typed Parameter separately in each case. Many cases first start
 * a light meeting and then push refreshed appointments back to the mobile apps. Several cases
 * build a session id from StateStream, trying a checked-in room meeting, then a checked-in
 * personal meeting, then the light meeting id. GetConfedrenceType maps a URL to a conference
 * system, which decides whether LaunchWebApp opens a session application or joins a video meeting.
 */
using System;
using CoreLibraries.Common;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.RegularExpressions;
using GalbeLix.Actor.Interface;
using GalbeLix.Service;
using GalbeLix.State;
using GalbeLix.State.Enum;
using GalbeLix.State.SubState;
using Optional;
using Galvitia.Core;
using Galvitia.Service;
using Galvitia.Service.Data;
using Galvitia.Service.Helper;
using Galvitia.Service.Interface;
using Galvitia.State;
using Galvitia.State.Data;
using Galvitia.State.Enum;

namespace GalbeLix.Actor
{
	public partial class MainActor : IMainCommandHandler
	{
		private void ProcessWhiteboardStateStream(WhiteboardEventState state)
		{
			// A null state carries no event type, so it is ignored.
			if (state == null)
			{
				return;
			}

			// An exception in any case is logged with its event type here instead of escaping this
			// method.
			try
			{
				switch (state.EventType)
				{
					case WhiteboardEventType.PipeRequest:
						TryProcessPipeRequestTrigger(state.Parameter as PipeRequestTrigger);
						break;

					case WhiteboardEventType.StartCurrentMeeting:
						// A non-null Parameter is passed on as true; only a SharedConnectionState
						// parameter also copies server URL, meeting id, PINs and the whiteboard
						// flag into the current meeting.
						StartLightCurrentMeeting(state.Parameter != null);

						if (state.Parameter != null)
						{
							if (state.Parameter is SharedConnectionState sharedConn)
							{
								UpdateCurrentMeeting(current => current.With(
									null, null, null, null, null, null, true,
									authorizationServerUrl: sharedConn.ServerUrl,
									meetingId: sharedConn.MeetingId,
									pin: sharedConn.PIN,
									moderatorPin: sharedConn.ModeratorPIN,
									hasWhiteBoard: true));
							}
						}
						break;

					case WhiteboardEventType.StartSession:
					{
						Logger.Debug(
							$"Starting meeting from whiteboard interaction id '{state.Parameter ?? "<null>"}'");
						// A missing, blank or non-string parameter only starts a light meeting
						// with false and performs no check-in.
						if (string.IsNullOrWhiteSpace(state.Parameter as string))
						{
							StartLightCurrentMeeting(false);
						}
						else
						{
							// The parameter has the form type_id: the first segment is the type,
							// and the remaining segments are rejoined so that ids containing
							// underscores survive, e.g. "Room_abc_1" gives type "Room" and id
							// "abc_1".
							string typeStr = (state.Parameter as string).Split('_')[0];
							string meetingId = string.Join("_", (state.Parameter as string).Split('_').Skip(1));
							bool meetingFound = false;
							// An unparsable type segment falls back to Room.
							if (!Enum.TryParse(typeStr, out AppointmentType type))
							{
								type = AppointmentType.Room;
							}

							switch (type)
							{
								case AppointmentType.Room:
								{
									// Room meetings come from the meeting list stream, and an
									// empty Option is treated as no meetings.
									var meeting =
										_meetingListStream.Value.ValueOr(Enumerable.Empty<MeetingState>()).FirstOrDefault(
											m => m.Id == meetingId);
									if (meeting != null)
									{
										Logger.Debug("Start session mobile - room meeting found");
										CheckIn(meeting);
										meetingFound = true;
									}
								}
									break;

								case AppointmentType.Personal:
								{
									// Personal meetings are looked up in the shared calendar
									// rather than the room list.
									var meeting = _sharedCalendarCommandHandler.GetMeetings().FirstOrDefault(m => m.Id == meetingId);
									if (meeting != null)
									{
										Logger.Debug("Start session mobile - personal meeting found");
										CheckIn(meeting);
										meetingFound = true;
									}
								}
									break;
							}

							// A failed lookup only logs a warning; the cursor move and the
							// appointment refresh below still run.
							if (!meetingFound)
							{
								Logger.Warn("StartSession check-in not done: " + (state.Parameter as string));
							}
						}

						_systemResourceService.SetCursorOnPrimaryScreen();
						SendAppointmentsToMobileApps();
					}
						break;

					case WhiteboardEventType.StopCurrentMeeting:
						TerminateCurrentMeeting();
						SendAppointmentsToMobileApps();
						break;

					// The phone's end session, with its removeFromCalendar choice.
					case WhiteboardEventType.EndSession:
						// The cast yields null when the parameter is not a bool.
						TerminateCurrentMeeting(state.Parameter as bool?);
						SendAppointmentsToMobileApps();
						break;

					case WhiteboardEventType.SessionState:
						// Answers a session-state query by pushing the current state back through
						// the interaction service.
						_whiteboardInteractionService.SetSessionState(GetSessionState());
						break;

					case WhiteboardEventType.SwitchToHome:
						_popupCommandHandler.ClosePopups();
						LaunchHome();
						break;

					case WhiteboardEventType.OpenApplication:
						// Appointments are re-sent only when StartLightCurrentMeeting returns
						// true.
						if (StartLightCurrentMeeting())
						{
							SendAppointmentsToMobileApps();
						}

						// Picks the room meeting's id if it is checked in, otherwise the personal
						// meeting's id if that is checked in, otherwise null.
						string meetingIdOrId = StateStream.Value.ScreenState.CurrentRoomMeeting.Match(
							                      m => m.HasCheckin
								                      ? m.Id
								                      : StateStream.Value.ScreenState.CurrentPersonalMeeting.Match(
									                      pm => pm.HasCheckin ? pm.Id : null,
									                      () => null),
							                      () => StateStream.Value.ScreenState.CurrentPersonalMeeting.Match(
								                      pm => pm.HasCheckin ? pm.Id : null,
								                      () => null));
						// With no checked-in meeting, the application is tied to the light meeting
						// id instead.
						if (string.IsNullOrWhiteSpace(meetingIdOrId))
						{
							meetingIdOrId = StateStream.Value.ScreenState.LightMeetingId;
						}

						string appIdStr = state.Parameter as string;
						if (appIdStr != null)
						{
							// A string that is not a valid GUID makes the Guid constructor throw,
							// and the outer catch logs it; a non-string parameter launches
							// nothing.
							_applicationManagerCommandHandler.LaunchApplication(meetingIdOrId, new Guid(appIdStr));
						}

						break;

					case WhiteboardEventType.LaunchWhiteboard:
						if (StartLightCurrentMeeting())
						{
							SendAppointmentsToMobileApps();
						}

						LaunchWhiteboard(LaunchWhiteboardState.Undefined);
						break;

					case WhiteboardEventType.LaunchVideoConference:
					{
						// The return value is ignored here; appointments are sent later by the
						// launch callback.
						StartLightCurrentMeeting();

						var availConfSystems = _conferenceManagerCommandHandler.GetApplications();
						ConferenceSystemType? confType = null;
						IEnumerable<AttendeeState> participants = null;

						if (state.Parameter != null)
						{
							var videoConfState = state.Parameter as VideoConferenceState;
							if (videoConfState != null)
							{
								// Only a parsable conference type changes the selection, and the
								// application list is re-read afterwards so that it reflects that
								// selection.
								if (Enum.TryParse(videoConfState.ConferenceType, out ConferenceSystemType selConf))
								{
									confType = selConf;

									_conferenceManagerCommandHandler.SetSelected(selConf);
									availConfSystems = _conferenceManagerCommandHandler.GetApplications();
									SetupVideoConferenceSearchParticipants(selConf);
								}

								// Each participant string is used as both the first and third
								// AttendeeState argument, with an empty second argument.
								participants = videoConfState.Participants.Select(
									p => new AttendeeState(p, "", p));
							}
						}

						// The screen state gets doNotUpdateScreenState before the conference is
						// launched.
						_stateStream.OnNext(UpdateScreenState(_stateStream.Value, s => s.With(doNotUpdateScreenState: true)));

						// Runs once the launch reports an id and URL. It forwards the captured
						// conference type and participants, then refreshes the mobile
						// appointments.
						Action<string, string> callback = (id, url) =>
						{
							VideoMeetingLaunched(this,
								new LaunchedMeetingData { Id = id, Url = url, ConferenceSystem = confType, Attendees = participants });

							SendAppointmentsToMobileApps();
						};

						// The personal meeting is tried before the room meeting, unlike the id
						// lookup for applications. If neither exists, a placeholder meeting is
						// built from the light meeting id, the instant-meeting strings and
						// FreeRoomDelay.
						_stateStream.Value.ScreenState.CurrentPersonalMeeting.Match(meeting =>
							{
								meeting = meeting.With(null, null, null, null, null, participants);
								LaunchVideoConference(availConfSystems, meeting, callback);
							},
							() =>
							{
								_stateStream.Value.ScreenState.CurrentRoomMeeting.Match(meeting =>
				                		{
				                			meeting = meeting.With(null, null, null, null, null, participants);
				                			LaunchVideoConference(availConfSystems, meeting, callback);
				                		},
				                		() =>
				                		{
				                			var meeting = new MeetingState(_stateStream.Value.ScreenState.LightMeetingId, 
				                				VersionPropertiesDefinition.Instance.ReservationInstantString,
				                				VersionPropertiesDefinition.Instance.InstantMeetingString,
				                				DataProvider.FreeRoomDelay).With(null, null, null, null, null, participants);
				                			LaunchVideoConference(availConfSystems, meeting, callback);
				                		});
							});
					}
						break;

					case WhiteboardEventType.JoinVideoMeeting:
						// A join request is ignored while any meeting or light meeting is already
						// running.
						if (!StateStream.Value.ScreenState.HasCurrentMeeting && !StateStream.Value.ScreenState.IsLightMeetingStarted)
						{
							// The parameter is read dynamically, so a parameter without JoinId
							// throws at runtime and ends in the outer catch.
							var joinId = (string)((dynamic)state.Parameter).JoinId;
							if (!string.IsNullOrEmpty(joinId))
							{
								StartLightCurrentMeeting();

								var pw = ((dynamic)state.Parameter).JoinPassword;
								var conferenceType = ((dynamic)state.Parameter).ConferenceType;

								_stateStream.OnNext(UpdateScreenState(_stateStream.Value, s => s.With(doNotUpdateScreenState: true)));

								JoinVideoMeeting(joinId, pw, conferenceType);
							}
						}

						break;

					case WhiteboardEventType.StopVideoConference:
						// Only fake meetings are terminated here. A real personal meeting stops
						// the check, and the room meeting is consulted only when there is no
						// personal meeting.
						_stateStream.Value.ScreenState.CurrentPersonalMeeting.Match(pm =>
							{
								if (pm.IsFakeMeeting)
								{
									TerminateCurrentMeeting(true);
								}
							},
							() =>
							{
				                _stateStream.Value.ScreenState.CurrentRoomMeeting.Match(rm =>
				                {
				                	if (rm.IsFakeMeeting)
				                	{
				                		TerminateCurrentMeeting(true);
				                	}
				                },
				                () =>
				                {});
							});
						break;

					case WhiteboardEventType.LaunchHdmiPresentation:
						LaunchHdmiPresentation();
						break;

					case WhiteboardEventType.VideoConferenceToggleCamera:
						VideoConferenceToggleCamera();
						break;

					case WhiteboardEventType.VideoConferenceToggleShare:
						// A Tuple<bool, int> parameter sets sharing explicitly; any other
						// parameter falls back to a toggle with 1.
						var shareState = state.Parameter as Tuple<bool, int>;
						if (shareState != null)
						{
							VideoConferenceShare(shareState.Item1, shareState.Item2);
						}
						else
						{
							VideoConferenceToggleShare(1);
						}

						break;

					case WhiteboardEventType.GetVideoConferencesList:
						// The subscription is disposed right after Subscribe returns, so only a
						// value the stream emits synchronously during Subscribe reaches the
						// service.
						_conferenceSystemStream
							.Select(a => a.Applications)
							.Subscribe(s =>
							{
								// Only allowed systems are reported, named by their enum string.
								IEnumerable<string> availableSystems = s.Where(ss => ss.Allowed).Select(ss => ss.Type.ToString());
								_whiteboardInteractionService.SetVideoConferenceSystems(availableSystems);
							})
							.Dispose();
						break;

					case WhiteboardEventType.SearchVideoConferenceParticipants:
						if (state.Parameter != null)
						{
							if (state.Parameter is VideoConferenceState videoConfState)
							{
								if (Enum.TryParse(
									videoConfState.ConferenceType,
									out ConferenceSystemType selConf))
								{
									_conferenceManagerCommandHandler.SetSelected(selConf);
									SetupVideoConferenceSearchParticipants(selConf);
								}

								// Suggestions are fetched after any selection change above, using
								// the raw search term.
								IEnumerable<SearchUserData> users = SearchSuggestionProvider.Default
									.GetSuggestions(videoConfState.SearchTerm);

								_whiteboardInteractionService.SetSearchParticipants(users);
							}
						}
						break;

					case WhiteboardEventType.RefreshApplicationList:
						SendApplicationsToMobileApps();
						break;
					
					// Both unlocking the station and running the screensaver only start a light
					// meeting with false.
					case WhiteboardEventType.UnlockStation:
						StartLightCurrentMeeting(false);
						break;

					case WhiteboardEventType.RunOsscreensaver:
						StartLightCurrentMeeting(false);
						break;

					case WhiteboardEventType.CloseNotification:
						_popupCommandHandler.ClosePopups();
						break;

					case WhiteboardEventType.RedirectNotification:
						_popupCommandHandler.ClosePopups();
						break;

					case WhiteboardEventType.SendConfigurationToMobileApp:
						SendConfigurationToMobileApps();
						break;

					case WhiteboardEventType.OpenPopup:
						// PopupEnum.None is given as the fallback for the conversion.
						_popupCommandHandler.OpenPopup(Converter.ToEnum(state.Parameter, PopupEnum.None));
						break;

					case WhiteboardEventType.ClosePopup:
						_popupCommandHandler.ClosePopups();
						break;

					case WhiteboardEventType.SendLightInstantMeetingInformation:
						SendCanStartInstantMeetingToMobileApps();
						SendAppointmentsToMobileApps();
						break;

					case WhiteboardEventType.AddParticipantsToReservation:
					{
						if (state.Parameter != null)
						{
							// Only a string array is accepted, and each entry is used as both the
							// first and third attendee argument.
							if (state.Parameter is string[])
							{
								var participantsArr = state.Parameter as string[];
								AddParticipantsAndSendMail(
									participantsArr.Select(p => new AttendeeState(p, "", p)).ToList());
							}
						}
					}
						break;

					case WhiteboardEventType.RemoveAppointment:
					{
						var idWithprefix = state.Parameter as string;

						// Ids without an underscore are ignored. The prefix is dropped without
						// being inspected, and only the room meeting list is searched.
						if (idWithprefix.Split('_').Length > 1)
						{
							string meetingId = string.Join("_", idWithprefix.Split('_').Skip(1));
							var meeting =
								_meetingListStream.Value.ValueOr(Enumerable.Empty<MeetingState>()).FirstOrDefault(
									m => m.Id == meetingId);

							if (meeting != null)
							{
								Logger.Debug("Remove appointment from mobile app");
								_roomCalendarCommandHandler.TerminateMeeting(meeting, false, true);
								SendAppointmentsToMobileApps();
							}
						}
					}
						break;

					case WhiteboardEventType.LaunchWebApp:
						var webappURL = state.Parameter as string;
						if (webappURL != null)
						{
							// A null result means the URL matches no known conference system, so
							// it is opened as a session application under the resolved meeting id.
							var webAppConfType = GetConfedrenceType(webappURL);
							if (webAppConfType == null)
							{
								StartLightCurrentMeeting();
								var meetingIdOrMobileID =
									StateStream.Value.ScreenState.CurrentRoomMeeting.Match(
										m => m.HasCheckin
											? m.Id
											: StateStream.Value.ScreenState.CurrentPersonalMeeting.Match(
												pm => pm.HasCheckin ? pm.Id : null,
												() => null),
										() => StateStream.Value.ScreenState.CurrentPersonalMeeting.Match(
											pm => pm.HasCheckin ? pm.Id : null,
											() => null));
								if (string.IsNullOrWhiteSpace(meetingIdOrMobileID))
								{
									meetingIdOrMobileID = StateStream.Value.ScreenState.LightMeetingId;
								}

								_systemResourceService.LaunchSessionApplicationAsync(meetingIdOrMobileID, webappURL);
							}
							else if (!StateStream.Value.ScreenState.HasCurrentMeeting &&
							         !StateStream.Value.ScreenState.IsLightMeetingStarted)
							{
								StartLightCurrentMeeting();
								_stateStream.OnNext(UpdateScreenState(_stateStream.Value, s => s.With(doNotUpdateScreenState: true)));
								StartJoinVideoMeeting(webAppConfType.Value, webappURL);
							}
						}

						break;
				}
			}
			catch (Exception e)
			{
				// The exception is swallowed after logging, so a failing event has no effect
				// beyond this log entry.
				Logger.Error(e, "ProcessWhiteboardStateStream: " + state.EventType);
			}
		}

		/// <summary>
		/// Returns the first conference system whose pattern matches the URL. If a system defines
		/// HostUrlRegex, only a case-insensitive regex match counts. Otherwise a case-insensitive
		/// substring match on HostUrl is used, except for the entry described as "velvevo". Order
		/// matters, because earlier entries win.
		/// </summary>
		private ConferenceSystemType? GetConfedrenceType(string url)
		{
			// Only the first 21 entries of ConferenceSystems are examined, in list order.
			for (int i = 0; i < 21; i++)
			{
				var systemUrl = JoinOnlineTypes.ConferenceSystems[i].HostUrl;
				// The description is lowercased so that the exclusion test is case-insensitive.
				var systemName = JoinOnlineTypes.ConferenceSystems[i].Description.ToLowerInvariant();
				var regex = JoinOnlineTypes.ConferenceSystems[i].HostUrlRegex;

				if (!string.IsNullOrEmpty(regex))
				{
					// A new Regex is built for each entry on every call.
					if (new Regex(regex, RegexOptions.IgnoreCase).IsMatch(url))
					{
						return JoinOnlineTypes.ConferenceSystems[i].Type;
					}
				}
				else if ((url.IndexOf(systemUrl, StringComparison.InvariantCultureIgnoreCase) >= 0) && (systemName != "velvevo"))
				{
					return JoinOnlineTypes.ConferenceSystems[i].Type;
				}
			}

			// Reached when none of the examined entries matches the URL.
			return null;
		}
	}
}
