// Stand-in for the Zoom Windows SDK .NET wrapper (ZOOM_SDK_DOTNET_WRAP, a native SDK, not served): the room's own participant.
namespace ZOOM_SDK_DOTNET_WRAP
{
    /// <summary>
    /// The room's own participant in the meeting.
    /// </summary>
    internal class UserInfoDotNetWrap : IUserInfoDotNetWrap
    {
        public uint UserId { get; set; }

        public string UserName { get; set; }

        public bool VideoOn { get; set; }

        public bool AudioMuted { get; set; }

        public bool IsMySelf() => true;

        public uint GetUserID() => UserId;

        public bool IsVideoOn() => VideoOn;

        public bool IsAudioMuted() => AudioMuted;

        public string GetUserNameW() => UserName;
    }
}
