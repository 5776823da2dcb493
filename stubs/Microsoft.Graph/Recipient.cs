// Stands in for Microsoft.Graph.Recipient (Graph v4 model).
namespace Microsoft.Graph
{
    public class Recipient
    {
        public EmailAddress EmailAddress { get; set; }
    }
}
