/*
 * Exposes the Zoom Windows SDK as a set of automation requests and events. Methods tagged with
 * RequestKey take requests, and SDK callbacks send events back as JSON through the base class's
 * pipeServer. Requests are posted to one captured SynchronizationContext, and each result is
 * handed back through a TaskCompletionSource. The order matters: Initialize stores settings,
 * starts the SDK, requests authentication and registers callbacks. OpenUrl, CreateMeeting and
 * JoinMeeting only work after OnAuthenticationReturn reports success. The meeting, share, video
 * and audio callbacks keep the status fields current, and the toggle requests read those fields to
 * pick a direction.
 */
using NamedPipeWrapper;
using Newtonsoft.Json;
using Galvitia.Automation;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Threading;
using ZOOM_SDK_DOTNET_WRAP;
using ZoomAutomationService.Models;
using ZoomAutomationService.Utils;

namespace ZoomAutomationService.Services
{
    /// <summary>
    /// Adapts the SDK singleton CZoomSDKeDotNetWrap.Instance to the request/event model of
    /// AutomationServiceBase; every SDK call made by a request handler runs on the captured
    /// context.
    /// </summary>
    public class ZoomService : AutomationServiceBase
    {
        /// <summary>
        /// Status flags for the local user, written by SDK callbacks and ClearStatus and read by
        /// the toggle handlers when no explicit value is given.
        /// </summary>
        private bool isVideoOn;
        private bool isAudioOn;
        private bool inShare;
        /// <summary>
        /// Becomes true only in OnAuthenticationReturn on AUTHRET_SUCCESS; EnsureAutenticated
        /// checks it.
        /// </summary>
        private bool isAutenticated;
        /// <summary>
        /// Starts at 0 and is set by TryInitializeCurrentUser once a meeting is entered; the video
        /// and audio callbacks only react to this id, and the microphone toggle targets it.
        /// </summary>
        private uint currentUserId;
        /// <summary>
        /// Target of every context.Post; SDK calls, the awaits inside posted lambdas and message
        /// boxes all run there.
        /// </summary>
        private readonly SynchronizationContext context;
        /// <summary>
        /// Set by Initialize; read by Join for the fallback display name and by SetDefaultSettings
        /// for dual-screen mode.
        /// </summary>
        private ZoomSettings zoomSettings;
        #region Properties

        /// <summary>
        /// Backing field of InMeeting; write through the property so listeners get notified.
        /// </summary>
        bool _InMeeting;
        bool InMeeting
        {
            get { return _InMeeting; }
            // Pushes InMeetingChanged only on a real change, so repeated ClearStatus calls while
            // already out of a meeting send nothing.
            set
            {
                if (_InMeeting == value)
                    return;
                _InMeeting = value;
                PushEvent("InMeetingChanged", value);
            }
        }

        /// <summary>
        /// Throws until authentication has succeeded. A true result from Initialize only means the
        /// SDKAuth request was accepted, because the flag is set later by the callback.
        /// </summary>
        void EnsureAutenticated()
        {
            if (!isAutenticated)
                throw new Exception("Zoom service not initialized");
        }

        #endregion

        #region Method

        /// <summary>
        /// Fetches the token owner's profile from the Zoom REST API with a bearer header and
        /// deserializes the body into ZoomUser. An empty token throws before any request, and a
        /// non-success status throws from EnsureSuccessStatusCode.
        /// </summary>
        public async Task<ZoomUser> GetUserAsync(string accessToken, CancellationToken cancel = default(CancellationToken))
        {
            Logger.Default.Trace("Get user");
            if (string.IsNullOrEmpty(accessToken))
                throw new Exception("Token cannot be null");

            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                var requestUrl = $"https://api.zoom.us/v2/users/me";
                var response = await httpClient.GetAsync(requestUrl, cancel);
                response.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<ZoomUser>(await response.Content.ReadAsStringAsync());
            }
        }

