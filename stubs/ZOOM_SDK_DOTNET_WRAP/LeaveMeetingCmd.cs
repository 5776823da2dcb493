// Stand-in for the Zoom Windows SDK .NET wrapper (ZOOM_SDK_DOTNET_WRAP, a native SDK, not served): how to leave a meeting.
namespace ZOOM_SDK_DOTNET_WRAP
{
    /// <summary>
    /// The how to leave a meeting.
    /// </summary>
    public enum LeaveMeetingCmd
    {
        LEAVE_MEETING,
    }
}
