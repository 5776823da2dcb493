// Stand-in for the whiteboard host SDK: a OneDrive item reference.
namespace WhiteboardBase
{
    public class DocumentInfo
    {
        public string DriveId { get; set; }

        public string Id { get; set; }
    }
}