        /// <summary>
        /// Requests the user's ZAK token from the REST API and returns the "token" property of the
        /// JSON body. Create and Join use it to start or join as that user without an SDK login.
        /// </summary>
        private async Task<string> GetUserZakAsync(string accessToken, CancellationToken cancel = default(CancellationToken))
        {
            Logger.Default.Trace("Get user ZAK token");
            if (string.IsNullOrEmpty(accessToken))
                throw new Exception("Token cannot be null");

            using (HttpClient httpClient = new HttpClient())
            {
                // 0 days, 0 hours, 0 minutes, 30 seconds: a request taking longer than 30 seconds
                // fails with a timeout.
                httpClient.Timeout = new TimeSpan(0, 0, 0, 30);
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                var requestUrl = $"https://api.zoom.us/v2/users/me/token?type=zak";
                var response = await httpClient.GetAsync(requestUrl, cancel);
                response.EnsureSuccessStatusCode();
                return Newtonsoft.Json.Linq.JObject.Parse(await response.Content.ReadAsStringAsync()).GetValue("token").ToString();
            }
        }

        [RequestKey("Initialize")]
        private async Task<bool> TryInitializeAsync(InitializeRequest parms)
        {
            Logger.Default.Trace("Initialize");
            // RunContinuationsAsynchronously keeps the awaiting caller's continuation from running
            // inline inside TrySetResult on the context thread.
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Everything below runs on the captured context; any exception is logged and turns
            // into a false result instead of propagating.
            context.Post(d =>
            {
                try
                {
                    // Stored before authentication starts, because the success callback calls
                    // SetDefaultSettings, which reads EnableDualScreenMode from here.
                    zoomSettings = new ZoomSettings
                    {
                        RoomName = parms.RoomName,
                        EnableDualScreenMode = parms.EnableDualScreenMode
                    };

                    InitParam initParams = new InitParam()
                    {
                        web_domain = "https://zoom.us"
                    };

                    SDKError err = CZoomSDKeDotNetWrap.Instance.Initialize(initParams);
                    if (err != SDKError.SDKERR_SUCCESS)
                        throw new Exception($"Initialize failed {err}");

                    Logger.Default.Trace("SDK authentication");
                    // The auth callbacks are attached before SDKAuth is called, so the result it
                    // raises reaches OnAuthenticationReturn.
                    var authService = CZoomSDKeDotNetWrap.Instance.GetAuthServiceWrap();
                    authService.Add_CB_onAuthenticationReturn(OnAuthenticationReturn);
                    authService.Add_CB_onLoginRet(OnLoginRet);
                    authService.Add_CB_onLogout(OnLogout);

                    AuthParam authParms = new AuthParam
                    {
                        appKey = parms.AppKey,
                        appSecret = parms.AppSecret,
                    };
                    // Success here only means the request was accepted; the real outcome arrives
                    // in OnAuthenticationReturn, which sets isAutenticated.
                    err = authService.SDKAuth(authParms);
                    if (err != SDKError.SDKERR_SUCCESS)
                        throw new Exception($"SDKAuth failed {err}");

                    Logger.Default.Trace("SDK event registration");
                    // Registers the meeting, share, video, audio, participant and waiting-room
                    // callbacks that keep the status fields and pushed events in step with the
                    // SDK.
                    var meetingService = CZoomSDKeDotNetWrap.Instance.GetMeetingServiceWrap();
                    var meetingShareController = meetingService.GetMeetingShareController();
                    var meetingVideoController = meetingService.GetMeetingVideoController();
                    var meetingAudioController = meetingService.GetMeetingAudioController();
                    var meetingParticipantsController = meetingService.GetMeetingParticipantsController();
                    var meetingWaitingRoomController = meetingService.GetMeetingWaitingRoomController();
                    meetingWaitingRoomController.Add_CB_onWatingRoomUserJoin(OnWatingRoomUserJoin);
                    meetingWaitingRoomController.Add_CB_onWatingRoomUserLeft(OnWatingRoomUserLeft);
                    meetingService.Add_CB_onMeetingStatusChanged(OnMeetingStatusChanged);
                    meetingShareController.Add_CB_onSharingStatus(OnSharingStatusChanged);
                    meetingVideoController.Add_CB_onUserVideoStatusChange(OnUserVideoStatusChanged);
                    meetingAudioController.Add_CB_onUserAudioStatusChange(OnUserAudioStatusChanged);
                    meetingParticipantsController.Add_CB_onUserJoin(OnUserJoin);
                    meetingParticipantsController.Add_CB_onUserLeft(OnUserLeft);
                    tcs.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    Logger.Default.Error(ex);
                    tcs.TrySetResult(false);
                }
            }, null);
            return await tcs.Task;
        }

