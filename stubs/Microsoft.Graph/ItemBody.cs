// Stands in for Microsoft.Graph.ItemBody (Graph v4 model).
namespace Microsoft.Graph
{
    public class ItemBody
    {
        public string ContentType { get; set; }
        public string Content { get; set; }
    }
}
