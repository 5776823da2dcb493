// Stand-in for the Zoom Windows SDK .NET wrapper (ZOOM_SDK_DOTNET_WRAP, a native SDK, not served): a meeting participant.
namespace ZOOM_SDK_DOTNET_WRAP
{
    /// <summary>
    /// A meeting participant or a user in the waiting room.
    /// </summary>
    public interface IUserInfoDotNetWrap
    {
        bool IsMySelf();

        uint GetUserID();

        bool IsVideoOn();

        bool IsAudioMuted();

        string GetUserNameW();
    }
}
