// Stands in for Microsoft.Graph.EmailAddress (Graph v4 model).
namespace Microsoft.Graph
{
    public class EmailAddress
    {
        public string Address { get; set; }
        public string Name { get; set; }
    }
}
