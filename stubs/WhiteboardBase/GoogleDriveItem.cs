// Stand-in for the whiteboard host SDK: a Google Drive item reference.
namespace WhiteboardBase
{
    public class GoogleDriveItem
    {
        public string Id { get; set; }
    }
}
