// Stands in for Microsoft.Graph.Attendee (Graph v4 model).
namespace Microsoft.Graph
{
    public class Attendee : Recipient
    {
        public string Type { get; set; }
    }
}
