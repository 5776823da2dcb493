using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using Galvitia.Core;
using Galvitia.Core.Helpers;
using Galvitia.Service;
using Galvitia.Service.Data;
using Galvitia.Service.Helper;
using Galvitia.State;
using GalbeLix.Actor.Interface;
using GalbeLix.Service;
using GalbeLix.State;
using GalbeLix.State.Data;
using GalbeLix.State.Enum;
using GalbeLix.State.SubState;
using Timer = System.Timers.Timer;

namespace GalbeLix.Actor
{
    public partial class MainActor
    {
        private readonly MainActorContext _actorContext;
        private readonly ILocalizationCommandHandler _localizationCommandHandler;
        private Timer _timerCalendar;

        /// <summary>
        /// Publishes the room meetings and the connected user's meetings and picks the current and next meeting from
        /// them. A missing room list (calendar not read yet) keeps the meetings shown so far; the first list read ends
        /// the first load.
        /// </summary>
        private void SetCurrentMeeting(IEnumerable<MeetingState> meetings, SharedCalendarState sharedCalendarState)
        {
            var mainState = _stateStream.Value.With(meetings: meetings?.ToList(), personalMeetings: sharedCalendarState.PersonalMeetings);
            if (meetings != null)
            {
                mainState = mainState.With(screenState: mainState.ScreenState.With(firstLoadHasFinished: true));
            }

            _stateStream.OnNext(UpdateScreenState(mainState, sharedCalendarState));
            SendAppointmentsToMobileApps();
        }

        /// <summary>
        /// Turns the running conference's screen sharing on when it is off (asking for the screen when
        /// none is given and there are several) and off when it is on.
        /// </summary>
        public void VideoConferenceToggleShare(int monitorIndex)
        {
            VideoConferenceToggleShareInternal(GetCurrentVideoConferenceData().IsSharing, (activate, index, onComplete) => VideoConferenceShare(activate, index), monitorIndex);
        }

        /// <summary>
        /// Sends the localized message to the occupation light with the given serial number; nothing is sent when no
        /// device is configured.
        /// </summary>
        private async Task<bool> SendOccupationMessage(string deviceSn, string messageResId)
        {
            if (string.IsNullOrWhiteSpace(deviceSn))
                return false;

            return await PipeWorkerService.Default.TrySendAsync(new PipeKeyMessage("OccupationMessage",
                new { DeviceSn = deviceSn, Message = LocalizationHelper.GetLocalization(messageResId) }));
        }

        /// <summary>
        /// The whiteboard's requests are answered by the main screen, which receives the same events; the actor only
        /// logs them.
        /// </summary>
        private void TryProcessPipeRequestTrigger(PipeRequestTrigger requestTrigger)
        {
            Logger.Debug($"Whiteboard request: {requestTrigger?.Request?.RequestKey}");
        }

        /// <summary>
        /// A request or event from the whiteboard app or the Pod.
        /// </summary>
        private void WhiteboardServiceMessageReceived(WhiteboardEventState state)
        {
            Logger.Info($"Whiteboard App action: {state.EventType} ({state.Parameter}).");

            ProcessWhiteboardStateStream(state);
        }

        private void CurrentLanguageChanged(string lang)
        {
            _stateStream.OnNext(_stateStream.Value.With(localizationState: _stateStream.Value.LocalizationState.With(selectedLanguage: lang)));

            // A language change is written to the configuration file immediately,
            // so it survives a restart.
            _systemResourceCommandHandler.SaveConfigurationToFile(_stateStream.Value);
        }

        private void WhiteboardAppWebsocketStatusChanged(bool started)
        {
            if (started)
            {
                Logger.Info("Whiteboard app started. Synchronizing...");

                // The Pod's menu lists the room's applications the launcher shows (not the hidden per-language email entries).
                _whiteboardInteractionService
                    .SetPodPluginSettings(
                        keepAlive: DataProvider.KeepMobileSessionAlive,
                        productVersion: VersionPropertiesDefinition.Instance.Version.ToString(),
                        screenDefinitions: DataProvider.ScreenDefinitions,
                        appList: _stateStream.Value.ApplicationManagerState.Applications.Where(a => (a as EmailApplicationState)?.ShowInLauncherApps != false).OrderBy(a => a.OrderInList)
                            .Select(a => new { a.Id, a.Name, Icon = a.IconValue }).ToList()
                    );
            }
        }

