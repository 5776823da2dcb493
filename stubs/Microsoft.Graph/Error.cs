// Stands in for Microsoft.Graph.Error (Graph v4): the "error" object of a failed call.
namespace Microsoft.Graph
{
    public class Error
    {
        public string Code { get; set; }
        public string Message { get; set; }
    }
}
