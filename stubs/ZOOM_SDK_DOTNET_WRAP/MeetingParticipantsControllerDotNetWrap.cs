// Stand-in for the Zoom Windows SDK .NET wrapper (ZOOM_SDK_DOTNET_WRAP, a native SDK, not served): participants of a meeting.
using System;

namespace ZOOM_SDK_DOTNET_WRAP
{
    /// <summary>
    /// Lists the meeting's participants: here only the room itself.
    /// </summary>
    public class MeetingParticipantsControllerDotNetWrap
    {
        private readonly MeetingServiceDotNetWrap meeting;
        private Action<uint[]> onUserJoin;
        private Action<uint[]> onUserLeft;

        internal MeetingParticipantsControllerDotNetWrap(MeetingServiceDotNetWrap meeting)
        {
            this.meeting = meeting;
        }

        public void Add_CB_onUserJoin(Action<uint[]> cb)
        {
            onUserJoin += cb;
        }

        public void Add_CB_onUserLeft(Action<uint[]> cb)
        {
            onUserLeft += cb;
        }

        public uint[] GetParticipantsList()
        {
            var self = meeting.Self;
            return self == null ? new uint[0] : new[] { self.UserId };
        }

        public IUserInfoDotNetWrap GetUserByUserID(uint userid)
        {
            var self = meeting.Self;
            return self != null && self.UserId == userid ? self : null;
        }
    }
}
