// Stand-in for the Zoom Windows SDK .NET wrapper (ZOOM_SDK_DOTNET_WRAP, a native SDK, not served): screen sharing in a meeting.
using System;

namespace ZOOM_SDK_DOTNET_WRAP
{
    /// <summary>
    /// Shares a monitor in the meeting; start and stop are reported through the sharing callback.
    /// </summary>
    public class MeetingShareControllerDotNetWrap
    {
        private readonly MeetingServiceDotNetWrap meeting;
        private Action<SharingStatus, uint> onSharingStatus;

        internal MeetingShareControllerDotNetWrap(MeetingServiceDotNetWrap meeting)
        {
            this.meeting = meeting;
        }

        public void Add_CB_onSharingStatus(Action<SharingStatus, uint> cb)
        {
            onSharingStatus += cb;
        }

        /// <summary>
        /// Sharing is possible while in a meeting.
        /// </summary>
        public bool CanStartShare() => meeting.Self != null;

        public SDKError EnableShareComputerSound(bool bEnable)
        {
            return SDKError.SDKERR_SUCCESS;
        }

        public SDKError StartMonitorShare(string monitorID)
        {
            RaiseSharing(SharingStatus.Sharing_Self_Send_Begin);
            return SDKError.SDKERR_SUCCESS;
        }

        public SDKError StopShare()
        {
            RaiseSharing(SharingStatus.Sharing_Self_Send_End);
            return SDKError.SDKERR_SUCCESS;
        }

        private void RaiseSharing(SharingStatus status)
        {
            var callback = onSharingStatus;
            var userId = meeting.Self?.UserId ?? 0;
            CZoomSDKeDotNetWrap.Raise(() => callback?.Invoke(status, userId));
        }
    }
}