        /// <summary>
        /// The phone user's RMS token was emptied (the user left).
        /// </summary>
        private void TerminateAllMeetings(string token)
        {
            // Only an empty or whitespace token triggers this cleanup; any real
            // token is ignored.
            if (string.IsNullOrWhiteSpace(token))
            {
                try
                {
                    if (DataProvider.KeepMobileSessionAlive)
                    {
                        MeetingState personalCurrentMeeting = null;

                        // Relies on the shared calendar stream delivering its
                        // current value synchronously on subscribe, otherwise the
                        // meeting would still be null at the check below.
                        _sharedCalendarStateStream.Subscribe(c =>
                        {
                            personalCurrentMeeting = c.PersonalMeetings.FirstOrDefault(m => m.HasCheckin);
                        });

                        if (personalCurrentMeeting != null)
                        {
                            // The checked-in personal meeting is re-added as a
                            // local copy of a personal meeting
                            // (isFakeFromInstantPersonal) and flagged to skip the calendar server,
                            // so the room list keeps it while the shared state is
                            // cleared.
                            var m = personalCurrentMeeting.With(isFakeFromInstantPersonal: true).WithFlag("IgnoreExchange", true);

                            var newList = _meetingListStream.Value.ValueOr(Enumerable.Empty<MeetingState>()).ToList();
                            newList.Add(m);
                            _roomCalendarCommandHandler.UpdateMeetingList(newList);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "MainActor.DisconnectUser");
                }

                // Shared state is cleaned even when preserving the meeting
                // failed, because the exception is only logged.
                _sharedCalendarCommandHandler.CleanRMSState();
            }
        }

        private void IsInMeetingChanged(bool v)
        {
            _whiteboardInteractionService.SetSessionState(v ? "HasCurrentMeeting" : "Free");
        }

        /// <summary>
        /// The room calendar is fetched at start, then refreshed by the timers.
        /// </summary>
        private void StartCalendarTimers()
        {
            _roomCalendarCommandHandler.FindTodayRoomAppointment();

            _timerCalendar = new Timer();
            // Calendar refresh is clamped to at least ten seconds; with a configured value of 3000
            // the timer still waits 10000 ms.
            _timerCalendar.Interval = Math.Max(DataProvider.CalendarRefreshInterval, 10_000);
            _timerCalendar.AutoReset = false;
            // The room calendar is fetched when it elapses, then it is started again: the refresh
            // the clamp above speaks of (CalendarActor's running flag keeps fetches apart).
            _timerCalendar.Elapsed += (s, e) =>
            {
                _roomCalendarCommandHandler.FindTodayRoomAppointment();
                _timerCalendar.Start();
            };
            _timerCalendar.Start();

            // The repeating refresh timer exists only when the interval exceeds ten seconds, and
            // it skips the lookup while no user is connected.
            if (DataProvider.CalendarRefreshInterval > 10_000)
            {
                Timer timerCalendarDelay = new Timer();
                timerCalendarDelay.Interval = DataProvider.CalendarRefreshInterval;
                timerCalendarDelay.AutoReset = true;
                timerCalendarDelay.Elapsed += delegate
                {
                    if (!_isUserConnected) return;
                    try
                    {
                        _roomCalendarCommandHandler.FindTodayRoomAppointment();
                    }
                    finally
                    {

                    }
                };
                timerCalendarDelay.Start();
            }
        }

        private void ConnectedStorageListChanged(IEnumerable<StorageEnum> storages)
        {
            // Each storage flag is true only when that enum value appears in the emitted set;
            // an empty set clears all three flags.
            var dropBoxConnected = storages.Contains(StorageEnum.DropBox);
            var oneDriveConnected = storages.Contains(StorageEnum.OneDrive);
            // The nine leading nulls leave the other state parts unchanged, so only the three
            // storage flags are replaced.
            _stateStream.OnNext(_stateStream.Value.With(
                null, null, null, null, null, null, null, null, null,
                dropBoxIsConnected: dropBoxConnected,
                googleDriveIsConnected: storages.Contains(StorageEnum.GoogleDrive),
                oneDriveIsConnected: oneDriveConnected
            ));
        }

        private void UserIdChanged(string userId)
        {
            _connectedUserId = userId;
            TryUpdateLeaveMeetingPopup();
        }

        private void OverridenUserNameChanged(string userName)
        {
            _connectedUserName = userName;
            TrySendUserSessionInfo();
        }

        private void EmailChanged(string userEmail)
        {
            _connectedUserEmail = userEmail;
            TrySendUserSessionInfo();
        }

        private void UserAvatarChanged(byte[] userAvatar)
        {
            if (userAvatar != null && userAvatar.Length > 0)
            {
                // Avatars are recompressed and resized to 200 by 200 before
                // Base64 encoding; an empty or null array clears the avatar
                // instead.
                var bytes = ImageHelper.CompressAndResizeByteImage(50, 200, 200, userAvatar);
                _connectedUserAvatar = Convert.ToBase64String(bytes);
            }
            else
            {
                _connectedUserAvatar = null;
            }

            TrySendUserSessionInfo();
        }

        private void SharedCalendarUserConnectionState(bool isUserConnected)
        {
            _isUserConnected = isUserConnected;

            // On sign-out every user field is reset and a pending
            // save-then-disconnect is dropped, so the next user never inherits
            // them.
            if (isUserConnected == false)
            {
                _connectedUserId = string.Empty;
                _connectedUserName = string.Empty;
                _connectedUserEmail = string.Empty;
                _connectedUserAvatar = string.Empty;

                _disconnectAfterSaving = false;
            }

            TrySendUserSessionInfo();
            TryUpdateLeaveMeetingPopup();
        }

        private void AppsListingChanged(ApplicationManagerState applicationManagerState)
        {
            _stateStream.OnNext(_stateStream.Value.With(applicationManagerState: applicationManagerState));
        }

        private void AppsAllowingChanged(ConferenceSystemState state)
        {
            _stateStream.OnNext(_stateStream.Value.With(conferenceSystemState: state));
        }

        private void StateValueNexted(MainState m)
        {
            // The helper language is set before the new state is published, so subscribers see
            // strings in the new language.
            LocalizationHelper.CurrentLanguage = m.LocalizationState.SelectedLanguage;
            _stateStream.OnNext(
                _stateStream.Value.With(
                    localizationState: _stateStream.Value.LocalizationState.With(selectedLanguage: m.LocalizationState.SelectedLanguage),
                    configurationValues: m.ConfigurationValues
                ));
        }

        private void NotifyAnotherMeetingExtension(object sender, ElapsedEventArgs e)
        {
            // Counts down in one-second steps; the event fires on the tick after the countdown
            // reaches zero, then the timer stops.
            if (_extendCountdown == TimeSpan.Zero)
            {
                _timerExtendCountdown.Stop();
                ExtendTimeElapsed?.Invoke(sender, e);
            }
            else
            {
                _extendCountdown = _extendCountdown.Subtract(TimeSpan.FromSeconds(1));
            }

        }

        private void UserIdleTimeout(object sender, ElapsedEventArgs e)
        {
            try
            {
                // A meeting starting within five minutes either way suppresses the screensaver
                // and closes it if it is showing.
                if (_stateStream.Value.Meetings.Select(m => m.TimeSlot.StartDate.Subtract(DateTime.Now).TotalMinutes).Any(minutes => minutes >= -5 && minutes <= 5))
                {
                    if (_popupCommandHandler.CurrentPopup().Key == PopupEnum.Screensaver)
                    {
                        _popupCommandHandler.ClosePopups();
                    }
                }
                else if (Galvitia.Service.Helper.Interop.GetIdleTime().TotalSeconds > 120
                         && _stateStream.Value.ScreenState.FirstLoadHasFinished
                         && _stateStream.Value.ScreenState.IsLightMeetingStarted == false
                         && _stateStream.Value.Meetings.Any(m => m.HasCheckin) == false
                         && _stateStream.Value.PersonalMeetings.Any(m => m.HasCheckin) == false)
                {
                    _popupCommandHandler.OpenPopup(PopupEnum.Screensaver, DataProvider.DigitalSignageUrl);
                    return;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "TimerUserIdle.Elapsed");
            }

        }
    }
}
