// Stand-in for the whiteboard host SDK: a document shown in the presentation window.
namespace WhiteboardBase
{
    public class PresentationDocument
    {
        public string Id { get; set; }

        public string FileName { get; set; }

        public string MimeType { get; set; }

        public string Url { get; set; }

        public string PreviewUrl { get; set; }

        public string EditUrl { get; set; }
    }
}
