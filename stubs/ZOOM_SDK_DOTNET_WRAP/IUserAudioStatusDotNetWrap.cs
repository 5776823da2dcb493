// Stand-in for the Zoom Windows SDK .NET wrapper (ZOOM_SDK_DOTNET_WRAP, a native SDK, not served): audio state change of a participant.
namespace ZOOM_SDK_DOTNET_WRAP
{
    /// <summary>
    /// Audio state change of one participant.
    /// </summary>
    public interface IUserAudioStatusDotNetWrap
    {
        uint GetUserId();

        AudioStatus GetStatus();
    }
}
