// Stand-in for the Zoom Windows SDK .NET wrapper (ZOOM_SDK_DOTNET_WRAP, a native SDK, not served): video state of a participant.
namespace ZOOM_SDK_DOTNET_WRAP
{
    /// <summary>
    /// The video state of a participant.
    /// </summary>
    public enum VideoStatus
    {
        VideoStatus_On,
        VideoStatus_Off,
    }
}
