// Stand-in for the Zoom Windows SDK .NET wrapper (ZOOM_SDK_DOTNET_WRAP, a native SDK, not served): state of the meeting.
namespace ZOOM_SDK_DOTNET_WRAP
{
    /// <summary>
    /// The state of the meeting.
    /// </summary>
    public enum MeetingStatus
    {
        MEETING_STATUS_IDLE,
        MEETING_STATUS_CONNECTING,
        MEETING_STATUS_INMEETING,
        MEETING_STATUS_DISCONNECTING,
        MEETING_STATUS_ENDED,
        MEETING_STATUS_FAILED,
        MEETING_STATUS_LOCKED,
        MEETING_STATUS_IN_WAITING_ROOM,
    }
}
