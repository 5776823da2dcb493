// Stand-in for the Zoom Windows SDK .NET wrapper (ZOOM_SDK_DOTNET_WRAP, a native SDK, not served): audio state change of a participant.
namespace ZOOM_SDK_DOTNET_WRAP
{
    /// <summary>
    /// Audio state change of one participant.
    /// </summary>
    internal class UserAudioStatusDotNetWrap : IUserAudioStatusDotNetWrap
    {
        private readonly uint userId;
        private readonly AudioStatus status;

        public UserAudioStatusDotNetWrap(uint userId, AudioStatus status)
        {
            this.userId = userId;
            this.status = status;
        }

        public uint GetUserId() => userId;

        public AudioStatus GetStatus() => status;
    }
}
