/*
 * Declares the state of the main room screen view model: the reactive properties and commands that
 * the view binds to and that the constructor in the other part fills and subscribes, plus
 * read-only settings taken from DataProvider. It also answers requests coming from the whiteboard
 * over the pipe: whiteboard events are filtered to pipe requests, dispatched by request key, and
 * answered with values from this view model or the whiteboard pipe state, such as the card
 * visibility, the join link, and the connection URL with a dashed passcode and its expiry time.
 */
using CoreLibraries.Common;
using ReactiveObject = ReactiveUI.ReactiveObject;
using Reactive.Bindings;
using Galvitia.Service.Actors.Interface;
using Galvitia.Service.Data;
using Galvitia.State;
using Galvitia.State.Enum;
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using GalbeLix.Service;
using GalbeLix.State.SubState;
using GalbeLix.ViewModel.SubViewModel;

namespace GalbeLix.ViewModel
{
    public partial class MainScreenVM : ReactiveObject
    {
        /// <summary>
        /// Time of the last passcode emission; the QR timer computes the passcode age from it and
        /// the connection info reports expiry as this time plus QrTickSeconds.
        /// </summary>
        public DateTime lastUniquePassUpdate;
        /// <summary>
        /// Lifetime of a passcode in seconds: 100% of the progress tick at 60 s, and the stall
        /// check triggers past 150%, i.e. after 90 s.
        /// </summary>
        private static int QrTickSeconds = 60;
        /// <summary>
        /// Assigned in the constructor.
        /// </summary>
        private IWhiteboardPipeServerCommandHandler _whiteboardPipeServerCommandHandler;
        /// <summary>
        /// Assigned in the constructor; read when answering GetUserConnectionInfo.
        /// </summary>
        private IObservable<WhiteboardPipeState> _whiteboardPipeServerStream;
        /// <summary>
        /// Raised when the whiteboard asks to set the user card visibility, carrying the requested
        /// boolean.
        /// </summary>
        public ParamEventHandler<bool> RaiseToggleQr;

        #region State properties
        public ReactiveProperty<Uri> BackgroundPicture { get; }
        public ReactiveProperty<string> RoomName { get; }
        public ReactiveProperty<System.Windows.Media.Brush> QRJoin { get; }
        public ReactiveProperty<string> UniquePassCode { get; }
        public ReactiveProperty<LocalizationLanguageState> LanguageSelected { get; }
        public ReactiveProperty<IEnumerable<LocalizationLanguageVM>> Languages { get; }
        public ReactiveProperty<IEnumerable<ApplicationVM>> Applications { get; }
        public ReactiveProperty<IEnumerable<ConferenceSystemVM>> ConferenceSystems { get; }
        #endregion

        public string ProductName => "Example Room Suite";
        /// <summary>
        /// Also returned to the whiteboard for the "JoinLink" request.
        /// </summary>
        public string JoinLink => "meetlink.example";
        public System.Windows.Media.ImageSource OverrideDefaultLogo { get; }

        public string WifiSSID => DataProvider.WifiSSID;
        public string WifiPassword => DataProvider.WifiPassword;
        /// <summary>
        /// Wi-Fi details are shown only when the SSID and password are both non-blank and the
        /// display flag is on.
        /// </summary>
        public bool ShowWifiData => !string.IsNullOrWhiteSpace(DataProvider.WifiSSID) && !string.IsNullOrWhiteSpace(DataProvider.WifiPassword) && DataProvider.ShowWifiData;

        public bool CanDisplayLaunchHdmiPresentation { get; }
        public bool CrestronEnabled => DataProvider.CrestronEnabled;
        public bool BarcoEnabled => DataProvider.WiredHdmiWithBarco;
        public string AppName => "Example Room Suite";

