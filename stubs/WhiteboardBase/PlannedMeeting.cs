// Stand-in for the whiteboard host SDK: a planned meeting a Pod client asks to join.
namespace WhiteboardBase
{
    public class PlannedMeeting
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public bool IsRoomMeeting { get; set; }
    }
}
