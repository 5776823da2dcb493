/*
 * Receives text messages from the Pod over a named pipe and turns each one into a new
 * WhiteboardPipeState or a WhiteboardEventState, published on two BehaviorSubjects that the rest
 * of the service subscribes to. The constructor attaches OnServerMessage to the pipe client and
 * starts it, and each message then runs through one if/else chain keyed on its prefix, where the
 * first matching prefix wins. Some messages are handled directly through the interaction service,
 * the RMS service, AudioVideoHealth or the task-switcher helpers instead of being published. The
 * connected-user list lives here and is read by IsUserConnected, and DisconnectUser reuses the
 * same exit path as a Pod message. LateInitialization must supply the main command handler before
 * the export branches can use it.
 */
using HealthCheckWindows;

using Microsoft.Exchange.WebServices.Data;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using NamedPipeWrapper;

using Galvitia.Core;
using Galvitia.Core.Helpers;
using Galvitia.Microsoft;

using Galvitia.Service.Actors.Interface;
using Galvitia.Service.Data;
using Galvitia.Service.Interface;
using Galvitia.Service.Helper;

using Galvitia.State;
using Galvitia.State.Data;
using Galvitia.State.Enum;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;

namespace Galvitia.Service.Actors {
    public class WhiteboardPipeServerActor : IWhiteboardPipeServerActor, IWhiteboardPipeServerCommandHandler {

        #region Fields

        /// <summary>
        /// Holds the latest pipe state. Every handler builds the next state from the current Value
        /// and pushes it with OnNext, so each field set by an earlier message survives later ones
        /// until it is overwritten or cleared.
        /// </summary>
        private readonly BehaviorSubject<WhiteboardPipeState> _whiteboardPipeStateStream = new BehaviorSubject<WhiteboardPipeState>(DefaultWhiteboardPipeStateValue);
        /// <summary>
        /// Carries one-off events for the main screen. Each message that produces an event pushes a
        /// new WhiteboardEventState whose payload type depends on the event type, for example a
        /// PodHubUserData, a bool, a string or a Tuple.
        /// </summary>
        private readonly BehaviorSubject<WhiteboardEventState> _whiteboardEventStream = new BehaviorSubject<WhiteboardEventState>(DefaultWhiteboardEventValue);
        /// <summary>
        /// Users added by HubJoinUser and removed by HubExitUser. Add does not check for
        /// duplicates, and removal by UniqueId drops every matching entry.
        /// </summary>
        private readonly List<PodHubUserData> _usersConnected = new List<PodHubUserData>();

        private NamedPipeClient<string> _client;
        private IWhiteboardInteractionService _whiteboardInteractionService { get; }
        private IRMSService _rmsService { get; }

        private IMainCommandHandler _mainCommandHandler = null;

        /// <summary>
        /// Subscribers read both streams through these properties. Only this class calls OnNext on
        /// the underlying subjects.
        /// </summary>
        public IBehavior<WhiteboardPipeState> WhiteboardPipeStateStream => _whiteboardPipeStateStream.ToBehavior(DefaultWhiteboardPipeStateValue);
        public IBehavior<WhiteboardEventState> WhiteboardEventStream => _whiteboardEventStream.ToBehavior(DefaultWhiteboardEventValue);

        #endregion Fields

        /// <summary>
        /// The actor the main screen view model is handed; set by the main window.
        /// </summary>
        public static IWhiteboardPipeServerActor Instance { get; set; }

        #region Constructors

