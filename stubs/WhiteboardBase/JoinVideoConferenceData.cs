// Stand-in for the whiteboard host SDK: a request to join a video conference.
namespace WhiteboardBase
{
    public class JoinVideoConferenceData
    {
        public string JoinId { get; set; }

        public string JoinPassword { get; set; }

        public ConferenceSystemType ConferenceType { get; set; }
    }
}
