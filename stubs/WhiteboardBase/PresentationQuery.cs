// Stand-in for the whiteboard host SDK: the answer to "PresentationGetPresentation".
namespace WhiteboardBase
{
    public class PresentationQuery
    {
        public PresentationState State { get; set; }

        public PresentationDocument Document { get; set; }
    }
}
