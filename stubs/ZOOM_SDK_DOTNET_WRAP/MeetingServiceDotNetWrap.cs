// Stand-in for the Zoom Windows SDK .NET wrapper (ZOOM_SDK_DOTNET_WRAP, a native SDK, not served): meeting service.
using System;

namespace ZOOM_SDK_DOTNET_WRAP
{
    /// <summary>
    /// Starts, joins and leaves a meeting. Here a meeting has one participant, the room itself:
    /// start and join report connecting then in-meeting, leave reports disconnecting then ended.
    /// </summary>
    public class MeetingServiceDotNetWrap
    {
        private Action<MeetingStatus, int> onMeetingStatusChanged;
        private readonly MeetingConfigurationDotNetWrap configuration = new MeetingConfigurationDotNetWrap();
        private readonly MeetingShareControllerDotNetWrap shareController;
        private readonly MeetingVideoControllerDotNetWrap videoController;
        private readonly MeetingAudioControllerDotNetWrap audioController;
        private readonly MeetingParticipantsControllerDotNetWrap participantsController;
        private readonly MeetingWaitingRoomControllerDotNetWrap waitingRoomController = new MeetingWaitingRoomControllerDotNetWrap();

        public MeetingServiceDotNetWrap()
        {
            shareController = new MeetingShareControllerDotNetWrap(this);
            videoController = new MeetingVideoControllerDotNetWrap(this);
            audioController = new MeetingAudioControllerDotNetWrap(this);
            participantsController = new MeetingParticipantsControllerDotNetWrap(this);
        }

        /// <summary>
        /// The room's own participant while in a meeting, otherwise null.
        /// </summary>
        internal UserInfoDotNetWrap Self { get; private set; }

        public void Add_CB_onMeetingStatusChanged(Action<MeetingStatus, int> cb)
        {
            onMeetingStatusChanged += cb;
        }

        public SDKError Start(StartParam startParam)
        {
            Enter(startParam.withoutloginStart?.userName, false, false);
            return SDKError.SDKERR_SUCCESS;
        }

        public SDKError Join(JoinParam joinParam)
        {
            var join = joinParam.withoutloginJoin;
            Enter(join?.userName, join?.isVideoOff ?? false, join?.isAudioOff ?? false);
            return SDKError.SDKERR_SUCCESS;
        }

        public SDKError Leave(LeaveMeetingCmd leaveCmd)
        {
            if (Self != null)
            {
                Self = null;
                RaiseStatus(MeetingStatus.MEETING_STATUS_DISCONNECTING);
                RaiseStatus(MeetingStatus.MEETING_STATUS_ENDED);
            }
            return SDKError.SDKERR_SUCCESS;
        }

        public MeetingConfigurationDotNetWrap GetMeetingConfiguration() => configuration;

        public MeetingShareControllerDotNetWrap GetMeetingShareController() => shareController;

        public MeetingVideoControllerDotNetWrap GetMeetingVideoController() => videoController;

        public MeetingAudioControllerDotNetWrap GetMeetingAudioController() => audioController;

        public MeetingParticipantsControllerDotNetWrap GetMeetingParticipantsController() => participantsController;

        public MeetingWaitingRoomControllerDotNetWrap GetMeetingWaitingRoomController() => waitingRoomController;

        private void Enter(string userName, bool videoOff, bool audioOff)
        {
            Self = new UserInfoDotNetWrap { UserId = 1, UserName = userName, VideoOn = !videoOff, AudioMuted = audioOff };
            RaiseStatus(MeetingStatus.MEETING_STATUS_CONNECTING);
            RaiseStatus(MeetingStatus.MEETING_STATUS_INMEETING);
        }

        private void RaiseStatus(MeetingStatus status)
        {
            var callback = onMeetingStatusChanged;
            CZoomSDKeDotNetWrap.Raise(() => callback?.Invoke(status, 0));
        }
    }
}