        public ReactiveProperty<MeetingVM> RunningMeeting { get; }
        public ReactiveProperty<IEnumerable<MeetingVM>> UpcomingRoomMeetings { get; }
        public bool HasCalendarProvider => !string.IsNullOrEmpty(DataProvider.CalendarProvider);
        public bool IsStandalone { get; }
        public ReactiveProperty<int> ExtendCurrentMeetingCountdown { get; }
        public bool ExtendCurrentMeetingCountdownEnabled { get; }
        public ReactiveProperty<IEnumerable<ToastMessageVM>> ToastMessages { get; }
        public ReactiveProperty<IEnumerable<SearchUserData>> InstantMeetingParticipants { get; }
        /// <summary>
        /// Passcode age as a 0..100 percentage, updated every second by the constructor's timer.
        /// </summary>
        public ReactiveProperty<double> UniquePassCodeTick { get; } = new ReactiveProperty<double>(0);
        public ReactiveCommand ExitApplication { get; } = new ReactiveCommand();
        public ReactiveCommand ExitApplicationAsk { get; } = new ReactiveCommand();
        public ReactiveCommand ExitApplicationCancel { get; } = new ReactiveCommand();
        public ReactiveCommand ExitApplicationConfirm { get; } = new ReactiveCommand();
        public ReactiveProperty<bool> ShowExitApplicationConfirmation { get; } = new ReactiveProperty<bool>();
        /// <summary>
        /// Read when exit is requested; while true, the exit confirmation is never shown.
        /// </summary>
        public bool KioskModeEnabled { get; set; } = DataProvider.KioskModeEnabled;
        public ReactiveCommand LaunchHdmiPresentation { get; } = new ReactiveCommand();
        public ReactiveProperty<bool> HasCurrentMeeting { get; } = new ReactiveProperty<bool>();
        /// <summary>
        /// Starts true, and the constructor sets it from CurrentVideoConference being NONE before
        /// subscribing the mirroring helper and camera notification.
        /// </summary>
        public ReactiveProperty<bool> CanStartInstantMeeting { get; } = new ReactiveProperty<bool>(true);
        public ReactiveProperty<bool> ShowQrCode { get; } = new ReactiveProperty<bool>(true);
        public ReactiveProperty<bool> FirstLoadHasFinished { get; } = new ReactiveProperty<bool>();
        public ReactiveCommand NewWorkspace { get; } = new ReactiveCommand();
        public ReactiveCommand LaunchWhiteboard { get; } = new ReactiveCommand();
        public ReactiveCommand LaunchBrowser { get; } = new ReactiveCommand();
        public ReactiveCommand AddApplication { get; } = new ReactiveCommand();
        public ReactiveCommand LaunchAddParticipantsPanel { get; } = new ReactiveCommand();
        public ReactiveCommand LaunchHome { get; } = new ReactiveCommand();
        public ReactiveCommand VideoConferenceToggleCamera { get; } = new ReactiveCommand();
        public ReactiveCommand VideoConferenceToggleRecording { get; } = new ReactiveCommand();
        public ReactiveCommand<int> VideoConferenceToggleShare { get; } = new ReactiveCommand<int>();
        public ReactiveProperty<IEnumerable<ConsoleSharingVM>> VideoConferenceSharingScreens { get; } = new ReactiveProperty<IEnumerable<ConsoleSharingVM>>();
        public ReactiveCommand LeaveCurrentMeeting { get; } = new ReactiveCommand();
        public ReactiveCommand AskLeaveMeeting { get; } = new ReactiveCommand();
        public ReactiveCommand ConfirmDeleteMeeting { get; } = new ReactiveCommand();
        public ReactiveProperty<bool> IsShareAvailable { get; } = new ReactiveProperty<bool>();
        public ReactiveProperty<bool> IsRecordingAvailable { get; } = new ReactiveProperty<bool>();
        public ReactiveProperty<bool> IsMicrophoneMuted { get; } = new ReactiveProperty<bool>();
        public ReactiveCommand MicrophoneToggleMute { get; } = new ReactiveCommand();
        public ReactiveProperty<string> VideoConferenceType { get; } = new ReactiveProperty<string>("");
        public ReactiveCommand<ConferenceSystemType> LaunchVideoConferenceRunning { get; } = new ReactiveCommand<ConferenceSystemType>();
        public ReactiveCommand LaunchVideoConferenceNew { get; } = new ReactiveCommand();
        public ReactiveCommand AddParticipantsToCurrentMeeting { get; } = new ReactiveCommand();
        /// <summary>
        /// Set once in the constructor from the first state snapshot; it has no further
        /// subscription there.
        /// </summary>
        public ReactiveProperty<bool> LaunchVideoConferenceEnabled { get; } = new ReactiveProperty<bool>();
        public ReactiveProperty<bool> CanChooseVideoConference { get; } = new ReactiveProperty<bool>();
        public ReactiveProperty<bool> CanAddParticipant { get; } = new ReactiveProperty<bool>();
        public ReactiveProperty<bool> VideoConferenceRecognized { get; } = new ReactiveProperty<bool>();
        public ReactiveProperty<bool> VideoMeetingLaunched { get; } = new ReactiveProperty<bool>();
        // NONE until the constructor follows the screen state: no conference runs when the room screen starts.
        public ReactiveProperty<ConferenceSystemType> CurrentVideoConference { get; } = new ReactiveProperty<ConferenceSystemType>(ConferenceSystemType.NONE);
        public ReactiveProperty<bool> LoadingVideoConference { get; } = new ReactiveProperty<bool>();
        /// <summary>
        /// Type of the only allowed conference system, or NONE when zero or several are allowed.
        /// </summary>
        public ReactiveProperty<ConferenceSystemType> SingleConferenceSystem { get; } = new ReactiveProperty<ConferenceSystemType>(ConferenceSystemType.NONE);
        public ReactiveProperty<bool> IsLightMeetingStarted { get; } = new ReactiveProperty<bool>();
        public ReactiveProperty<DateTime> LightMeetingStartDate { get; } = new ReactiveProperty<DateTime>();
        public ReactiveProperty<ConferenceSystemType> LightMeetingConfereceType { get; } = new ReactiveProperty<ConferenceSystemType>(ConferenceSystemType.NONE);
        /// <summary>
        /// False while the whiteboard pipe has no connection URL; updated whenever the QR brush is
        /// recomputed.
        /// </summary>
        public ReactiveProperty<bool> WhiteboardAvailable { get; } = new ReactiveProperty<bool>(false);
        public ReactiveCommand WhiteboardSaveWorkspace { get; } = new ReactiveCommand();
        public ReactiveCommand WhiteboardSaveLocalRecap { get; } = new ReactiveCommand();
        public ReactiveCommand WhiteboardScreenshot { get; } = new ReactiveCommand();
        public ReactiveCommand WhiteboardCaptureRegion { get; } = new ReactiveCommand();
        public ReactiveProperty<bool> PassiveMonitorUsage { get; } = new ReactiveProperty<bool>();
        #region Popups

