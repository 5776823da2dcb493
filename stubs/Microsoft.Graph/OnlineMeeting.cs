// Stands in for Microsoft.Graph.OnlineMeeting (Graph v4 model): a Teams meeting as /me/onlineMeetings returns it.
namespace Microsoft.Graph
{
    public class OnlineMeeting
    {
        public string Id { get; set; }
        public string JoinWebUrl { get; set; }
        public string Subject { get; set; }
    }
}
