using GalbeLix.State.Enum;
using GalbeLix.State.SubState;
using Galvitia.Service;
using Galvitia.Service.Data;
using Galvitia.Service.Helper;
using Galvitia.State;
using Galvitia.State.Data;
using Galvitia.State.Enum;
using GalbeLix.Service;
using GalbeLix.State;
using GalbeLix.State.Data;
using Newtonsoft.Json;
using Optional;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GalbeLix.Actor
{
    public partial class MainActor 
    {
        #region Methods

        #region State Mainpulative Fucntion

        /// <summary>
        /// Each step reassigns mainState from With, so later steps read what earlier steps set; for
        /// example, the running-meeting check below reads the CurrentRoomMeeting stored a few lines
        /// above.
        /// </summary>
        private MainState UpdateScreenState(MainState mainState, SharedCalendarState sharedCalendarState)
        {
            // Set Personal meeting
            var personalMeetings = sharedCalendarState.PersonalMeetings;

            MeetingState currentPersonalMeeting = null;

            if (personalMeetings.Any())
            {
                // The current personal meeting is the first checked-in one, so it can stay null
                // even when the list is not empty; SomeNotNull then stores None.
                currentPersonalMeeting = personalMeetings.FirstOrDefault(c => c.HasCheckin);
                var nextPersonalMeeting = personalMeetings
                    .Where(meeting => meeting.TimeSlot.StartDate > DateTime.Now
                                      && meeting != currentPersonalMeeting)
                    .FirstOrDefault();

                mainState = mainState.With(
                    screenState: mainState.ScreenState.With(
                        currentPersonalMeeting: currentPersonalMeeting.SomeNotNull()));
            }
            else
            {
                mainState = mainState.With(
                    screenState: mainState.ScreenState.With(
                        currentPersonalMeeting: Option.None<MeetingState>()));
            }

            // get current meeting
            MeetingState currentRoomMeeting = mainState.Meetings.Where(meeting => meeting.HasCheckin
                                                                                  && (meeting.CanJoinRoom
                                                                                      || meeting.ExtraBooleanFlags[
                                                                                          "IgnoreExchange"]
                                                                                  )
                ).FirstOrDefault();

            // The next room meeting must start after the current room meeting, or after now if
            // there is none, and must not be that meeting. The current room meeting is the first
            // checked-in meeting that can join the room or has the IgnoreExchange flag. The sort
            // is stable and puts checked-in meetings first: with A at 10:00 unchecked and B at
            // 11:00 checked in, B is chosen.
            var nextRoomMeeting = mainState.Meetings
                                      .Where(meeting => meeting.TimeSlot.StartDate > (currentRoomMeeting?.TimeSlot.StartDate ?? DateTime.Now)
                                                        && meeting != currentRoomMeeting)
                                      .OrderByDescending(c => c.HasCheckin)
                                      .FirstOrDefault();

            mainState = mainState.With(
                screenState: mainState.ScreenState.With(
                    currentRoomMeeting: currentRoomMeeting.SomeNotNull(),
                    nextRoomMeeting: nextRoomMeeting.SomeNotNull()));

            // With no current room meeting the ?. chain gives null and ?? turns it into false, so
            // the popup is only considered when the flag is true.
            if (currentRoomMeeting?.ExtraBooleanFlags["MustCheckExtend"] ?? false)
            {
                var popupKeyValue = _popupCommandHandler.CurrentPopup();
                // While the expiration popup is already showing, repeated state updates neither
                // restart the countdown nor resend the request.
                if (popupKeyValue.Key != PopupEnum.RoomExpirationPopUp)
                {
                    // The countdown, and the end date sent below, start with this meeting's popup.
                    GetExtendCurrentMeetingCountdown();
                    _popupCommandHandler.OpenPopup(PopupEnum.RoomExpirationPopUp);
                    var endDate = _countdownEndDate.ToUniversalTime().ToString("o");
                    // The extension is sent in seconds; for example, a MeetingExtensionTime of 15
                    // minutes sends 900.
                    var extendedTime = TimeSpan.FromMinutes(DataProvider.MeetingExtensionTime).TotalSeconds;
                    var data = new { endDate, extendedTime };
                    _whiteboardInteractionService.SendRequest(new PipeClientRequest
                    {
                        RequestKey = "OpenMeetingExpirationPopUp",
                        RequestData = data,
                        AttendResponse = false,
                        RequestId = Guid.NewGuid()
                    });
                }
            }

            // Current meetings are only picked when HasCheckin is true, so any current meeting or
            // a started light meeting counts as running.
            if (mainState.ScreenState.CurrentRoomMeeting.Match(m => m.HasCheckin, () => false) ||
                mainState.ScreenState.CurrentPersonalMeeting.Match(m => m.HasCheckin, () => false) ||
                mainState.ScreenState.IsLightMeetingStarted)
            {
                // Clearing the flag re-arms the one-time teardown for the next time nothing is
                // running.
                _updatedEndScreenState = false;

                // When both are set, the personal meeting wins as the meeting reported when it
                // ends.
                if (currentPersonalMeeting != null)
                {
                    _lastRunningMeeting = currentPersonalMeeting;
                }
                else if (currentRoomMeeting != null)
                {
                    _lastRunningMeeting = currentRoomMeeting;
                }
            }
            else
            {
                mainState = mainState.With(isCollocatedLightMeeting: false);
                // Only the first update with nothing running does the teardown; later updates skip
                // it until a meeting runs again and resets the flag.
                if (!_updatedEndScreenState)
                {
                    _updatedEndScreenState = true;

                    _whiteboardInteractionService.CloseCurrentMeeting(string.Empty, false);
                    CloseProcessLaunchedInSession();

                    _meetNowId = string.Empty;
                    _meetNowUrl = string.Empty;
                    _meetNowAv = ConferenceSystemType.Uninitialized;
                    // Clears the meet-now flag and the light and quick-start started flags along
                    // with the meet-now fields above.
                    mainState = mainState.With(joinMeetNow: false, screenState: mainState.ScreenState.With(
                                                    isLightMeetingStarted: false,
                                                    isQuickStartMeetingStarted: false
                                                ));

                    if (_lastRunningMeeting != null)
                    {
                        // The stats are sent on a background task, so this method returns without
                        // waiting. The lambda reads the _lastRunningMeeting field when it runs,
                        // not when it is queued, and clears it after sending.
                        Task.Run(async () =>
                        {
                            // The people counts are sent as 0 when people counting is disabled;
                            // ScheduleType is sent as its int value.
                            await PipeWorkerService.Default.TrySendAsync(new PipeKeyMessage("StatsMeetingEnded",
                                new
                                {
                                    _lastRunningMeeting.Id,
                                    EndedAt = DateTimeOffset.Now,
                                    _lastRunningMeeting.TimeSlot.StartDateOffset,
                                    _lastRunningMeeting.TimeSlot.EndDateOffset,
                                    _lastRunningMeeting.Title,
                                    ScheduleType = (int) _lastRunningMeeting.ScheduleType,
                                    MinimumCount = DataProvider.PeopleCountEnabled ? PeopleCountHelper.Instance.MinimumCount : 0,
                                    MaximumCount = DataProvider.PeopleCountEnabled ? PeopleCountHelper.Instance.MaximumCount : 0,
                                    AverageCount = DataProvider.PeopleCountEnabled ? PeopleCountHelper.Instance.AverageCount : 0,
                                    DataProvider.PeopleCountRoomCapacity
                                }));

                            _lastRunningMeeting = default;
                        });
                    }
                }
            }

            // Trimming happens last, so the current and next meetings are chosen from the full
            // list. For example, a limit of 3 with 5 meetings keeps the first 3; a limit of 0 or
            // less keeps them all.
            if (DataProvider.MaxMeetingsInList > 0)
            {
                mainState = mainState.With(meetings: mainState.Meetings?.Take(DataProvider.MaxMeetingsInList));
            }

            return mainState;
        }

        /// <summary>
        /// Calls are coalesced: each call cancels the previous pending wait, so only the last call
        /// within the delay (250 ms by default) goes on. A cancelled Task.Delay throws, and the
        /// empty catch swallows it along with any other exception.
        /// </summary>
        private async void TryUpdateLeaveMeetingPopup(TimeSpan? delay = default)
        {
            try
            {
                CancellationToken ct;
                // The lock makes cancelling, disposing and replacing the shared token source one
                // step for concurrent callers.
                lock (_lock)
                {
                    updateLeaveMeetingCTS?.Cancel();
                    updateLeaveMeetingCTS?.Dispose();

                    updateLeaveMeetingCTS = new CancellationTokenSource();
                    ct = updateLeaveMeetingCTS.Token;
                }

                if (!delay.HasValue)
                    delay = TimeSpan.FromMilliseconds(250);

                await Task.Delay(delay.Value, ct);

                var popupKeyValue = _popupCommandHandler.CurrentPopup();
                // Acts only when the saving-preparation popup is open with a
                // WhiteboardMeetingState payload that is not busy.
                if (popupKeyValue.Key == PopupEnum.WhiteboardSavingPreparationPopup)
                {
                    if (popupKeyValue.Value is WhiteboardMeetingState newState)
                    {
                        if (!newState.IsBusy)
                        {
                            // Update the permitting to save for the new agenda
                            if (_isUserConnected && string.IsNullOrEmpty(_connectedUserId))
                                newState.CanSave = false;
                            else
                                newState.CanSave = newState.InitialCanSave;

                            // open popup
                            _popupCommandHandler.OpenPopup(PopupEnum.WhiteboardSavingPreparationPopup, newState);

                            // The disconnect-after-saving flag is set before the save starts, and
                            // only when the user is connected, there is data and saving is
                            // allowed.
                            if (_isUserConnected && newState.HasData && newState.CanSave)
                            {
                                _disconnectAfterSaving = true;

                                WhiteboardSaveToWorkspace();
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uses the same delay-and-cancel pattern as TryUpdateLeaveMeetingPopup but with its own
        /// token source, so the two never cancel each other.
        /// </summary>
        private async void TrySendUserSessionInfo(TimeSpan? delay = default)
        {
            try
            {
                CancellationToken ct;
                lock (_lock)
                {
                    if (sendUserInfoCTS != default)
                    {
                        sendUserInfoCTS.Cancel();

                        sendUserInfoCTS.Dispose();
                    }

                    sendUserInfoCTS = new CancellationTokenSource();

                    ct = sendUserInfoCTS.Token;
                }

                if (!delay.HasValue)
                    delay = TimeSpan.FromMilliseconds(250);

                await Task.Delay(delay.Value, ct);

                if (_isUserConnected)
                {
                    // Name falls back to "Guest", an empty email becomes an empty string, and an
                    // empty avatar is sent as null.
                    var connectedUserSessionInfo = new
                    {
                        Name = _connectedUserName ?? "Guest",
                        Email = string.IsNullOrEmpty(_connectedUserEmail) ? string.Empty : _connectedUserEmail,
                        Avatar = string.IsNullOrEmpty(_connectedUserAvatar) ? default : _connectedUserAvatar
                    };

                    _whiteboardInteractionService.SendRequest(new PipeClientRequest
                    {
                        RequestKey = "SetConnectedUser",
                        RequestData = connectedUserSessionInfo,
                        AttendResponse = false,
                        RequestId = Guid.NewGuid()
                    });
                }
                else
                {
                    // When no user is connected, the same request is sent with null data.
                    _whiteboardInteractionService.SendRequest(new PipeClientRequest
                    {
                        RequestKey = "SetConnectedUser",
                        RequestData = default,
                        AttendResponse = false,
                        RequestId = Guid.NewGuid()
                    });
                }
            }
            catch
            {
            }
        }

        #endregion

        #region Reactive Helpers

        /// <summary>
        /// Overload that applies a function to the current ScreenState and stores its result.
        /// </summary>
        private MainState UpdateScreenState(MainState mainState, Func<ScreenState, ScreenState> updater)
        {
            return mainState.With(screenState: updater(mainState.ScreenState));
        }

        private void ChangeStream(Func<ScreenState, ScreenState> screenStateModifier)
        {
            // Reads the latest value of the stream, applies the modifier to its screen state and
            // publishes the new MainState.
            var mainState = _stateStream.Value;
            mainState = mainState.With(screenState: screenState => screenStateModifier(screenState));
            _stateStream.OnNext(mainState);
        }

        private void ClearVideoConferenceSearchParticipants()
        {
            // Replaces the participant search results with an empty sequence rather than null.
            _stateStream.OnNext(_stateStream.Value.With(
                searchUserData: Enumerable.Empty<SearchUserData>()));
        }

        #endregion

        #region Helpers

        private MeetingState CreateFakeMeetingState(DateTime startDate, DateTime endDate, AppointmentType appointmentType)
        {
            MeetingState meeting = MeetingHelper.Convert(new RoomAppointment
            {
                Subject = VersionPropertiesDefinition.Instance.InstantMeetingString,
                Start = startDate,
                End = endDate,
                Organizer = new MeetingRequestPerson
                {
                    Email = DataProvider.RoomEmail,
                    FullName = DataProvider.RoomName
                }
            }, appointmentType, DataProvider.CanJoinDelay, string.Empty, default(CalendarProviderType),
                ConferenceSystemType.Uninitialized, DataProvider.FreeRoomDelay);

            // Marking it checked in makes it eligible for the checked-in meeting selection in
            // UpdateScreenState.
            meeting = meeting.With(isFakeMeeting: true, hasCheckin: true, canJoinDelay: 0);

            return meeting;
        }

        private void SendApplicationsToMobileApps()
        {
            // For a non-email app the cast yields null and null != false holds, so it is kept; an
            // email app is dropped only when ShowInLauncherApps is false.
            var data = _stateStream.Value.ApplicationManagerState.Applications
                .Where(a => (a as EmailApplicationState)?.ShowInLauncherApps != false)
                .OrderBy(a => a.OrderInList)
                .Select(a => new
                {
                    Id = a.Id,
                    Name = a.Name,
                    IconValue = a.IconValue
                }).ToList();

            _whiteboardInteractionService.SetApplications(data);
        }

        private void SendConfigurationToMobileApps()
        {
            // The configuration object is passed on unchanged.
            object data = GetConfiguration();

            _whiteboardInteractionService.SetConfiguration(data);
        }
        #endregion

        #endregion
    }
}
