// Stands in for Microsoft.Graph.Location (Graph v4 model).
namespace Microsoft.Graph
{
    public class Location
    {
        public string DisplayName { get; set; }
    }
}