        /// <summary>
        /// The handler is attached before Start, so a message that arrives as soon as the pipe
        /// opens still reaches OnServerMessage.
        /// </summary>
        public WhiteboardPipeServerActor(IWhiteboardInteractionService whiteboardInteractionService, IRMSService rmsService) {
            _whiteboardInteractionService = whiteboardInteractionService;
            _rmsService = rmsService;

            _client = WhiteboardPipeClient.Default;
            _client.ServerMessage += OnServerMessage;
            _client.Start();
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Until this runs, _mainCommandHandler is null. GetShareScreens then sends an empty screen
        /// list, and the WhiteboardExport branches throw a NullReferenceException that the catch in
        /// OnServerMessage logs.
        /// </summary>
        public void LateInitialization(IMainCommandHandler mainCommandHandler) {
            _mainCommandHandler = mainCommandHandler;
        }

        public void DisconnectUser() {
            // An exit with no payload is run through the normal message path with a null
            // connection. JsonConvert returns null for an empty string, so every non-LocalHardware
            // user is dropped and the user fields are cleared before the pods are disconnected.
            OnServerMessage(null, "HubExitUser:");
            _whiteboardInteractionService.DisconnectAllPodUsers();
        }

        public void DisconnectController() {
            _whiteboardInteractionService.DisconnectAllPodControllers();
        }

        /// <summary>
        /// LocalHardware users also count, because HubJoinUser adds them to the list even though it
        /// does not touch the pipe state for them.
        /// </summary>
        public bool IsUserConnected() {
            return _usersConnected.Any();
        }

        private void OnServerMessage(NamedPipeConnection<string, string> connection, string message) {
            try {
                // The log text is cut to 300 characters. If the message mentions Token or
                // Credentials, only the part up to and including the first colon is logged, so
                // "HubSetRmsToken:abc" logs as "HubSetRmsToken: <hidden>". With no colon, IndexOf
                // gives -1, so only " <hidden>" is logged.
                var logMessage = message.Length > 300 ? message.Substring(0, 300) : message;
                if (message.IndexOf("Token", StringComparison.OrdinalIgnoreCase) >= 0 || message.IndexOf("Credentials", StringComparison.OrdinalIgnoreCase) >= 0)
                    logMessage = message.Substring(0, message.IndexOf(':') + 1) + " <hidden>";
                Logger.InfoWhiteboard("Pod received: " + logMessage);

                //Defining new RequestKey type for WhiteboardPipeClient messages
                if (message?.StartsWith("{") == true && message.IndexOf(@"""RequestId""", StringComparison.OrdinalIgnoreCase) > 0) {
                    var request = JsonConvert.DeserializeObject<PipeClientRequest>(message);
                    if (!string.IsNullOrEmpty(request?.RequestKey))
                        _whiteboardEventStream.OnNext(new WhiteboardEventState(WhiteboardEventType.RequestRecived, new PipeRequestTrigger(request, connection)));

                    return;
                }

                //Defining default string messages for DevChannel
                if (message.StartsWith("HubJoinUser:", StringComparison.OrdinalIgnoreCase)) {
                    // The payload after the prefix is JSON. A payload that deserializes to null is
                    // logged and ignored, so no user is added.
                    var content = JsonConvert.DeserializeObject<PodHubUserData>(message.Substring("HubJoinUser:".Length));
                    if (content == null) {
                        Logger.WarnWhiteboard("HubJoinUser with no data.");
                        return;
                    }

                    // LocalHardware users join the list and raise UserConnected, but they leave
                    // the user name and RMS token in the pipe state as they were.
                    if (content.Subscription != PodHubUserData.SubscriptionType.LocalHardware) {
                        var whiteboardPipeState = _whiteboardPipeStateStream.Value.With(userName: content.NickName);
                        if (string.IsNullOrWhiteSpace(content.RmsToken)) {
                            // A join without an RMS token stores the literal "<empty>" instead of
                            // blank. This keeps it apart from the "" that HubExitUser and
                            // HubSetRmsToken write.
                            whiteboardPipeState = whiteboardPipeState.With(rmsToken: "<empty>");
                        }

                        _whiteboardPipeStateStream.OnNext(whiteboardPipeState);
                    }

                    _usersConnected.Add(content);
                    _whiteboardEventStream.OnNext(new WhiteboardEventState(WhiteboardEventType.UserConnected, content));
                }
                else if (message.StartsWith("HubConnectedUser:", StringComparison.OrdinalIgnoreCase)) {
                    // Unlike HubJoinUser, these two branches do not touch _usersConnected. They
                    // only forward the parsed user, which may be null, as an event.
                    var content = JsonConvert.DeserializeObject<PodHubUserData>(message.Substring("HubConnectedUser:".Length));
                    _whiteboardEventStream.OnNext(new WhiteboardEventState(WhiteboardEventType.ConnectedUserReceived, content));
                }
                else if (message.StartsWith("HubDisconnectedUser:", StringComparison.OrdinalIgnoreCase)) {
                    var content = JsonConvert.DeserializeObject<PodHubUserData>(message.Substring("HubDisconnectedUser:".Length));
                    _whiteboardEventStream.OnNext(new WhiteboardEventState(WhiteboardEventType.DisconnectedUserReceived, content));
                }
                else if (message.StartsWith("WhiteboardActive:", StringComparison.OrdinalIgnoreCase)) {
                    // Only an active flag raises WhiteboardOpened. Any message without the text
                    // True is ignored.
                    if (message.Contains("True")) {
                        _whiteboardEventStream.OnNext(new WhiteboardEventState(WhiteboardEventType.WhiteboardOpened, null));
                    }
                }
                else if (message.StartsWith("HubSetO365Token:", StringComparison.OrdinalIgnoreCase)) {
                    // The payload is trimmed and stored as the new token. A blank or
                    // whitespace-only payload stores "", which clears the token. The Google,
                    // calendar, Dropbox and Rms token branches below follow the same pattern.
                    var token = message.Substring("HubSetO365Token:".Length).Trim();
                    if (string.IsNullOrWhiteSpace(token)) {
                        _whiteboardPipeStateStream.OnNext(_whiteboardPipeStateStream.Value.With(o365Token: ""));
                    }
                    else {
                        _whiteboardPipeStateStream.OnNext(_whiteboardPipeStateStream.Value.With(o365Token: token));
                    }
                }
                else if (message.StartsWith("HubSetGoogleToken:", StringComparison.OrdinalIgnoreCase)) {
                    var token = message.Substring("HubSetGoogleToken:".Length).Trim();
                    if (string.IsNullOrWhiteSpace(token)) {
                        _whiteboardPipeStateStream.OnNext(_whiteboardPipeStateStream.Value.With(googleDriveToken: ""));
                    }
                    else {
                        _whiteboardPipeStateStream.OnNext(_whiteboardPipeStateStream.Value.With(googleDriveToken: token));
                    }
                }
                else if (message.StartsWith("HubSetGoogleCalendar:", StringComparison.OrdinalIgnoreCase)) {
                    var calendarId = message.Substring("HubSetGoogleCalendar:".Length).Trim();

                    if (string.IsNullOrWhiteSpace(calendarId)) {
                        _whiteboardPipeStateStream.OnNext(_whiteboardPipeStateStream.Value.With(googleCalendatId: ""));
                    }
                    else {
                        _whiteboardPipeStateStream.OnNext(_whiteboardPipeStateStream.Value.With(googleCalendatId: calendarId));
                    }
                }
                else if (message.StartsWith("HubSetDropboxToken:", StringComparison.OrdinalIgnoreCase)) {
                    var token = message.Substring("HubSetDropboxToken:".Length).Trim();
                    if (string.IsNullOrWhiteSpace(token)) {
                        _whiteboardPipeStateStream.OnNext(_whiteboardPipeStateStream.Value.With(dropboxToken: ""));
                    }
                    else {
                        _whiteboardPipeStateStream.OnNext(_whiteboardPipeStateStream.Value.With(dropboxToken: token));
                    }
                }
                else if (message.StartsWith("HubExitUser:", StringComparison.OrdinalIgnoreCase)) {
                    // With no user payload, every non-LocalHardware user is removed. With a
                    // payload, only users whose UniqueId matches are removed.
                    var hubUser = JsonConvert.DeserializeObject<PodHubUserData>(message.Substring("HubExitUser:".Length));
                    if (hubUser == null) {
                        _usersConnected.RemoveAll(u => u.Subscription != PodHubUserData.SubscriptionType.LocalHardware);
                    }
                    else {
                        _usersConnected.RemoveAll(u => u.UniqueId == hubUser.UniqueId);
                    }

                    // User name and all tokens are cleared unless the exiting user is
                    // LocalHardware, which mirrors HubJoinUser, where LocalHardware users never
                    // set them. UserExited is raised in every case.
                    if (hubUser == null || hubUser.Subscription != PodHubUserData.SubscriptionType.LocalHardware) {
                        _whiteboardPipeStateStream.OnNext(_whiteboardPipeStateStream.Value.With(userName: "", o365Token: "", googleDriveToken: "", dropboxToken: "", rmsToken: ""));
                    }

                    _whiteboardEventStream.OnNext(new WhiteboardEventState(WhiteboardEventType.UserExited, null));
                }
                else if (message.StartsWith("HubSetRmsToken:", StringComparison.OrdinalIgnoreCase)) {
                    var token = message.Substring("HubSetRmsToken:".Length).Trim();

                    if (string.IsNullOrWhiteSpace(token)) {
                        _whiteboardPipeStateStream.OnNext(_whiteboardPipeStateStream.Value.With(rmsToken: ""));
                    }
                    else {
                        _whiteboardPipeStateStream.OnNext(_whiteboardPipeStateStream.Value.With(rmsToken: token));
                    }
                }
                else if (message.StartsWith("AppStarted", StringComparison.OrdinalIgnoreCase)) {
                    // The prefix is matched without a colon, so any payload after AppStarted is
                    // ignored.
                    _whiteboardPipeStateStream.OnNext(_whiteboardPipeStateStream.Value.With(appStarted: true));
                }
                else if (message.StartsWith("ConnectionUrlChanged", StringComparison.OrdinalIgnoreCase)) {
                    var content = message.Substring("ConnectionUrlChanged:".Length).Trim() ?? string.Empty;
                    _whiteboardPipeStateStream.OnNext(_whiteboardPipeStateStream.Value.With(serverUrl: content));
                }
                else if (message.StartsWith("UniquePassCodeChanged", StringComparison.OrdinalIgnoreCase)) {
                    // The same skip as above: the name plus one separator character, then the rest
                    // is trimmed.
                    var content = message.Substring("UniquePassCodeChanged".Length + 1).Trim() ?? string.Empty;
                    _whiteboardPipeStateStream.OnNext(_whiteboardPipeStateStream.Value.With(hubUniquePassCode: content));
                }
                else if (message.StartsWith("InterfaceLanguageChanged:", StringComparison.OrdinalIgnoreCase)) {
                    // Only the text between the first and second colon is kept, so
                    // "InterfaceLanguageChanged: en-US " stores "en-US".
                    var content = message.Split(':')[1].Trim();
                    _whiteboardPipeStateStream.OnNext(_whiteboardPipeStateStream.Value.With(language: content));
                }
                else if (message.StartsWith("MeetingOpen:", StringComparison.OrdinalIgnoreCase)) {
                    // The payload is parsed as a JSON object. A SharedConnection event is raised
                    // only when that property exists and has at least one child, so an empty
                    // object or array is skipped.
                    var jdata = JsonConvert.DeserializeObject(message.Substring("MeetingOpen:".Length)) as JObject;
                    if (jdata.ContainsKey("SharedConnection") && jdata["SharedConnection"].Any()) {
                        var sharedData = jdata["SharedConnection"].ToObject<SharedConnectionState>();
                        _whiteboardEventStream.OnNext(new WhiteboardEventState(WhiteboardEventType.LoadSharedConnection, sharedData));
                    }
                }
                else if (message.StartsWith("WebConferenceOpen")) {
                    // These two prefixes use '=' as separator and the default case-sensitive
                    // StartsWith, unlike most branches. The GUID is passed on in its standard
                    // hyphenated form, so "WebConferenceOpen= {A...}" and "WebConferenceOpen=a..."
                    // report the same id, and a value that does not parse is dropped silently.
                    var content = message.Split('=');

                    if (content.Length > 1 && Guid.TryParse(content[1].Trim(), out Guid result)) {
                        _rmsService.NotifyUserVideoConferenceStatus(result.ToString(), true);
                    }
                }
                else if (message.StartsWith("WebConferenceClosed")) {
                    var content = message.Split('=');

                    if (content.Length > 1 && Guid.TryParse(content[1].Trim(), out Guid result)) {
                        _rmsService.NotifyUserVideoConferenceStatus(result.ToString(), false);
                    }
                }
                else if (message.StartsWith("StartSession", StringComparison.OrdinalIgnoreCase)) {
                    // Only the second colon-separated segment is forwarded. "StartSession:abc"
                    // sends "abc", and a bare "StartSession" sends null.
                    var content = message.Split(':');
                    string sessionData = content.Length > 1 ? content[1] : null;

                    _whiteboardEventStream.OnNext(new WhiteboardEventState(WhiteboardEventType.StartSession, sessionData));
                }
                else if (message.StartsWith("EndSession", StringComparison.OrdinalIgnoreCase)) {

                    var content = message.Split(':');
                    var inProgressText = content.Length > 1 ? content[1] : null;

                    bool inprogress;
                    // A missing or unparseable flag counts as in progress. "EndSession:false"
                    // sends false, while "EndSession" and "EndSession:x" send true.
                    if (!bool.TryParse(inProgressText, out inprogress))
                        inprogress = true;

                    _whiteboardEventStream.OnNext(new WhiteboardEventState(WhiteboardEventType.EndSession, inprogress));
                }
                else if (message.StartsWith("RemoveAppointment", StringComparison.OrdinalIgnoreCase)) {
                    var content = message.Split(':');
                    // As with StartSession, only the segment between the first two colons is
                    // forwarded, or null when there is none.
                    string param = content.Length > 1 ? content[1] : null;

                    _whiteboardEventStream.OnNext(new WhiteboardEventState(WhiteboardEventType.RemovePodAppointmentReceived, param));
                }
                else if (message.StartsWith("GetSessionState", StringComparison.OrdinalIgnoreCase)) {
                    //O pod está pedindo o estado atual da tela ativa

                    _whiteboardEventStream.OnNext(new WhiteboardEventState(WhiteboardEventType.SessionStateRequested, null));
                }
                else if (message.StartsWith("ShowHdmiPresentation", StringComparison.OrdinalIgnoreCase)) {

                    _whiteboardEventStream.OnNext(new WhiteboardEventState(WhiteboardEventType.ShowHdmiPresentation, null));
                }
                else if (message.StartsWith("ToggleVcCamera", StringComparison.OrdinalIgnoreCase)) {

                    _whiteboardEventStream.OnNext(new WhiteboardEventState(WhiteboardEventType.ToggleVcCamera, null));
                }
                else if (message.StartsWith("GetShareScreens", StringComparison.OrdinalIgnoreCase)) {

                    var screens = new Dictionary<int, string>();

                    // Screenshots are taken only when the handler is set and no video conference
                    // is sharing. Otherwise an empty dictionary is still sent, so the Pod always
                    // gets a reply.
                    if (_mainCommandHandler is not null && !_mainCommandHandler.GetCurrentVideoConferenceData().IsSharing) {
                        screens = JsonConvert.DeserializeObject<Dictionary<int, string>>(ScreenHelper.TakeMonitorsScreenshotsAsBase64External());
                    }

                    _whiteboardInteractionService.SetMonitorsScreenshots(screens);
                }
                else if (message.StartsWith("ToggleVcShare", StringComparison.OrdinalIgnoreCase)) {

                    var content = message.Split(':');
                    // Expects "ToggleVcShare:<bool>:<int>". "ToggleVcShare:true:1" sends the tuple
                    // (true, 1). A missing or unparseable part sends the event with a null
                    // payload, so the handler must accept both.
                    string active = content.Length > 1 ? content[1] : null;
                    string monitor = content.Length > 2 ? content[2] : null;

                    bool isActive;
                    int monitorIndex;
                    if (bool.TryParse(active, out isActive) && int.TryParse(monitor, out monitorIndex))
                        _whiteboardEventStream.OnNext(new WhiteboardEventState(WhiteboardEventType.ToggleVcShare, Tuple.Create(isActive, monitorIndex)));
                    else
                        _whiteboardEventStream.OnNext(new WhiteboardEventState(WhiteboardEventType.ToggleVcShare, null));
                }
                else if (message.StartsWith("GetTaskSwitcher", StringComparison.OrdinalIgnoreCase)) {
                    var windows = TaskSwitcherItemHelper.BuildTaskbarItems(null, IntPtr.Zero, null, null, null);

                    // Each window is sent as (order, title, handle, icon as Base64). The handle is
                    // what TaskSwitcherClose and TaskSwitcherSelect later send back as a decimal
                    // number.
                    _whiteboardInteractionService.SendTaskSwitcher(windows.Select(i => new Tuple<int, string, IntPtr, string>(i.Window.Order, i.Window.Title, i.Window.Handle, ImageHelper.ImageSourceToBase64(i.Icon))).ToList());
                }
                else if (message.StartsWith("TaskSwitcherClose", StringComparison.OrdinalIgnoreCase)) {
                    //Fecha uma janela do sistema

                    var strParam = message.Split(':')[1];
                    // The handle comes back as decimal text and is read as a 64-bit value, so
                    // "TaskSwitcherClose:1234" closes window handle 1234. Both task-switcher
                    // branches are tested before the plain TaskSwitcher prefix; otherwise that
                    // empty branch would swallow them.
                    TaskSwitcherItemHelper.Close(new IntPtr(Convert.ToInt64(strParam)));
                }
                else if (message.StartsWith("TaskSwitcherSelect", StringComparison.OrdinalIgnoreCase)) {
                    //Abre outra janela na tela e fecha a tela corrente

                    //Task switcher
                    var strParam = message.Split(':')[1];
                    TaskSwitcherItemHelper.Restore(new IntPtr(Convert.ToInt64(strParam)));
                }
                else if (message.StartsWith("TaskSwitcher", StringComparison.OrdinalIgnoreCase)) {
                }
                else if (message.StartsWith("ShowPod", StringComparison.OrdinalIgnoreCase)) {
                    //Abre outra janela na tela e fecha a tela corrente

                    _whiteboardEventStream.OnNext(new WhiteboardEventState(WhiteboardEventType.ShowPod, null));
                }
                else if (message.StartsWith("StartApplication:", StringComparison.OrdinalIgnoreCase)) {
                    //Abre outra aplicação na tela e fecha a tela corrente

                    var app = message.Split(':');
                    if (app.Length > 1) {
                        // Only the text up to the next colon is taken as the application, and a
                        // message with no colon raises nothing.
                        _whiteboardEventStream.OnNext(new WhiteboardEventState(WhiteboardEventType.StartApplication, app[1]));
                    }
                }
                else if (message.StartsWith("StartVideoConference", StringComparison.OrdinalIgnoreCase)) {

                    var app = message.Split(':');
                    VideoConferenceState videoConference = null;

                    if (app.Length > 1) {
                        // The segments after the first colon are rejoined with ':', because the
                        // JSON payload can itself contain colons. The same rejoin is used in the
                        // join, search and participant branches.
                        // The Pod sends its (type, participants) pair as {Item1, Item2}.
                        var pair = JsonConvert.DeserializeObject<Tuple<string, string[]>>(string.Join(":", app.Skip(1)));
                        videoConference = new VideoConferenceState { ConferenceType = pair.Item1, Participants = pair.Item2 };
                    }

                    // CreateVideoConference is raised even without a payload, with a null state.
                    _whiteboardEventStream.OnNext(new WhiteboardEventState(WhiteboardEventType.CreateVideoConference, videoConference));
                }
                else if (message.StartsWith("JoinVideoConference", StringComparison.OrdinalIgnoreCase)) {

                    var app = message.Split(':');
                    JoinVideoConferenceData joinData = null;

                    if (app.Length > 1) {
                        // The payload is rejoined from every segment after the first colon, so
                        // colons inside the JSON survive. A bare "JoinVideoConference" sends null.
                        joinData = JsonConvert.DeserializeObject<JoinVideoConferenceData>(string.Join(":", app.Skip(1)));
                    }

                    _whiteboardEventStream.OnNext(new WhiteboardEventState(WhiteboardEventType.JoinVideoConference, joinData));
                }
                else if (message.StartsWith("UserEndMeeting", StringComparison.OrdinalIgnoreCase)) {

                    _whiteboardEventStream.OnNext(new WhiteboardEventState(WhiteboardEventType.UserEndMeeting, null));
                }
                else if (message.StartsWith("ToggleMicrophone:", StringComparison.OrdinalIgnoreCase)) {
                    //Alterna o microfone entre ligado ou desligado

                    var app = message.Split(':');

                    // A payload that is not true or false throws here, before the inner try. That
                    // case is logged by the outer catch, and neither the mute nor the reply to the
                    // Pod happens.
                    var newState = bool.Parse(app[1]);

                    try {
                        AudioVideoHealth.Default.SetMicrophoneMute(newState);

                        // The reply is sent only after the mute call succeeds, so a failed mute
                        // sends no message back to the Pod.
                        _whiteboardInteractionService.SetToggleMicrophoneMessage(newState);
                    }
                    catch (Exception ex) {
                        Logger.Warn("ToggleMicrophone: " + ex.Message);
                    }
                }
                else if (message.StartsWith("ToggleVolume:", StringComparison.OrdinalIgnoreCase)) {
                    //Alterna o som entre ligado ou desligado

                    var app = message.Split(':');

                    // Same as ToggleMicrophone: bool.Parse runs outside the inner try, and the
                    // reply follows the mute only on success.
                    var newState = bool.Parse(app[1]);

                    try {
                        AudioVideoHealth.Default.SetSpeakerMute(newState);

                        _whiteboardInteractionService.SetToggleSpeakeMessage(newState);
                    }
                    catch (Exception ex) {
                        Logger.Warn("ToggleVolume: " + ex.Message);
                    }
                }
                else if (message.StartsWith("SetVolume", StringComparison.OrdinalIgnoreCase)) {
                    //Define o volume do som entre ligado ou desligado

                    var app = message.Split(':');

                    try {
                        // Here the parse is inside the try, so a bad or missing level is logged as
                        // SetVolume and no confirmation is sent. float.Parse uses the current
                        // culture's decimal separator.
                        var newState = float.Parse(app[1]);

                        AudioVideoHealth.Default.SetSpeakerLevel(newState);
                        _whiteboardInteractionService.SettedVolumeMessage(true);
                    }
                    catch (Exception ex) {
                        Logger.Warn("SetVolume: " + ex.Message);
                    }
                }
                else if (message.StartsWith("GetMicrophoneStatus", StringComparison.OrdinalIgnoreCase)) {
                    //retorna status do microfone

                    try {
                        // The current mute state is read from AudioVideoHealth at request time and
                        // sent straight back. Nothing is cached here.
                        _whiteboardInteractionService.GettedMicrophoneStatusMessage(AudioVideoHealth.Default.GetMicrophoneMute());
                    }
                    catch (Exception ex) {
                        Logger.Warn("GetMicrophoneStatus: " + ex.Message);
                    }
                }
                else if (message.StartsWith("GetVolumeStatus", StringComparison.OrdinalIgnoreCase)) {
                    //retorna status do volume

                    try {
                        // This branch must stay before GetVolume. Both are StartsWith tests, so
                        // GetVolume would also match GetVolumeStatus and answer with the level
                        // instead of the mute state.
                        _whiteboardInteractionService.GettedVolumeStatusMessage(AudioVideoHealth.Default.GetSpeakerMute());
                    }
                    catch (Exception ex) {
                        Logger.Warn("GetVolumeStatus: " + ex.Message);
                    }
                }
                else if (message.StartsWith("GetVolume", StringComparison.OrdinalIgnoreCase)) {
                    //retorna o volume da maquina

                    try {
                        // Reached only by GetVolume messages that are not GetVolumeStatus, and
                        // answers with the current speaker level.
                        _whiteboardInteractionService.GettedVolumeMessage(AudioVideoHealth.Default.GetSpeakerLevel());
                    }
                    catch (Exception ex) {
                        Logger.Warn("GetVolume: " + ex.Message);
                    }
                }
                else if (message.StartsWith("GetVideoConferenceSystems", StringComparison.OrdinalIgnoreCase)) {

                    _whiteboardEventStream.OnNext(new WhiteboardEventState(WhiteboardEventType.GetVideoConferenceSystems, null));
                }
                else if (message.StartsWith("SearchParticipants", StringComparison.OrdinalIgnoreCase)) {

                    var app = message.Split(':');
                    VideoConferenceState videoConference = null;

                    if (app.Length > 1) {
                        // The Pod sends its (type, search term) pair as {Item1, Item2}.
                        var pair = JsonConvert.DeserializeObject<Tuple<string, string>>(string.Join(":", app.Skip(1)));
                        // ConferenceType and SearchTerm come from Item1 and Item2 of the rejoined
                        // JSON. With no payload, SearchParticipants is raised with null.
                        videoConference = new VideoConferenceState { ConferenceType = pair.Item1, SearchTerm = pair.Item2 };
                    }

                    _whiteboardEventStream.OnNext(new WhiteboardEventState(WhiteboardEventType.SearchParticipants, videoConference));
                }
                else if (message.StartsWith("GetApplications", StringComparison.OrdinalIgnoreCase)) {
                    //pede para listar os aplicativos para elaboração da taskbar

                    _whiteboardEventStream.OnNext(new WhiteboardEventState(WhiteboardEventType.GetApplications, null));
                }
                else if (message.StartsWith("GetConfiguration", StringComparison.OrdinalIgnoreCase)) {

                    _whiteboardEventStream.OnNext(new WhiteboardEventState(WhiteboardEventType.GetConfiguration, null));
                }
                else if (message.StartsWith("DocumentPresentationStarted", StringComparison.OrdinalIgnoreCase)) {

                    _whiteboardEventStream.OnNext(new WhiteboardEventState(WhiteboardEventType.DocumentPresentationStarted, null));
                }
                else if (message.StartsWith("DocumentCollaborationStarted", StringComparison.OrdinalIgnoreCase)) {

                    _whiteboardEventStream.OnNext(new WhiteboardEventState(WhiteboardEventType.DocumentCollaborationStarted, null));
                }
                else if (message.StartsWith("DocumentPresentationActivated", StringComparison.OrdinalIgnoreCase)) {

                    _whiteboardEventStream.OnNext(new WhiteboardEventState(WhiteboardEventType.DocumentPresentationActivated, null));
                }
                else if (message.StartsWith("DocumentCollaborationActivated", StringComparison.OrdinalIgnoreCase)) {

                    _whiteboardEventStream.OnNext(new WhiteboardEventState(WhiteboardEventType.DocumentCollaborationActivated, null));
                }
                else if (message.StartsWith("StartWorkspace", StringComparison.OrdinalIgnoreCase)) {

                    _whiteboardEventStream.OnNext(new WhiteboardEventState(WhiteboardEventType.StartWorkspace, null));
                }
                else if (message.StartsWith("OpenPopup", StringComparison.OrdinalIgnoreCase)) {

                    var app = message.Split(':');

                    if (app.Length > 1) {
                        // The popup name is the segment after the first colon. A message without
                        // one raises nothing.
                        _whiteboardEventStream.OnNext(new WhiteboardEventState(WhiteboardEventType.OpenGalvitiaPopup, app[1]));
                    }
                }
                else if (message.StartsWith("ClosePopup", StringComparison.OrdinalIgnoreCase)) {

                    _whiteboardEventStream.OnNext(new WhiteboardEventState(WhiteboardEventType.CloseGalvitiaPopup, null));
                }
                else if (message.StartsWith("AddParticipants", StringComparison.OrdinalIgnoreCase)) {

                    var app = message.Split(':');

                    if (app.Length > 1) {

                        // The payload is a JSON string array, rejoined across colons as in the
                        // video-conference branches.
                        var users = JsonConvert.DeserializeObject<string[]>(string.Join(":", app.Skip(1)));

                        _whiteboardEventStream.OnNext(new WhiteboardEventState(WhiteboardEventType.AddPodAppointmentParticipantsReceived, users));
                    }
                }
                else if (message.StartsWith("OpenUri:", StringComparison.OrdinalIgnoreCase)) {
                    //Abre outra aplicação na tela e fecha a tela corrente

                    var app = message.Substring("OpenUri:".Length).Trim();

                    _whiteboardEventStream.OnNext(new WhiteboardEventState(WhiteboardEventType.OpenUri, app));
                }
                else if (message.StartsWith("JitsiOpen:", StringComparison.OrdinalIgnoreCase)) {

                    // Convert.ToBoolean accepts only true or false, in any letter case. Anything
                    // else throws and is logged by the outer catch, leaving jitsiState unchanged.
                    var enable = Convert.ToBoolean(message.Substring("JitsiOpen:".Length));

                    _whiteboardPipeStateStream.OnNext(_whiteboardPipeStateStream.Value.With(jitsiState: enable));
                }
                else if (message.StartsWith("WhiteboardExportCompleted", StringComparison.OrdinalIgnoreCase)) {
                    // Both export branches call the handler without a null check, so they rely on
                    // LateInitialization having run.
                    _mainCommandHandler.WhiteboardExportCompleted(true);
                }
                else if (message.StartsWith("WhiteboardExportNotCompleted", StringComparison.OrdinalIgnoreCase)) {
                    _mainCommandHandler.WhiteboardExportCompleted(false);
                }
                else if (message.StartsWith("RmsUser:", StringComparison.OrdinalIgnoreCase)) {
                    // A null user is ignored, so RMSUserStateChanged always carries a value.
                    var content = JsonConvert.DeserializeObject<RMSUserState>(message.Substring("RmsUser:".Length));

                    if (content != null) {
                        _whiteboardEventStream.OnNext(new WhiteboardEventState(WhiteboardEventType.RMSUserStateChanged, content));
                    }
                }
                else if (message.StartsWith("SetMSExchangeCredentials:", StringComparison.OrdinalIgnoreCase)) {
                    var content = JsonConvert.DeserializeObject<MobileExchangeData>(message.Substring("SetMSExchangeCredentials:".Length));
                    if (content == null) {
                        // A null payload clears the Exchange data through CleanExchangeData
                        // instead of storing null. The early return skips the With below.
                        _whiteboardPipeStateStream.OnNext(_whiteboardPipeStateStream.Value.CleanExchangeData());
                        return;
                    }

                    _whiteboardPipeStateStream.OnNext(_whiteboardPipeStateStream.Value.With(exchangeData: content));
                }
            }
            catch (Exception ex) {
                // Any exception thrown by a branch ends up here. The message is logged as an error
                // and dropped, and nothing is sent back over the pipe.
                Logger.ErrorWhiteboard(ex, "Pod received error");
            }
        }

        /// <summary>
        /// These static fields are initialized before any instance is created, so the subject
        /// initializers above can use them as starting values.
        /// </summary>
        public static WhiteboardPipeState DefaultWhiteboardPipeStateValue = new WhiteboardPipeState("", "", "", "", "", false, "", false, false, "", "", "", false, null);
        public static WhiteboardEventState DefaultWhiteboardEventValue = new WhiteboardEventState(WhiteboardEventType.None, null);

        #endregion Methods
    }
}
