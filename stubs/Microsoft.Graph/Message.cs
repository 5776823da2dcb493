// Stands in for Microsoft.Graph.Message (Graph v4 model): the mail a meeting invitation came in.
namespace Microsoft.Graph
{
    public class Message
    {
        public string Id { get; set; }
        public string ConversationId { get; set; }
        public string Subject { get; set; }
        public ItemBody Body { get; set; }
    }
}