        /// <summary>
        /// Reads a meeting URL's query: confno, pwd, token and isSelf. For
        /// "?confno=123&amp;token=t&amp;isSelf=true" it creates meeting 123 with token t. When
        /// isSelf is missing or not "true"/"false", it joins with the password. An unparsable
        /// confno becomes 0.
        /// </summary>
        [RequestKey("OpenUrl")]
        private async Task<bool> TryOpenUrlAsync(string url)
        {
            // Only the part before '?' is logged, so the password and token in the query stay out
            // of the trace; a null url logs just "OpenUrl ".
            Logger.Default.Trace($"OpenUrl {url?.Split('?')[0]}");
            try
            {
                EnsureAutenticated();
                // A null or malformed url throws here and ends in the catch, which shows the
                // message on the context and returns false.
                Uri uri = new Uri(url);
                var urlParms = HttpUtility.ParseQueryString(uri.Query);
                ulong.TryParse(urlParms["confno"], out ulong meetingNumber);
                string meetingPwd = urlParms["pwd"];
                string token = urlParms["token"];
                bool.TryParse(urlParms["isSelf"], out bool isSelf);

                // Calls the other handlers directly; they do their own posting to the context, so
                // this method needs no post of its own.
                if (isSelf)
                {
                    return await TryCreateMeetingAsync(new CreateMeetingRequest
                    {
                        MeetingNumber = meetingNumber,
                        AccessToken = token
                    });
                }
                else
                {
                    return await TryJoinMeetingAsync(new JoinMeetingRequest
                    {
                        MeetingNumber = meetingNumber,
                        MeetingPassword = meetingPwd,
                        AccessToken = token
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.Default.Error(ex);
                context.Post(d =>
                {
                    MessageUtils.ShowMessageBox(ex.Message, true);
                }, null);
            }
            return false;
        }

        /// <summary>
        /// Starts a meeting as the token's owner. The tcs gives true once the SDK accepts Start,
        /// and progress then arrives through OnMeetingStatusChanged. Failures are logged, give
        /// false and show a message box.
        /// </summary>
        [RequestKey("CreateMeeting")]
        private async Task<bool> TryCreateMeetingAsync(CreateMeetingRequest parms)
        {
            Logger.Default.Trace($"Create meeting {parms?.MeetingNumber ?? 0}");
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // An async lambda, so the REST awaits inside resume on the captured context before the
            // SDK call.
            context.Post(async d =>
            {
                try
                {
                    EnsureAutenticated();
                    string zak = null;
                    ZoomUser user = null;
                    // Without a token, Start runs with a null ZAK and user name. A REST failure is
                    // only logged and Start still runs. If the ZAK fetch fails, the profile is not
                    // fetched.
                    if (!string.IsNullOrEmpty(parms.AccessToken))
                    {
                        try
                        {
                            zak = await GetUserZakAsync(parms.AccessToken);
                            user = await GetUserAsync(parms.AccessToken);
                        }
                        catch (Exception ex1)
                        {
                            Logger.Default.Error(ex1);
                        }
                    }
                    StartParam param = new StartParam()
                    {
                        userType = SDKUserType.SDK_UT_WITHOUT_LOGIN,
                        withoutloginStart = new StartParam4WithoutLogin()
                        {
                            meetingNumber = parms.MeetingNumber,
                            userZAK = zak,
                            userName = user?.DisplayName,
                            zoomuserType = ZoomUserType.ZoomUserType_APIUSER
                        }
                    };

                    // A null parms would already have thrown at the AccessToken check above, so
                    // execution reaches here only with a request object.
                    SDKError err = CZoomSDKeDotNetWrap.Instance.GetMeetingServiceWrap().Start(param);
                    if (err != SDKError.SDKERR_SUCCESS)
                        throw new Exception($"Start failed {err}");

                    tcs.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    Logger.Default.Error(ex);
                    tcs.TrySetResult(false);
                    MessageUtils.ShowMessageBox(ex.Message, true);
                }
            }, null);
            return await tcs.Task;
        }

        /// <summary>
        /// Joins a meeting, with the same token handling as CreateMeeting; it joins with audio and
        /// video on and with the password taken from the request.
        /// </summary>
        [RequestKey("JoinMeeting")]
        private async Task<bool> TryJoinMeetingAsync(JoinMeetingRequest parms)
        {
            Logger.Default.Trace($"Join meeting {parms?.MeetingNumber ?? 0}");
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            context.Post(async d =>
            {
                try
                {
                    EnsureAutenticated();
                    string zak = null;
                    ZoomUser user = null;
                    if (!string.IsNullOrEmpty(parms.AccessToken))
                    {
                        try
                        {
                            zak = await GetUserZakAsync(parms.AccessToken);
                            user = await GetUserAsync(parms.AccessToken);
                        }
                        catch (Exception ex1)
                        {
                            Logger.Default.Error(ex1);
                        }
                    }
                    JoinParam param = new JoinParam()
                    {
                        userType = SDKUserType.SDK_UT_WITHOUT_LOGIN,
                        withoutloginJoin = new JoinParam4WithoutLogin()
                        {
                            meetingNumber = parms.MeetingNumber,
                            userZAK = zak,
                            userName = user?.DisplayName ?? zoomSettings.RoomName,
                            psw = parms.MeetingPassword,
                            isAudioOff = false,
                            isVideoOff = false
                        }
                    };
                    SDKError err = CZoomSDKeDotNetWrap.Instance.GetMeetingServiceWrap().Join(param);
                    if (err != SDKError.SDKERR_SUCCESS)
                        throw new Exception($"Join failed {err}");
                    tcs.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    Logger.Default.Error(ex);
                    tcs.TrySetResult(false);
                    MessageUtils.ShowMessageBox(ex.Message, true);
                }
            }, null);
            return await tcs.Task;
        }

        /// <summary>
        /// Leaves the current meeting. No authentication check is made, and failures give false
        /// without being logged.
        /// </summary>
        [RequestKey("StopMeeting")]
        private async Task<bool> TryStopMeetingAsync()
        {
            Logger.Default.Trace("Stop meeting");
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            context.Post(d =>
            {
                try
                {
                    SDKError err = CZoomSDKeDotNetWrap.Instance.GetMeetingServiceWrap().Leave(LeaveMeetingCmd.LEAVE_MEETING);
                    if (err != SDKError.SDKERR_SUCCESS)
                        throw new Exception($"Leave failed {err}");
                    tcs.TrySetResult(true);
                }
                catch (Exception)
                {
                    tcs.TrySetResult(false);
                }
            }, null);
            return await tcs.Task;
        }

        /// <summary>
        /// Starts or stops sharing a monitor. The nullable Value chooses the action: null flips the
        /// current state, while true or false force it. Returns true when the SDK accepts the call
        /// or nothing needs doing.
        /// </summary>
        [RequestKey("ToggleMonitorShare")]
        private async Task<bool> TryToggleMonitorShareAsync(ToggleShareRequest parms)
        {
            Logger.Default.Trace("Toggle share meeting");
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            context.Post(d =>
            {
                try
                {
                    // Value true while inShare is already true does nothing and still reports
                    // success.
                    if (parms.Value == true && inShare == parms.Value)
                    {
                        Logger.Default.Trace("Meeting already in sharing");
                    }
                    else
                    {
                        var shareService = CZoomSDKeDotNetWrap.Instance.GetMeetingServiceWrap().GetMeetingShareController();
                        if (shareService.CanStartShare())
                        {
                            SDKError err;
                            // && binds before ||, so this stops sharing when Value is false, or
                            // when Value is null and inShare is true. inShare also becomes true
                            // when another participant shares, so a null toggle then calls
                            // StopShare.
                            if (inShare && parms.Value == null || parms.Value == false)
                                err = shareService.StopShare();
                            else
                            {
                                // A failure to share computer sound is only a warning; the monitor
                                // share is still attempted with parms.MonitorId.
                                err = shareService.EnableShareComputerSound(true);
                                if (err != SDKError.SDKERR_SUCCESS)
                                    Logger.Default.Warn($"EnableShareComputerSound failed {err}");
                                err = shareService.StartMonitorShare(parms.MonitorId);
                            }
                            if (err != SDKError.SDKERR_SUCCESS)
                                throw new Exception($"{(inShare ? "StopShare" : "StartMonitorShare")} failed {err}");
                        }
                        else
                            throw new Exception("User can start share");
                    }
                    tcs.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    Logger.Default.Error(ex);
                    tcs.TrySetResult(false);
                }
            }, null);
            return await tcs.Task;
        }

        /// <summary>
        /// Mutes or unmutes the local video. Null flips isVideoOn: if video is on it mutes, if off
        /// it unmutes. True or false forces unmute or mute regardless of the flag.
        /// </summary>
        [RequestKey("ToggleCamera")]
        private async Task<bool> TryToggleCameraAsync(bool? value)
        {
            Logger.Default.Trace("Toggle camera");
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            context.Post(d =>
            {
                try
                {
                    var meetingVideoController = CZoomSDKeDotNetWrap.Instance.GetMeetingServiceWrap().GetMeetingVideoController();
                    SDKError err;
                    // && binds first: the condition is (isVideoOn && no value) || value == false.
                    if (isVideoOn && !value.HasValue || value == false)
                        err = meetingVideoController.MuteVideo();
                    else
                        err = meetingVideoController.UnmuteVideo();
                    if (err != SDKError.SDKERR_SUCCESS)
                        throw new Exception($"{(isVideoOn ? "MuteVideo" : "UnmuteVideo")} failed {err}");
                    tcs.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    Logger.Default.Error(ex);
                    tcs.TrySetResult(false);
                }
            }, null);
            return await tcs.Task;
        }

        /// <summary>
        /// Same choice as the camera toggle, but driven by isAudioOn and applied to currentUserId;
        /// with no meeting entered yet, that id is still 0.
        /// </summary>
        [RequestKey("ToggleMicrophone")]
        private async Task<bool> TryToggleMicrophoneAsync(bool? value)
        {
            Logger.Default.Trace("Toggle microphone");
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            context.Post(d =>
            {
                try
                {
                    var meetingService = CZoomSDKeDotNetWrap.Instance.GetMeetingServiceWrap();
                    var meetingVideoController = meetingService.GetMeetingVideoController();
                    var meetingAudioController = meetingService.GetMeetingAudioController();
                    SDKError err;
                    if (isAudioOn && !value.HasValue || value == false)
                        err = meetingAudioController.MuteAudio(currentUserId, true);
                    else
                        err = meetingAudioController.UnMuteAudio(currentUserId);
                    if (err != SDKError.SDKERR_SUCCESS)
                        throw new Exception($"{(isAudioOn ? "MuteAudio" : "UnMuteAudio")} failed {err}");
                    tcs.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    Logger.Default.Error(ex);
                    tcs.TrySetResult(false);
                }
            }, null);
            return await tcs.Task;
        }

        /// <summary>
        /// Admits everyone in the waiting room; the result is true whenever AdmitAllToMeeting does
        /// not throw.
        /// </summary>
        [RequestKey("AdmitAll")]
        private async Task<bool> AdmitAllAsync(bool? value)
        {
            Logger.Default.Trace("AdmitAll");
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            context.Post(d =>
            {
                try
                {
                    var meetingWaitingRoomController = CZoomSDKeDotNetWrap.Instance.GetMeetingServiceWrap().GetMeetingWaitingRoomController();
                    meetingWaitingRoomController.AdmitAllToMeeting();
                    tcs.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    Logger.Default.Error(ex);
                    tcs.TrySetResult(false);
                }
            }, null);
            return await tcs.Task;
        }
        #endregion

        #region Helpers
        /// <summary>
        /// The base is built with ConstantData.PipeName, which provides pipeServer for PushEvent.
        /// </summary>
        public ZoomService()
            : base(ConstantData.PipeName)
        {
            // When the constructing thread has no context, a DispatcherSynchronizationContext for
            // that thread's dispatcher is used. Posted work only runs while that dispatcher is
            // pumping, and until then every request awaits forever.
            context = SynchronizationContext.Current;
            if (context == null)
                context = new DispatcherSynchronizationContext();

            Disposed += ZoomAutomationService_Disposed;
        }

        /// <summary>
        /// Releases the SDK through CleanUp when the service is disposed.
        /// </summary>
        void ZoomAutomationService_Disposed(object sender, EventArgs e)
        {
            CZoomSDKeDotNetWrap.Instance.CleanUp();
        }

        /// <summary>
        /// Applies fixed general, audio, share, video and meeting options; runs from the
        /// authentication success callback. Auto full-screen is set twice, so the second call wins
        /// and it ends up following EnableDualScreenMode, with false when no settings were stored.
        /// </summary>
        void SetDefaultSettings()
        {
            Logger.Default.Trace("Set default zoom settings");
            var settings = CZoomSDKeDotNetWrap.Instance.GetSettingServiceWrap();

            var generalSettings = settings.GetGeneralSettings();
            generalSettings.EnableAutoFullScreenVideoWhenJoinMeeting(false);
            generalSettings.EnableDualScreenMode(zoomSettings?.EnableDualScreenMode ?? false);
            generalSettings.EnableAutoFullScreenVideoWhenJoinMeeting(zoomSettings?.EnableDualScreenMode ?? false);

            var audioSettings = settings.GetAudioSettings();
            audioSettings.EnableAutoJoinAudio(true);

            var shareSettings = settings.GetShareSettings();
            shareSettings.EnableGreenBorderWhenShare(true);

            var videoSettings = settings.GetVideoSettings();
            videoSettings.EnableHDVideo(true);
            videoSettings.EnableAutoTurnOffVideoWhenJoinMeeting(false);

            var meetingConfiguration = CZoomSDKeDotNetWrap.Instance.GetMeetingServiceWrap().GetMeetingConfiguration();
            meetingConfiguration.EnableAutoEndOtherMeetingWhenStartMeeting(true);
            meetingConfiguration.EnableAutoAdjustMicVolumeWhenJoinAudio(true);
            meetingConfiguration.EnableAutoAdjustSpeakerVolumeWhenJoinAudio(true);
            meetingConfiguration.EnableAutoHideJoinAudioDialog(true);
            meetingConfiguration.EnableToolTipsShow(false);
        }

        /// <summary>
        /// Finds the local participant by scanning for IsMySelf. If none is found, it falls back to
        /// the previously stored currentUserId. It then copies that user's id, video state and
        /// unmuted state into the fields.
        /// </summary>
        void TryInitializeCurrentUser()
        {
            try
            {
                Logger.Default.Trace("Initialize current user");
                var meetingParticipantsController = CZoomSDKeDotNetWrap.Instance.GetMeetingServiceWrap().GetMeetingParticipantsController();
                IUserInfoDotNetWrap currentUser = null;
                var ids = meetingParticipantsController.GetParticipantsList();
                foreach (uint id in ids)
                {
                    var user = meetingParticipantsController.GetUserByUserID(id);
                    if (user != null && user.IsMySelf())
                    {
                        currentUser = user;
                        break;
                    }
                }
                if (currentUser == null)
                    currentUser = meetingParticipantsController.GetUserByUserID(currentUserId);
                currentUserId = currentUser.GetUserID();
                isVideoOn = currentUser.IsVideoOn();
                isAudioOn = !currentUser.IsAudioMuted();
            }
            catch (Exception ex)
            {
                Logger.Default.Error(ex);
            }
        }

        /// <summary>
        /// Resets the meeting flags. InMeeting goes through the property, so InMeetingChanged is
        /// only pushed when it was true. currentUserId is kept and serves as the fallback in
        /// TryInitializeCurrentUser.
        /// </summary>
        void ClearStatus()
        {
            InMeeting = false;
            isVideoOn = false;
            isAudioOn = false;
            inShare = false;
        }

        /// <summary>
        /// Wraps a name and payload in a PipeEvent, serializes it with Json.NET and hands the JSON
        /// string to pipeServer.
        /// </summary>
        void PushEvent(string eventName, object eventData = null)
        {
            pipeServer.PushMessage(JsonConvert.SerializeObject(new PipeEvent { EventKey = eventName, EventData = eventData }));
        }

        /// <summary>
        /// Looks up the waiting-room user's name and pushes it with the id as a string. A failed
        /// lookup, including a null info, is logged and no event is sent.
        /// </summary>
        void OnWatingRoomUserJoin(uint userID)
        {
            try
            {
                var meetingWaitingRoomController = CZoomSDKeDotNetWrap.Instance.GetMeetingServiceWrap().GetMeetingWaitingRoomController();
                var info = meetingWaitingRoomController.GetWaitingRoomUserInfoByID(userID);
                PushEvent("WatingRoomUserJoin", new
                {
                    UserId = userID.ToString(),
                    Name = info.GetUserNameW()
                });
            }
            catch (Exception ex)
            {
                Logger.Default.Error(ex);
            }
        }

        /// <summary>
        /// Sends only the id as a string, with no lookup, unlike the join event.
        /// </summary>
        void OnWatingRoomUserLeft(uint userID)
        {
            PushEvent("WatingRoomUserLeft", userID.ToString());
        }

        /// <summary>
        /// Keeps the status flags in step with the meeting state, then pushes MeetingStatusChanged
        /// with the enum name for every status, including those not handled below.
        /// </summary>
        void OnMeetingStatusChanged(MeetingStatus status, int iResult)
        {
            try
            {
                Logger.Default.Trace($"Meeting status changed {status}");
                switch (status)
                {
                    // Every state outside an active meeting clears the flags.
                    case MeetingStatus.MEETING_STATUS_IDLE:
                    case MeetingStatus.MEETING_STATUS_CONNECTING:
                    case MeetingStatus.MEETING_STATUS_DISCONNECTING:
                    case MeetingStatus.MEETING_STATUS_ENDED:
                    case MeetingStatus.MEETING_STATUS_LOCKED:
                    case MeetingStatus.MEETING_STATUS_IN_WAITING_ROOM:
                        {
                            ClearStatus();
                            break;
                        }
                    // Also queues a message box on the context with the SDK's result code.
                    case MeetingStatus.MEETING_STATUS_FAILED:
                        {
                            ClearStatus();
                            context.Post(d =>
                            {
                                MessageUtils.ShowMessageBox($"Unable to connect to the meeting (Error:{iResult})", true);
                            }, null);
                            break;
                        }
                    // InMeetingChanged is pushed before the current user is read and before
                    // MeetingStatusChanged.
                    case MeetingStatus.MEETING_STATUS_INMEETING:
                        {
                            InMeeting = true;
                            TryInitializeCurrentUser();
                            break;
                        }
                }
                PushEvent("MeetingStatusChanged", status.ToString());
            }
            catch (Exception ex)
            {
                Logger.Default.Error(ex);
            }
        }

        /// <summary>
        /// On success it marks the service authenticated and applies the default settings. Any
        /// other result only logs a warning, so OpenUrl, Create and Join keep throwing. The event
        /// is pushed in both cases.
        /// </summary>
        void OnAuthenticationReturn(AuthResult ret)
        {
            try
            {
                if (ret != AuthResult.AUTHRET_SUCCESS)
                    Logger.Default.Warn($"SDKAuth authentication return failed {ret}");
                else
                {
                    Logger.Default.Trace($"SDKAuth authentication return {ret}");
                    isAutenticated = true;
                    SetDefaultSettings();
                }
                PushEvent("AuthenticationReturn", ret.ToString());
            }
            catch (Exception ex)
            {
                Logger.Default.Error(ex);
            }
        }

        /// <summary>
        /// Only logs the login result; authentication state comes from OnAuthenticationReturn.
        /// </summary>
        void OnLoginRet(LOGINSTATUS ret, IAccountInfo pAccountInfo, LOGINFAILREASON reason)
        {
            Logger.Default.Trace($"SDKAuth login return {ret}");
        }

        /// <summary>
        /// Only logs; the fields keep their values after a logout.
        /// </summary>
        void OnLogout()
        {
            Logger.Default.Warn("SDKAuth logout");
        }

        /// <summary>
        /// Begin and end statuses, for the local user's share and another participant's share
        /// alike, set or clear inShare. Other statuses leave it unchanged but still push the event.
        /// </summary>
        void OnSharingStatusChanged(SharingStatus status, uint userId)
        {
            try
            {
                Logger.Default.Trace($"Sharing status changed {status}");
                if (status == SharingStatus.Sharing_Self_Send_Begin || status == SharingStatus.Sharing_Other_Share_Begin)
                    inShare = true;
                else if (status == SharingStatus.Sharing_Self_Send_End || status == SharingStatus.Sharing_Other_Share_End)
                    inShare = false;
                PushEvent("SharingStatusChanged", status.ToString());
            }
            catch (Exception ex)
            {
                Logger.Default.Error(ex);
            }
        }

        /// <summary>
        /// Ignores every user but currentUserId. VideoStatus_On sets isVideoOn to true and any
        /// other status sets it to false, and only then is the event pushed.
        /// </summary>
        void OnUserVideoStatusChanged(uint userId, VideoStatus status)
        {
            try
            {
                Logger.Default.Trace($"User {userId} video status changed {status}");
                if (userId == currentUserId)
                {
                    isVideoOn = status == VideoStatus.VideoStatus_On;
                    Logger.Default.Trace($"Current user video status changed {isVideoOn}");
                    PushEvent("CurrentUserVideoStatusChanged", status.ToString());
                }
            }
            catch (Exception ex)
            {
                Logger.Default.Error(ex);
            }
        }

        /// <summary>
        /// Takes the first entry for currentUserId. isAudioOn becomes true only when the status
        /// enum name contains "UnMuted", so every other status counts as muted. With no matching
        /// entry, nothing changes and no event is sent.
        /// </summary>
        void OnUserAudioStatusChanged(IUserAudioStatusDotNetWrap[] lstAudioStatusChang)
        {
            try
            {
                Logger.Default.Trace($"User audio status changed (Items:{lstAudioStatusChang.Count()})");
                var user = lstAudioStatusChang.FirstOrDefault(c => c.GetUserId() == currentUserId);
                if (user != null)
                {
                    string status = user.GetStatus().ToString();
                    isAudioOn = status.Contains("UnMuted");
                    Logger.Default.Trace($"Current user audio status changed {isAudioOn}");
                    PushEvent("CurrentUserAudioStatusChanged", status);
                }
            }
            catch (Exception ex)
            {
                Logger.Default.Error(ex);
            }
        }

        /// <summary>
        /// Only logs how many users joined; no event is pushed.
        /// </summary>
        void OnUserJoin(uint[] userIds)
        {
            Logger.Default.Trace($"Users join (Items:{userIds.Count()})");
        }

        /// <summary>
        /// Only logs how many users left; no event is pushed.
        /// </summary>
        void OnUserLeft(uint[] userIds)
        {
            Logger.Default.Trace($"Users left (Items:{userIds.Count()})");
        }

        #endregion
    }
}