        /// <summary>
        /// Holds the popup handler's latest state; OpenPopup compares its value name to decide
        /// between toggle-close and open.
        /// </summary>
        public ReactiveProperty<PopupState> PopupState { get; } = new ReactiveProperty<PopupState>();
        /// <summary>
        /// Takes a popup value name; a name matching the open popup closes all popups.
        /// </summary>
        public ReactiveCommand<string> OpenPopup { get; } = new ReactiveCommand<string>();
        public ReactiveCommand OpenSettingsMenu { get; } = new ReactiveCommand();
        public ReactiveCommand OpenSettings { get; } = new ReactiveCommand();
        public ReactiveCommand ClosePopups { get; } = new ReactiveCommand();
        public ReactiveCommand<int> ExtendCurrentMeeting { get; } = new ReactiveCommand<int>();
        public ReactiveCommand CancelExtendCurrentMeeting { get; } = new ReactiveCommand();
        public ReactiveProperty<int> ExtendCurrentMeetingMaxDelay { get; } = new ReactiveProperty<int>();
        public ReactiveProperty<bool> ExtendCurrentMeetingDisplayDelay { get; } = new ReactiveProperty<bool>();
        public ReactiveProperty<bool> ExtendCurrentMeetingDisplayIgnore { get; } = new ReactiveProperty<bool>();
        public ReactiveProperty<bool> CanDisplayIncomingMeeting { get; } = new ReactiveProperty<bool>();
        public ReactiveCommand ToggleToastMessages { get; } = new ReactiveCommand();
        public ReactiveProperty<bool> HasToastMessage { get; } = new ReactiveProperty<bool>();
        public ReactiveCommand<string> RemoveToastMessage { get; } = new ReactiveCommand<string>();
        public ReactiveCommand<string> DismissToastMessage { get; } = new ReactiveCommand<string>();
        public ReactiveCommand<SearchUserData> InstantMeetingParticipantsAdd { get; } = new ReactiveCommand<SearchUserData>();
        public ReactiveProperty<ConferenceSystemType> SelectedConferenceSystem { get; } = new ReactiveProperty<ConferenceSystemType>();
        public ReactiveCommand<string> VideoConferencesSecondStepChosen { get; } = new ReactiveCommand<string>();
        public ReactiveCommand VideoConferencesBackToSecondStep { get; } = new ReactiveCommand();
        /// <summary>
        /// Both start as empty strings in the constructor; spaces are stripped before they are used
        /// to join.
        /// </summary>
        public ReactiveProperty<string> JoinMeetingId { get; } = new ReactiveProperty<string>();
        public ReactiveProperty<string> JoinMeetingPasscode { get; } = new ReactiveProperty<string>();
        #endregion
        #region User
        /// <summary>
        /// Starts true; each change is sent to the whiteboard, and the standalone rule in the
        /// constructor can switch it off.
        /// </summary>
        public ReactiveProperty<bool> CanDisplayQrCodeProfile { get; } = new ReactiveProperty<bool>(true);
        public ReactiveProperty<string> OverridenName { get; } = new ReactiveProperty<string>("");
        public ReactiveProperty<string> UserEmail { get; } = new ReactiveProperty<string>("");
        public ReactiveProperty<string> UserId { get; } = new ReactiveProperty<string>("");
        public ReactiveProperty<bool> HasOverridenUserPicture { get; } = new ReactiveProperty<bool>();
        public ReactiveProperty<System.Windows.Media.ImageSource> OverridenUserPicture { get; }
        public ReactiveProperty<int> CleanUpTimeout { get; }
        public ReactiveProperty<bool> UserCleanUpRunning { get; } = new ReactiveProperty<bool>();
        public ReactiveProperty<bool> SessionCleanUpRunning { get; } = new ReactiveProperty<bool>();
        public ReactiveProperty<bool> MobileUserConnected { get; } = new ReactiveProperty<bool>();
        public ReactiveCommand DisconnectUser { get; } = new ReactiveCommand();
        public ReactiveProperty<bool> OneDriveIsConnected { get; } = new ReactiveProperty<bool>();
        public ReactiveProperty<bool> DropBoxIsConnected { get; } = new ReactiveProperty<bool>();
        public ReactiveProperty<bool> GoogleDriveIsConnected { get; } = new ReactiveProperty<bool>();
        #endregion

