// Stand-in for the Zoom Windows SDK .NET wrapper (ZOOM_SDK_DOTNET_WRAP, a native SDK, not served): the room's camera in a meeting.
using System;

namespace ZOOM_SDK_DOTNET_WRAP
{
    /// <summary>
    /// Turns the room's own video on and off; each change is reported through the video callback.
    /// </summary>
    public class MeetingVideoControllerDotNetWrap
    {
        private readonly MeetingServiceDotNetWrap meeting;
        private Action<uint, VideoStatus> onUserVideoStatusChange;

        internal MeetingVideoControllerDotNetWrap(MeetingServiceDotNetWrap meeting)
        {
            this.meeting = meeting;
        }

        public void Add_CB_onUserVideoStatusChange(Action<uint, VideoStatus> cb)
        {
            onUserVideoStatusChange += cb;
        }

        public SDKError MuteVideo() => SetVideo(false);

        public SDKError UnmuteVideo() => SetVideo(true);

        private SDKError SetVideo(bool on)
        {
            var self = meeting.Self;
            if (self != null)
            {
                self.VideoOn = on;
                var callback = onUserVideoStatusChange;
                CZoomSDKeDotNetWrap.Raise(() => callback?.Invoke(self.UserId, on ? VideoStatus.VideoStatus_On : VideoStatus.VideoStatus_Off));
            }
            return SDKError.SDKERR_SUCCESS;
        }
    }
}
