// Stand-in for the whiteboard host SDK: a camera of the web conference.
namespace WhiteboardBase
{
    public class WebConferenceDevice
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }
}