        /// <summary>
        /// Every other whiteboard event type is ignored here.
        /// </summary>
        private void ProcessWhiteboardStateStream(WhiteboardEventState state)
        {
            if (state.EventType == WhiteboardEventType.PipeRequest)
            {
                TryProcessPipeRequestTrigger(state.Parameter as PipeRequestTrigger);
            }
        }

        /// <summary>
        /// Null request triggers or missing keys are skipped, unknown keys get no response, and any
        /// exception is logged rather than thrown back into the stream subscription.
        /// </summary>
        private void TryProcessPipeRequestTrigger(PipeRequestTrigger requestTrigger)
        {
            try
            {
                if (!string.IsNullOrEmpty(requestTrigger?.Request?.RequestKey))
                {
                    switch (requestTrigger.Request.RequestKey)
                    {
                        case "SetUserCardVisible":
                            // RequestData is cast to bool, so a non-boolean payload throws and
                            // ends up in the catch below.
                            RaiseToggleQr?.Invoke(this, new ParamEventArgs<bool>((bool)requestTrigger.Request.RequestData));
                            break;
                        case "GetUserCardVisible":
                            // Reports the current profile card visibility back to the whiteboard.
                            requestTrigger.SendResponse(this.CanDisplayQrCodeProfile.Value);
                            break;
                        case "JoinLink":
                            requestTrigger.SendResponse(JoinLink);
                            break;
                        case "GetUserConnectionInfo":
                            string connectionUrl = "";
                            string uniquePasscode = "";
                            // Reads the latest values by subscribing to the pipe-state stream; the
                            // locals are filled only if the stream delivers during Subscribe,
                            // otherwise they stay empty and no passcode info is sent.
                            this._whiteboardPipeServerStream.Select(c => c.ConnectionUrl).DistinctUntilChanged().Subscribe(url => connectionUrl = url);
                            this._whiteboardPipeServerStream.Select(c => c.UniquePassCode).DistinctUntilChanged().Subscribe(passcode => uniquePasscode = passcode);

                            string formattedPasscode = null;
                            if (!string.IsNullOrEmpty(uniquePasscode))
                            {
                                // Inserts a dash after every group of three characters and then
                                // drops the last character, which is that trailing dash. Example:
                                // "123456" becomes "123-456-" and then "123-456".
                                formattedPasscode = System.Text.RegularExpressions.Regex.Replace(uniquePasscode, ".{3}", "$0-");
                                formattedPasscode = formattedPasscode.Remove(formattedPasscode.Length - 1);
                            }

                            object uniquePasscodeInfo = null;
                            if (formattedPasscode != null)
                            {
                                // Passcode info gives the formatted value, its lifetime in seconds
                                // and its expiry as lastUniquePassUpdate plus QrTickSeconds,
                                // converted to UTC in round-trip "O" format.
                                uniquePasscodeInfo = new
                                {
                                    Value = formattedPasscode,
                                    DelaySecs = QrTickSeconds,
                                    Expire = lastUniquePassUpdate.AddSeconds(QrTickSeconds).ToUniversalTime().ToString("O")
                                };
                            }

                            // Anonymous object sent as the response; UniquePasscode is null when
                            // no passcode is available.
                            var response = new
                            {
                                ConnectionUrl = connectionUrl,
                                JoinLink = "meetlink.example",
                                UniquePasscode = uniquePasscodeInfo
                            };

                            requestTrigger.SendResponse(response);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged under the method name so a faulty request does not break the
                // whiteboard event subscription.
                Galvitia.Core.Logger.Error(ex, "TryProcessPipeRequestTrigger");
            }
        }
    }
}
