// Stands in for Microsoft.Graph.OnlineMeetingInfo (Graph v4 model).
namespace Microsoft.Graph
{
    public class OnlineMeetingInfo
    {
        public string JoinUrl { get; set; }
    }
}
