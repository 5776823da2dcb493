// Stand-in for the Zoom Windows SDK .NET wrapper (ZOOM_SDK_DOTNET_WRAP, a native SDK, not served): the meeting's waiting room.
using System;

namespace ZOOM_SDK_DOTNET_WRAP
{
    /// <summary>
    /// The waiting room; nobody ever waits here, so its callbacks are never raised.
    /// </summary>
    public class MeetingWaitingRoomControllerDotNetWrap
    {
        private Action<uint> onWatingRoomUserJoin;
        private Action<uint> onWatingRoomUserLeft;

        public void Add_CB_onWatingRoomUserJoin(Action<uint> cb)
        {
            onWatingRoomUserJoin += cb;
        }

        public void Add_CB_onWatingRoomUserLeft(Action<uint> cb)
        {
            onWatingRoomUserLeft += cb;
        }

        public SDKError AdmitAllToMeeting()
        {
            return SDKError.SDKERR_SUCCESS;
        }

        public IUserInfoDotNetWrap GetWaitingRoomUserInfoByID(uint userid)
        {
            return null;
        }
    }
}
