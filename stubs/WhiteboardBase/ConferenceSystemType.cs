// Stand-in for the whiteboard host SDK: the video conference systems.
namespace WhiteboardBase
{
    public enum ConferenceSystemType
    {
        None,
        Teams,
        Zoom,
        Webex,
        GoogleMeet
    }
}
